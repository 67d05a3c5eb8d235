/*
 * XML model of the module library: a library root with a version attribute and repeated module
 * elements. Each element gives the name and version that LoadModule matches and the type and
 * assembly it instantiates.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Sphere
{
    [Serializable]
    [XmlRoot("library")]
    public class ModuleLibrary
    {
        [XmlElement("module")]
        public Module[] Modules { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        public static ModuleLibrary Load(Stream stream)
        {
            var reader = new XmlTextReader(stream);
            // With no resolver, the reader does not fetch external DTDs or entities named in the
            // downloaded document.
            reader.XmlResolver = null;
            var ser = new XmlSerializer(typeof(ModuleLibrary));
            return (ModuleLibrary)ser.Deserialize(reader);
        }

        public class Module
        {
            [XmlAttribute("assemblyName")]
            public string AssemblyName { get; set; }

            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("typeName")]
            public string TypeName { get; set; }

            [XmlAttribute("version")]
            public string Version { get; set; }

            [XmlAttribute("thumbprint")]
            public string Thumbprint { get; set; }
        }
    }
}
