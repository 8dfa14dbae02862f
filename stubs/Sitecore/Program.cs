// Stands in for the Sitecore host: loads a site's include config files and runs each scheduled agent once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Sitecore.Configuration;
using Sitecore.Diagnostics;

namespace Sitecore
{
    public static class Program
    {
        /// <param name="args">The site folder; the host runs from its bin/, beside the agents' assemblies.</param>
        public static int Main(string[] args)
        {
            List<XElement> agents = new List<XElement>();
            string includeFolder = Path.Combine(args[0], "App_Config", "Include");
            foreach (string configFile in Directory.GetFiles(includeFolder, "*.config").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                agents.AddRange(Settings.Load(configFile).Root.Elements("sitecore").Elements("scheduling").Elements("agent"));
            }

            foreach (XElement agent in agents)
            {
                object instance = Activator.CreateInstance(Type.GetType((string)agent.Attribute("type"), true));
                try
                {
                    instance.GetType().GetMethod((string)agent.Attribute("method")).Invoke(instance, null);
                }
                catch (TargetInvocationException ex)
                {
                    Log.Error($"Exception in agent {agent.Attribute("type")}.", ex.InnerException, typeof(Program));
                    return 1;
                }
            }

            return 0;
        }
    }
}
