// Stands in for Sitecore: the settings of the config files that the host loads.
using System.Collections.Generic;
using System.Xml.Linq;
using log4net;
using log4net.Repository.Hierarchy;

namespace Sitecore.Configuration
{
    public static class Settings
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        /// <summary>
        /// The value that the last loaded file sets for the setting; empty where no file sets it.
        /// </summary>
        public static string GetSetting(string name)
        {
            string value;
            return Values.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Loads a config file: the settings under sitecore/settings and the levels of its log4net element.
        /// </summary>
        /// <returns>The loaded file, for the host to read its other sections.</returns>
        public static XDocument Load(string configFile)
        {
            XDocument config = XDocument.Load(configFile);
            foreach (XElement setting in config.Root.Elements("sitecore").Elements("settings").Elements("setting"))
            {
                Values[(string)setting.Attribute("name")] = (string)setting.Attribute("value") ?? string.Empty;
            }

            foreach (XElement log4NetConfig in config.Root.Elements("log4net"))
            {
                ((Hierarchy)LogManager.GetLoggerRepository()).Configure(log4NetConfig);
            }

            return config;
        }
    }
}
