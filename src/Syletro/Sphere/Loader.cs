using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using Microsoft.Win32;

namespace Syletro.Sphere
{
	/// <summary>
	/// Интерфейс для регистрации COM-объекта
	/// </summary>
	[ComVisible(true)]
	[Guid("3545B823-47D0-4553-BA96-03EAD51A88D0")]
	public interface ILoader
	{
		object LoadModule(string name, string version);
	}

	[ComVisible(true)]
	[Guid("1707F7AA-8D05-4DC5-B02D-499D1A2443E4")]
	[SecurityPermission(SecurityAction.Demand, ControlAppDomain = true)]
	public class Loader : ILoader
	{
		/// <summary>
		/// Путь в реестре к настройкам менеджера
		/// </summary>
		private const string RegistryKeyPath = @"SOFTWARE\Syletro\SphereClient\";

		/// <summary>
		/// Static, so across all Loader instances in the process the log is cleared only once and
		/// the resolve handler is attached only once.
		/// </summary>
		private static bool isResolverAttached = false;

		/// <summary>
		/// Отдельный поток для подкачки библиотеки и инициализации локального кэша (без ожидания запроса от CLR)
		/// </summary>
		private readonly Thread _initLoaderThread;

		/// <summary>
		/// Адрес репозитория, размещенного на удалённом сервере для хранения модулей
		/// </summary>
		private readonly string _repositoryUrl;

		/// <summary>
		/// Кэширующий провайдер, общий для всех загрузчиков процесса
		/// </summary>
		private static AssemblyCache _cache;

		/// <summary>
		/// Каталог доступных модулей
		/// </summary>
		private ModuleLibrary _library;

		public Loader()
		{
            // The default applies when the value is missing or the registry cannot be read; a
            // value of another type makes the cast throw, which also yields the default.
            _repositoryUrl = GetValueFromRegistry("RepositoryUrl", @"https://repository.example/modules");
			if (!isResolverAttached)
				Log.Clear();

			Log.Info(@"Загрузчик модулей проинициализирован");
			Log.Info("Версия: {0}", Version);
			Log.Info(@"Путь к репозиторию: {0}", _repositoryUrl);

			// The catalog download starts at once in the background so the first LoadModule call
			// waits less.
			_initLoaderThread = new Thread(DelayedInitialization) { IsBackground = true };
			_initLoaderThread.Start();
		}


		#region ILoader

		/// <summary>
		/// Загрузка модуля по имени и версии
		/// </summary>
		/// <param name="name">Имя модуля</param>
		/// <param name="version">Версия модуля</param>
		/// <returns></returns>
		[ComVisible(true)]
		public object LoadModule(string name, string version)
		{
			EnsureLibraryLoaded();
			if (_library == null)
			{
				Log.Error(@"Не найдена библиотека модулей.");
				throw new Exception("Компонент \"Сфера\" не установлен или установлена старая версия.");
			}

			// SingleOrDefault throws if the catalog lists the same name and version twice.
			ModuleLibrary.Module module = _library.Modules.SingleOrDefault(m => m.Name == name && m.Version == version);
			if (module == null)
			{
				Log.Error(@"Не удается найти необходимый модуль: {0} version {1}.", name, version);
				throw new Exception(string.Format(@"Не удается найти необходимый модуль: {0} version {1}.", name, version));
			}

			// The type is resolved by its assembly-qualified name, which triggers AssemblyResolve
			// and so the cache download when the assembly is not found by probing.
			return Activator.CreateInstance(Type.GetType(string.Format(@"{0}, {1}", module.TypeName, module.AssemblyName), true));
		}

		/// <summary>
		/// Версия сборки загрузчика
		/// </summary>
		public string Version
		{
			get { return typeof (Loader).Assembly.GetName().Version.ToString(2); }
		}

		#endregion

		#region Методы

		/// <summary>
		/// Загрузка параметров из реестра текущего пользователя
		/// </summary>
		/// <typeparam name="T">Тип параметра</typeparam>
		/// <param name="paramName">Имя параметра</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns>Сохранённое значение</returns>
		[RegistryPermission(SecurityAction.Demand, Read =  RegistryKeyPath)]
		private static T GetValueFromRegistry<T>(string paramName, T defaultValue)
		{
            try
            {
                // CreateSubKey creates the key when it is missing, so reading never fails just
                // because the key does not exist.
                using (var subKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                    return (T)subKey.GetValue(paramName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
		}

		/// <summary>
		/// Проверка - доступна ли библиотека модулей
		/// </summary>
		private void EnsureLibraryLoaded()
		{
			// After the first call the thread is stopped and no wait happens.
			if (_initLoaderThread.ThreadState != ThreadState.Stopped)
				_initLoaderThread.Join();

			// Retries on the calling thread if the background attempt failed, so a later call can
			// recover after a network error.
			if (_library == null)
				DelayedInitialization();
		}

		/// <summary>
		/// Загрузка библиотеки и инициализация компонентов, связанных с ней
		/// </summary>
		private void DelayedInitialization()
		{
			//	Бинарные данные будут браться из репозитория 
			try
			{
				string libraryPath = _repositoryUrl + @"/library.xml";
				Log.Info(@"Загрузка библиотеки модулей из {0}.", libraryPath);

				MemoryStream stream = new MemoryStream(HttpHelper.DownloadData(libraryPath));
				_library = ModuleLibrary.Load(stream);
				_cache = new AssemblyCache(_repositoryUrl);

				Log.Info(@"Библиотека модулей загружена");
				Log.Info(@"Версия библиотеки: {0}, описаний модулей: {1}", _library.Version, _library.Modules.Length);
			}
			catch (Exception exception)
			{
				Log.Error(@"Ошибка при загрузке библиотеки модулей: {0}", exception);
				_library = null;
			}
			finally
			{
				//	Подключение обработчика разрешения сборок
				if (!isResolverAttached)
				{
					Log.Info(@"Устанавливаем обработчик события: AppDomain.CurrentDomain.AssemblyResolve.");
					// The handler is attached in finally so it is in place even when the catalog
					// failed; OnAssemblyResolve then returns null while _cache is null.
					AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                    isResolverAttached = true;
				}
			}
		}

		/// <summary>
		/// The handler is attached once per process and serves every resolve from the shared _cache,
		/// so a later Loader that got its catalog serves it even when the first one did not.
		/// </summary>
		private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			Log.Info(@"Запрос на поиск сборки: {0}", args.Name);
			if (_cache == null)
				return null;
			return _cache.GetAssembly(args.Name);
		}

		#endregion
	}
}
