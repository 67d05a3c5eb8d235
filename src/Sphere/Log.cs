/*
 * Writes timestamped, categorized lines to a UTF-8 log file in a Sphere folder under the user's
 * roaming application data directory. Error, Warning and Info route through Append, which queues
 * the write on the thread pool so callers do not wait on disk I/O. File errors are swallowed. A
 * shared lock serializes writes with Clear, which deletes the file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Sphere
{
    static class Category
    {
        public const string Debug = "DEBUG";
        public const string Error = "ERROR";
        public const string Info = "INFO";
        public const string Warning = "WARN";
    }

    static class Log
    {
        private static readonly object SyncRoot = new object();

        public static void Clear()
        {
            // Holding the same lock as AppendInternal keeps a delete from interleaving with a
            // queued write.
            lock (SyncRoot)
            {
                string logFilePath = GetLogPath();
                try
                {
                    if (File.Exists(logFilePath))
                    {
                        File.Delete(logFilePath);
                    }
                }
                catch
                { }
            }
        }

        internal static void Append(string category, string text, params object[] args)
        {
            try
            {
                // Formatting, timestamping and writing all run on a pool thread. The timestamp is
                // therefore taken when the item runs, and concurrent calls may reach the file out
                // of call order.
                ThreadPool.QueueUserWorkItem(delegate(object state) { AppendInternal(category, text, args); });
            }
            catch
            { }
        }

        internal static void CheckPath(string logDirectory)
        {
            if (Directory.Exists(logDirectory) == false)
            {
                Directory.CreateDirectory(logDirectory);
            }
        }

        internal static void Error(string message, params object[] args)
        {
            Append(Category.Error, message, args);
        }

        internal static void Warning(string message, params object[] args)
        {
            Append(Category.Warning, message, args);
        }

        internal static void Info(string message, params object[] args)
        {
            Append(Category.Info, message, args);
        }

        private static string GetLogPath()
        {
            string storageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sphere");
            return Path.Combine(storageDirectory, "edi.loader.log");
        }

        private static void AppendInternal(string category, string text, params object[] args)
        {
            // compose line to write
            string logFileName = GetLogPath();
            // Builds a line of the form timestamp, category left-aligned in six characters (for
            // example "WARN  "), the message with args substituted, then a newline.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-6} {2}{3}", DateTime.Now, category, string.Format(text, args), Environment.NewLine);

            lock (SyncRoot)
            {
                try
                {
                    // Creates the Sphere folder on first write, since FileStream does not create
                    // missing directories.
                    CheckPath(Path.GetDirectoryName(logFileName));

                    // Append mode creates the file if it is absent, and FileShare.Read lets other
                    // readers open the file during the write.
                    var file = new FileStream(logFileName, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, false);
                    var buffer = Encoding.UTF8.GetBytes(line);

                    file.Write(buffer, 0, buffer.Length);
                    file.Flush();
                    file.Close();
                }
                catch
                { return; }
            }
        }

    }
}
