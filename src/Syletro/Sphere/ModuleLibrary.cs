using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Syletro.Sphere
{
	/// <summary>
	/// Библиотека модулей
	/// </summary>
	[Serializable]
	[XmlRoot("library")]
	public class ModuleLibrary
	{
		/// <summary>
		/// Доступные модули
		/// </summary>
		[XmlElement("module")]
		public Module[] Modules { get; set; }

		/// <summary>
		/// Версия библиотеки модулей
		/// </summary>
		[XmlAttribute("version")]
		public string Version { get; set; }

		/// <summary>
		/// XmlResolver is null so external entities and DTD references in the downloaded catalog
		/// are not fetched.
		/// </summary>
		public static ModuleLibrary Load(Stream stream)
		{
			var reader = new XmlTextReader(stream);
			reader.XmlResolver = null;
			var serializer = new XmlSerializer(typeof (ModuleLibrary));
			return (ModuleLibrary) serializer.Deserialize(reader);
		}

		/// <summary>
		/// Описание модуля
		/// </summary>
		public class Module
		{
			/// <summary>
			/// Имя сборки, содержащей модуль
			/// </summary>
			[XmlAttribute("assemblyName")]
			public string AssemblyName { get; set; }

			/// <summary>
			/// Имя модуля
			/// </summary>
			[XmlAttribute("name")]
			public string Name { get; set; }

			/// <summary>
			/// Имя типа в сборке, экземпляр которого создаётся при загрузке модуля
			/// </summary>
			[XmlAttribute("typeName")]
			public string TypeName { get; set; }

			/// <summary>
			/// Версия модуля
			/// </summary>
			[XmlAttribute("version")]
			public string Version { get; set; }

			/// <summary>
			/// Отпечаток модуля
			/// </summary>
			[XmlAttribute("thumbprint")]
			public string Thumbprint { get; set; }
		}
	}
}
