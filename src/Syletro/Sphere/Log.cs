/*
 * Appends timestamped, categorized lines to a log file in the user's application data folder.
 * Error, Warning and Info all pass through Append, which queues the write on the thread pool.
 * AppendInternal then formats the line and appends it under SyncRoot, the same lock Clear takes,
 * so a delete never overlaps a write.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Syletro.Sphere
{
	internal static class Log
	{
		#region Константы

		private static readonly object SyncRoot = new object();

		#endregion

		public static void Clear()
		{
			lock (SyncRoot)
			{
				var fileName = GetLogPath();
				try
				{
					if (File.Exists(fileName))
						File.Delete(fileName);
				}
				catch
				{ }
			}
		}

		internal static void Append(string category, string text, params object[] args)
		{
			// A failure to queue the write is dropped, so logging does not interrupt the caller.
			try
			{
				ThreadPool.QueueUserWorkItem(state => AppendInternal(category, text, args));
			}
			catch
			{
			}
		}

		internal static void CheckPath(string logDirectory)
		{
			if (!Directory.Exists(logDirectory))
				Directory.CreateDirectory(logDirectory);
		}

		/// <summary>
		/// Создание записи об ошибке
		/// </summary>
		/// <param name="message">Текст сообщения</param>
		/// <param name="args">Параметры</param>
		internal static void Error(string message, params object[] args)
		{
			Append(Category.Error, message, args);
		}

		/// <summary>
		/// Создание записи о предупреждении
		/// </summary>
		/// <param name="message">Текст сообщения</param>
		/// <param name="args">Параметры</param>
		internal static void Warning(string message, params object[] args)
		{
			Append(Category.Warning, message, args);
		}

		/// <summary>
		/// Создание информационой записи
		/// </summary>
		/// <param name="message">Текст сообщения</param>
		/// <param name="args">Параметры</param>
		internal static void Info(string message, params object[] args)
		{
			Append(Category.Info, message, args);
		}

		private static string GetLogPath()
		{
			var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var logDirectory = Path.Combine(path, @"Sphere");
			return Path.Combine(logDirectory, "edi.loader.log");
		}

		/// <summary>
		/// Runs on a pool thread, so the timestamp is taken at write time and entries queued close
		/// together may land out of order.
		/// </summary>
		private static void AppendInternal(string category, string text, params object[] args)
		{
			var logFile = GetLogPath();

			// Example: Log.Warning("x {0}", 5) gives "<timestamp> WARN   x 5", with the category
			// padded to six characters.
			var message = string.Format(@"{0:yyyy-MM-dd HH:mm:ss.fff} {1,-6} {2}",
				DateTime.Now, category, string.Format(text, args)) + Environment.NewLine;

			lock (SyncRoot)
			{
				try
				{
					var logDirectory = Path.GetDirectoryName(logFile);

					CheckPath(logDirectory);

					// The file is opened and closed for each entry in append mode, and
					// FileShare.Read lets it be read while a line is written.
					using (var fs = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, false))
					{
						var bytes = Encoding.UTF8.GetBytes(message);
						fs.Write(bytes, 0, bytes.Length);
						fs.Flush();
						fs.Close();
					}
				}
				catch
				{ }
			}
		}
	}
}
