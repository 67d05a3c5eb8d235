/*
 * Turns a full assembly name into a loaded Assembly by keeping a per-user disk cache of DLLs
 * fetched from a module repository. GetAssembly parses the name and builds a cache path from the
 * name, version and public key token. A cached file is deleted if its stored identity differs from
 * the request or cannot be read. When no usable file is left, the DLL is downloaded through
 * FileDownloader from a URL of the same shape, written to the cache, checked, and only then
 * loaded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Sphere
{
    internal class AssemblyCache
    {
        /// <summary>
        /// Relative path, joined to the roaming application data folder in the constructor, so each
        /// Windows user has a separate cache.
        /// </summary>
        private const string CachePath = @"Sphere\ModuleCache";
        private readonly string _cachePath;
        private readonly string _repositoryUrl;

        internal AssemblyCache(string repositoryUrl)
        {
            _cachePath =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    CachePath);
            _repositoryUrl = repositoryUrl;
        }

        public Assembly GetAssembly(string assemblyName)
        {
            var regex =
                new Regex(@"^([\w\.]+),\s*Version=([0-9\.]+),\s*Culture=([\w-]+),\s*PublicKeyToken=([0-9a-fA-F]+)$");
            var match = regex.Match(assemblyName);
            if (!match.Success)
            {
                Log.Error("Имя сборки {0} не удовлетворяет шаблону", assemblyName);
                return null;
            }
            var name = match.Groups[1].Value;
            var version = match.Groups[2].Value;
            var token = match.Groups[4].Value;
            // Requests for names ending in .XmlSerializers get null without any download.
            if (name.EndsWith(".XmlSerializers"))
            {
                Log.Info("Игнорируем генерируемую сборку {0}", name);
                return null;
            }

            var filePath = GetLocalAssemblyPath(name, version, token);
            if (File.Exists(filePath))
            {
                Log.Info("Файл найден в кеше, попытка загрузить сборку из файла {0}", filePath);
                try
                {
                    var assemblyInfo = AssemblyName.GetAssemblyName(filePath);
                    // The whole display-name string must match exactly, so a file with another
                    // version, culture, token or comma spacing is deleted and fetched again.
                    if (assemblyInfo.ToString() != assemblyName)
                        File.Delete(filePath);
                }
                catch (Exception e)
                {
                    Log.Warning("При загрузке сборки из кеша возникла ошибка {0}, файл будет удален", e.Message);
                    File.Delete(filePath);
                }
            }

            // Checked again because the block above may have just deleted the file.
            if (!File.Exists(filePath))
            {
                var url = GetAssemblyUrl(name, version, token);
                var fileDownloader = new FileDownloader(url, string.Format("{0}.dll, {1}", name, version));

                Log.Info("Загружаем сборку из удаленного репозитория: {0}", url);
                var content = fileDownloader.Download();
                if (content == null)
                {
                    Log.Info("Загрузка не удалась, сборка не найдена.");
                    return null;
                }

                var directoryName = Path.GetDirectoryName(filePath);
                if (directoryName == null)
                    return null;

                if (!Directory.Exists(directoryName))
                    Directory.CreateDirectory(directoryName);
                Log.Info("Сохраняем загруженный файл в кеш {0}, {1} bytes", filePath, content.Length);
                File.WriteAllBytes(filePath, content);
                // The file is written first and checked afterwards. If the check rejects it, it is
                // removed, so a rejected download does not remain in the cache for the next
                // request.
                if (!Syletro.Sphere.AssemblyCache.IsValidAssemblyFile(filePath, assemblyName))
                {
                    Log.Error("Сборка {0} не прошла проверку имени и подписи, файл будет удален", assemblyName);
                    File.Delete(filePath);
                    return null;
                }
            }
            return Assembly.LoadFile(filePath);
        }

        private string GetAssemblyUrl(string name, string version, string token)
        {
            return string.Format("{0}/{1}/{2}_{3}/{1}.dll", _repositoryUrl, name, version, token);
        }

        private string GetLocalAssemblyPath(string name, string version, string token)
        {
            var localPath = string.Format(@"{0}\{1}_{2}\{0}.dll", name, version, token);
            return Path.Combine(_cachePath, localPath);
        }
    }
}
