// Stands in for Sitecore: the loggers and levels of the log4net that Sitecore bundles.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using log4net.spi;

namespace log4net
{
    public static class LogManager
    {
        private static readonly Hierarchy Repository = new Hierarchy();

        public static ILoggerRepository GetLoggerRepository()
        {
            return Repository;
        }
    }
}

namespace log4net.spi
{
    public interface ILogger
    {
        string Name { get; }
    }

    public class Level
    {
        public static readonly Level DEBUG = new Level("DEBUG");

        /// <summary>
        /// Any name is accepted and upper-cased. In log4net a level also has a numeric value, which
        /// this stub's levels lack.
        /// </summary>
        public Level(string name)
        {
            Name = name.ToUpperInvariant();
        }

        public string Name { get; private set; }
    }
}

namespace log4net.Repository
{
    public interface ILoggerRepository
    {
        /// <summary>
        /// Every logger but the root.
        /// </summary>
        ILogger[] GetCurrentLoggers();
    }
}

namespace log4net.Repository.Hierarchy
{
    public class Logger : ILogger
    {
        public Logger(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Null where the logger sets no level and inherits one.
        /// </summary>
        public Level Level { get; set; }
    }

    public class Hierarchy : ILoggerRepository
    {
        private readonly Dictionary<string, Logger> _loggers = new Dictionary<string, Logger>();

        public Hierarchy()
        {
            Root = new Logger("root") { Level = Level.DEBUG };
        }

        public Logger Root { get; private set; }

        public ILogger[] GetCurrentLoggers()
        {
            return _loggers.Values.ToArray<ILogger>();
        }

        /// <summary>
        /// Applies the levels of a log4net element: root's level or priority, and each named logger's level.
        /// </summary>
        internal void Configure(XElement log4NetConfig)
        {
            foreach (XElement root in log4NetConfig.Elements("root"))
            {
                Root.Level = ReadLevel(root.Element("level") ?? root.Element("priority")) ?? Root.Level;
            }

            foreach (XElement loggerConfig in log4NetConfig.Elements("logger"))
            {
                string name = (string)loggerConfig.Attribute("name");
                Logger logger;
                if (!_loggers.TryGetValue(name, out logger))
                {
                    _loggers[name] = logger = new Logger(name);
                }

                logger.Level = ReadLevel(loggerConfig.Element("level"));
            }
        }

        private static Level ReadLevel(XElement levelConfig)
        {
            string value = (string)levelConfig?.Attribute("value");
            // Any non-blank value makes a level here, whereas log4net looks the name up among its
            // known levels.
            return string.IsNullOrWhiteSpace(value) ? null : new Level(value);
        }
    }
}
