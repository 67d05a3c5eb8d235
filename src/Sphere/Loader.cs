/*
 * COM-visible entry point that creates module objects listed in a remote library file and lets the
 * runtime fetch their assemblies on demand. The constructor reads the repository URL from the
 * current user's registry. It then starts a background thread that downloads library.xml, creates
 * the shared AssemblyCache and hooks AppDomain.AssemblyResolve once per process. LoadModule waits
 * for that thread and reruns the initialization on its own thread if the library is still missing.
 * It then picks the single entry with the given name and version and instantiates its type.
 * Loading that type's assembly can raise the resolve handler, which fetches it through the cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using Microsoft.Win32;

namespace Sphere
{
    [ComVisible(true)]
    [Guid("1707F7AA-8D05-4DC5-B02D-499D1A2443E4")]
    [SecurityPermission(SecurityAction.Demand, ControlAppDomain = true)]
    public class Loader :ILoader
    {
        private const string RegistryKeyPath = @"SOFTWARE\Syletro\SphereClient\";

#pragma warning disable 618,612
        [RegistryPermission(SecurityAction.Demand, Read = RegistryKeyPath)]
        private static T GetValueFromRegistry<T>(string paramName, T defaultValue)
        {
            try
            {
                // ReSharper disable AssignNullToNotNullAttribute
                using (var regKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                // ReSharper restore AssignNullToNotNullAttribute
                {
                    // CreateSubKey opens the key and creates it if absent, so a first run finds no
                    // value and gets defaultValue. A stored value of another type fails the cast
                    // and also gives defaultValue.
                    return (T)regKey.GetValue(paramName, defaultValue);
                }
            }
            catch
            {
                return defaultValue;
            }
        }
#pragma warning restore 618,612

        /// <summary>
        /// Static, so the handler and the log clearing happen once per process even when several
        /// Loader objects are created. It is set only in DelayedInitialization's finally block.
        /// </summary>
        private static bool isResolverAttached;

        private readonly Thread _initLoaderThread;
        private readonly string _repositoryUrl;
        /// <summary>
        /// Static and replaced by every successful initialization. The single resolve handler reads
        /// it, whichever Loader attached that handler.
        /// </summary>
        private static AssemblyCache _cache;
        private ModuleLibrary _library;

        public Loader()
        {
            _repositoryUrl = GetValueFromRegistry("RepositoryUrl", @"https://repository.example/modules");
            // The log is cleared only while no loader in the process has attached its handler yet.
            if (!isResolverAttached)
                Log.Clear();
            Log.Info("Загрузчик модулей проинициализирован");
            Log.Info("Версия: {0}", Version);
            Log.Info("Путь к репозиторию: {0}", _repositoryUrl);

            _initLoaderThread = new Thread(DelayedInitialization) { IsBackground = true };
            _initLoaderThread.Start();
        }

        public string Version
        {
            get
            {
                return typeof(Loader).Assembly.GetName().Version.ToString(2);
            }
        }

        [ComVisible(true)]
        public object LoadModule(string name, string version)
        {
            EnsureLibraryLoaded();

            if (_library == null)
            {
                Log.Error("Не найдена библиотека модулей.");
                throw new Exception("Не удалось проинициализировать Компонент Сфера. Список модулей недоступен.");
            }

            // SingleOrDefault throws if the library lists the same name and version twice, and
            // gives null when nothing matches.
            var module = _library.Modules.SingleOrDefault(m => m.Name == name && m.Version == version);
            if (module == null)
            {
                Log.Error("Не удается найти необходимый модуль.");
                throw new Exception("Не удается найти необходимый модуль.");
            }
            // The true argument makes a failed lookup throw rather than return null.
            var type = Type.GetType(string.Format("{0}, {1}",
                module.TypeName,
                module.AssemblyName), true);

            return Activator.CreateInstance(type);
        }

        private void EnsureLibraryLoaded()
        {
            // Waits for the constructor's background load before _library is read.
            if (_initLoaderThread.ThreadState != ThreadState.Stopped)
                _initLoaderThread.Join();

            // A failed background load is retried here on the caller's thread, so each LoadModule
            // call downloads again until one succeeds.
            if (_library == null)
                DelayedInitialization();
        }

        private void DelayedInitialization()
        {
            try
            {
                var libraryUrl = _repositoryUrl + @"/library.xml";

                Log.Info("Загрузка библиотеки модулей из {0}.", libraryUrl);
                var libraryData = HttpHelper.DownloadData(libraryUrl);
                // Any failure in the download or the parsing ends in the catch below with _library
                // null.
                var libraryStream = new MemoryStream(libraryData);
                _library = ModuleLibrary.Load(libraryStream);

                _cache = new AssemblyCache(_repositoryUrl);

                Log.Info("Библиотека модулей загружена");
                Log.Info("Версия библиотеки: {0}, описаний модулей: {1}", _library.Version, _library.Modules.Length);
            }
            catch (Exception e)
            {
                Log.Error("Ошибка при загрузке библиотеки модулей: {0}", e);
                _library = null;
            }
            finally
            {
                // Runs whether or not the library loaded, so assemblies are resolved even after a
                // failure. The handler answers null until _cache is set.
                if (!isResolverAttached)
                {
                    Log.Info("Устанавливаем обработчик события: AppDomain.CurrentDomain.AssemblyResolve.");
                    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                    isResolverAttached = true;
                }
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Log.Info("Запрос на поиск сборки: {0}", args.Name);
            if (_cache == null)
                return null;
            return _cache.GetAssembly(args.Name);
        }
    }
}
