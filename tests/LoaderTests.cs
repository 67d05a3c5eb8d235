/*
 * Drives Loader and AssemblyCache against the example repository served by a TestServer, with the
 * repository URL written to a per-user registry value before loaders are created. The static
 * constructor first creates a loader while the URL points to a missing path, so each test runs
 * after a loader that got no catalog; a test that changes the URL restores it in finally. Tests
 * also use the per-user module cache and the loader log under ApplicationData.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using OldAssemblyCache = Sphere.AssemblyCache;
using OldLoader = Sphere.Loader;

namespace Syletro.Sphere.Tests
{
	/// <summary>
	/// Загрузчик так, как его создаёт COM-клиент, на репозитории примера. Первый загрузчик процесса
	/// не получает каталог: модули должны загружаться и через следующие загрузчики
	/// </summary>
	public class LoaderTests
	{
		private const string AssemblyName = "ExampleModules, Version=1.0.0.0, Culture=neutral, PublicKeyToken=ae882b19f0871a7e";
		/// <summary>
		/// Four levels up from the test output directory lies example/repository.
		/// </summary>
		private static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/repository"));
		/// <summary>
		/// Relative location of the module assembly, used the same way in the repository and in the
		/// cache.
		/// </summary>
		private static readonly string ModulePath = Path.Combine(@"ExampleModules", "1.0.0.0_ae882b19f0871a7e", "ExampleModules.dll");
		/// <summary>
		/// The cached copy; tests delete it first so a fresh download has to happen.
		/// </summary>
		private static readonly string CacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sphere", "ModuleCache", ModulePath);
		private static readonly TestServer Server = new TestServer(Repository);

		static LoaderTests()
		{
			// The static constructor runs once before any test in this class.
			SetRepositoryUrl(Server.Url + "/nowhere");
			// Первый загрузчик не получает каталог, но подключает обработчик
			Assert.Throws<Exception>(() => new Loader().LoadModule(string.Empty, string.Empty));
			SetRepositoryUrl(Server.Url);
		}

		[Fact]
		public void LoadModuleCreatesTheTypeFromTheDownloadedAssembly()
		{
			// Deleting the cached file forces the module to come from the server, and the last
			// assertion shows it was stored again.
			File.Delete(CacheFile);

			object module = new Loader().LoadModule("Greeting", "1.0");

			Assert.Equal("Hello from the Greeting module", module.ToString());
			Assert.True(File.Exists(CacheFile));
		}

		[Fact]
		public void LoadModuleNamesAnUnknownNameAndVersion()
		{
			// Version 9.9 is not in the catalog; the message names both the module and the
			// version.
			Exception exception = Assert.Throws<Exception>(() => new Loader().LoadModule("Greeting", "9.9"));
			Assert.Equal("Не удается найти необходимый модуль: Greeting version 9.9.", exception.Message);
		}

		[Fact]
		public void LoadModuleWithoutCatalogSaysTheComponentIsNotInstalled()
		{
			SetRepositoryUrl(Server.Url + "/nowhere");
			try
			{
				Exception exception = Assert.Throws<Exception>(() => new Loader().LoadModule("Greeting", "1.0"));
				Assert.Equal("Компонент \"Сфера\" не установлен или установлена старая версия.", exception.Message);

				// Обработчик старой копии, подключённый без каталога, не мешает поиску сборок
				Assert.Throws<Exception>(() => new OldLoader().LoadModule("Greeting", "1.0"));
				Assert.Throws<FileNotFoundException>(() => Assembly.Load("Missing, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0011223344556677"));
			}
			finally
			{
				SetRepositoryUrl(Server.Url);
			}
		}

		[Fact]
		public void VersionIsMajorAndMinor()
		{
			Assert.Equal("1.0", new Loader().Version);
		}

		[Fact]
		public void LoaderLogsItsRepository()
		{
			new Loader();

			// Matches the timestamped INFO line carrying the server URL; the optional \r allows
			// CRLF endings under Multiline.
			var expected = new Regex("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\\.\\d{3} INFO   Путь к репозиторию: " + Regex.Escape(Server.Url) + "\r?$", RegexOptions.Multiline);
			string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sphere", "edi.loader.log");
			string log;
			// The line may be written later, so the file is re-read up to 100 times, 50 ms apart.
			for (int i = 0; !expected.IsMatch(log = ReadShared(logFile)) && i < 100; i++)
				Thread.Sleep(50);
			Assert.Matches(expected, log);
		}

		[Fact]
		public void GetAssemblyRefusesXmlSerializersAndNamesWithoutToken()
		{
			var cache = new AssemblyCache(Server.Url);

			// Both an XmlSerializers name and a null public key token give null.
			Assert.Null(cache.GetAssembly("ExampleModules.XmlSerializers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=ae882b19f0871a7e"));
			Assert.Null(cache.GetAssembly("ExampleModules, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
		}

		[Fact]
		public void GetAssemblyDeletesAnAssemblyChangedAfterSigning()
		{
			string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			byte[] bytes = File.ReadAllBytes(Path.Combine(Repository, ModulePath));
			// Code page 28591 maps each byte to one character, so the string index of the UTF-16
			// "Hello" equals its byte offset; flipping one bit there changes the signed file.
			bytes[Encoding.GetEncoding(28591).GetString(bytes).IndexOf("H\0e\0l\0l\0o", StringComparison.Ordinal)] ^= 1;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, ModulePath)));
			File.WriteAllBytes(Path.Combine(root, ModulePath), bytes);
			File.Delete(CacheFile);

			using (var server = new TestServer(root))
			{
				// The altered assembly must be refused and its cached copy removed, by both
				// AssemblyCache types.
				Assert.Null(new AssemblyCache(server.Url).GetAssembly(AssemblyName));
				Assert.False(File.Exists(CacheFile));
				Assert.Null(new OldAssemblyCache(server.Url).GetAssembly(AssemblyName));
				Assert.False(File.Exists(CacheFile));
			}

			Directory.Delete(root, true);
		}

		private static void SetRepositoryUrl(string url)
		{
			// CreateSubKey opens the key or creates it; tests set the loader's repository through
			// this value.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Syletro\SphereClient\"))
				key.SetValue("RepositoryUrl", url);
		}

		private static string ReadShared(string path)
		{
			// The sharing flags let the log file stay open for writing or deletion elsewhere while
			// it is read.
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}
	}
}
