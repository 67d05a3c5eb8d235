using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Syletro.Sphere
{
	/// <summary>
	/// Кеш сборок
	/// </summary>
	internal class AssemblyCache
	{
		#region Константы

		/// <summary>
		/// Путь к локальному каталогу кеша
		/// </summary>
		private const string CachePath = @"Sphere\ModuleCache";

		#endregion

		#region Поля

		/// <summary>
		/// Путь к локальному каталогу кеша
		/// </summary>
		private readonly string _cachePath;

		/// <summary>
		/// Статический адрес репозитория, размещенного на удалённом сервере для хранения модулей
		/// </summary>
		private readonly string _repositoryUrl;

		#endregion

		#region Конструкторы

		internal AssemblyCache(string repositoryUrl)
		{
			_cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CachePath);
			_repositoryUrl = repositoryUrl;
		}

		#endregion

		#region Методы

		/// <summary>
		/// Resolves a full assembly display name to a strongly named file in the per-user cache,
		/// downloading it first when absent. Returns null when the name does not match the pattern,
		/// is an XmlSerializers assembly, cannot be downloaded or fails validation.
		/// </summary>
		public Assembly GetAssembly(string assemblyName)
		{
			//	Разбиение имени сборки на части
			Regex regEx = new Regex(@"^([\w\.]+),\s*Version=([0-9\.]+),\s*Culture=([\w-]+),\s*PublicKeyToken=([0-9a-fA-F]+)$");
			// Only a four-part name with Version, Culture and PublicKeyToken matches; a name
			// without a token, for example, is rejected and null is returned.
			Match m = regEx.Match(assemblyName);

			if (!m.Success)
			{
				Log.Error(@"Имя сборки {0} не удовлетворяет шаблону", assemblyName);
				return null;
			}

			string shortName = m.Groups[1].Value;
			string version = m.Groups[2].Value;
			// Culture (group 3) is matched but not used in either path, so two cultures of the
			// same name, version and token share one cache file.
			string token = m.Groups[4].Value;

			// так как любопытный dotnet пытается загружать генерируемые сборки для xml сериализации
			//	чтобы не шумел про exception загружать не будем их
			if (shortName.EndsWith(".XmlSerializers"))
			{
				Log.Info(@"Игнорируем генерируемую сборку {0}", shortName);
				return null;
			}

			//	Проверка в кэше
			string localPath = GetLocalAssemblyPath(shortName, version, token);

			if (File.Exists(localPath))
			{
				Log.Info(@"Файл найден в кеше, попытка загрузить сборку из файла {0}", localPath);

				// проверяем что сборка загрузилась нормально (с нормальной версией и токеном)
				try
				{
					// A cached file is reused only if its full display name equals the requested
					// one and its strong-name signature verifies; otherwise it is deleted so the
					// download branch below runs.
					if (!IsValidAssemblyFile(localPath, assemblyName))
						File.Delete(localPath);
				}
				catch (Exception ex)
				{
					Log.Warning(@"При загрузке сборки из кеша возникла ошибка {0}, файл будет удален", ex.Message);
					File.Delete(localPath);
				}
			}

			//	Подкачка c сервера, сохранение локально, загрузка
			if (!File.Exists(localPath))
			{
				// Cache layout and URL layout mirror each other: name/version_token/name.dll,
				// under the repository URL and under the cache root.
				string remoteAssemblyUrl = GetAssemblyUrl(shortName, version, token);

				var downloader = new FileDownloader(remoteAssemblyUrl, string.Format(@"{0}.dll, {1}", shortName, version));

				Log.Info(@"Загружаем сборку из удаленного репозитория: {0}", remoteAssemblyUrl);
				byte[] bytes = downloader.Download();
				if (bytes == null)
				{
					Log.Info(@"Загрузка не удалась, сборка не найдена.");
					return null;
				}

				string directoryName = Path.GetDirectoryName(localPath);
				// GetDirectoryName returns null only for a root path; that cannot happen under the
				// cache root, but the check keeps the method from throwing.
				if (directoryName == null)
					return null;
				if (!Directory.Exists(directoryName))
					Directory.CreateDirectory(directoryName);

				Log.Info(@"Сохраняем загруженный файл в кеш {0}, {1} bytes", localPath, bytes.Length);
				// The file is written before validation because GetAssemblyName and the signature
				// check both read from a path, not from bytes.
				File.WriteAllBytes(localPath, bytes);

				bool isValid;
				try
				{
					isValid = IsValidAssemblyFile(localPath, assemblyName);
				}
				catch (Exception ex)
				{
					Log.Warning(@"При проверке загруженной сборки возникла ошибка {0}", ex.Message);
					isValid = false;
				}

				if (!isValid)
				{
					Log.Error(@"Сборка {0} не прошла проверку имени и подписи, файл будет удален", assemblyName);
					File.Delete(localPath);
					return null;
				}
			}

			// LoadFile loads from the exact path, so the validated cached copy is the one used,
			// not whatever the probing rules would find.
			return Assembly.LoadFile(localPath);
		}

		/// <summary>
		/// Проверяет, что файл содержит сборку с указанным именем и корректной строгой подписью
		/// </summary>
		internal static bool IsValidAssemblyFile(string path, string assemblyName)
		{
			bool wasVerified = false;
			// The name comparison runs first; the native signature check is only reached when the
			// identity already matches.
			return AssemblyName.GetAssemblyName(path).ToString() == assemblyName
				&& StrongNameSignatureVerificationEx(path, false, ref wasVerified);
		}

		/// <summary>
		/// Native strong-name verification from mscoree; with fForceVerification false, a
		/// skip-verification entry for the assembly can make it return true without verifying.
		/// </summary>
		[DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool StrongNameSignatureVerificationEx(
			string wszFilePath,
			[MarshalAs(UnmanagedType.U1)] bool fForceVerification,
			[MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

		private string GetAssemblyUrl(string name, string version, string token)
		{
			return string.Format(@"{0}/{1}/{2}_{3}/{1}.dll", _repositoryUrl, name, version, token);
		}

		/// <summary>
		/// Возвращает путь к сборке в локальном кеше
		/// </summary>
		/// <param name="name">Имя сборки</param>
		/// <param name="version">Версия сборки</param>
		/// <param name="token">PublicKeyToken сборки</param>
		/// <returns>Абсолютный путь к сборке в локальном кеше</returns>
		private string GetLocalAssemblyPath(string name, string version, string token)
		{
			string packagePath = string.Format(@"{0}\{1}_{2}\{0}.dll", name, version, token);
			return Path.Combine(_cachePath, packagePath);
		}

		#endregion
	}
}
