// Stands in for IIS's administration library: reads sections of IIS's applicationHost.config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public static class WebConfigurationManager
    {
        /// <summary>
        /// Reads the section from applicationHost.config in inetsrv\config under the Windows system
        /// folder; throws where there is no such file, as on a machine without IIS.
        /// </summary>
        public static ConfigurationSection GetSection(string siteName, string locationPath, string sectionPath)
        {
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (string.IsNullOrEmpty(systemFolder))
            {
                throw new FileNotFoundException("No Windows system folder, so no IIS configuration.");
            }

            XElement element = XDocument.Load(Path.Combine(systemFolder, "inetsrv", "config", "applicationHost.config")).Root;
            foreach (string name in sectionPath.Split('/'))
            {
                element = element?.Element(name);
            }

            return element == null ? null : new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        /// <summary>
        /// The attribute's value, null where the element lacks it.
        /// </summary>
        public object this[string attributeName]
        {
            get { return (string)Element.Attribute(attributeName); }
        }

        /// <summary>
        /// The child elements of this element.
        /// </summary>
        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }

        /// <summary>
        /// The child elements of the named child element, null where there is none.
        /// </summary>
        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            XElement collection = Element.Element(collectionName);
            return collection == null ? null : new ConfigurationElementCollection(collection);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        private readonly List<ConfigurationElement> _items;

        internal ConfigurationElementCollection(XElement element) : base(element)
        {
            _items = element.Elements().Select(e => new ConfigurationElement(e)).ToList();
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
