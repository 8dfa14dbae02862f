/*
 * Reads the Sitecore version XML into RootInfo. It decides which of the product's hotfix releases
 * are installed by comparing DLL file versions beside the executing assembly. It also pushes
 * server version, URL bindings, installed hotfixes and log4net levels to the remote service.
 * Service settings are read on every call. Each service method catches exceptions, logs them and
 * returns null. Static state is shared by all callers: a lazily computed assembly folder, and a
 * product cached for 24 hours. The RootInfo from GetVersionInfo is the input to SendServerVersion,
 * GetProduct and SyncHotfixInstallations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using Jallenor.SC.Hotfix.Finder.Models;
using Jallenor.SC.Hotfix.Services.Client;
using Jallenor.SC.Hotfix.Services.Client.Exceptions;
using Jallenor.SC.Hotfix.Services.Client.Models.Customer;
using Jallenor.SC.Hotfix.Services.Client.Models.Hotfix;
using Sitecore.Configuration;
using Sitecore.Diagnostics;
using log4net;
using log4net.Repository.Hierarchy;
using log4net.spi;
using SitecoreProduct = Jallenor.SC.Hotfix.Services.Client.Models.Hotfix.SitecoreProduct;
using Version = Jallenor.SC.Hotfix.Finder.Models.Version;

namespace Jallenor.SC.Hotfix.Finder.Helpers
{
    public static class FinderHelper
    {
        /// <summary>
        /// Last product returned by RetrieveFromService. Together with _retrievedStamp it forms a
        /// 24-hour cache.
        /// </summary>
        private static SitecoreProduct CachedProduct;
        /// <summary>
        /// Null until ExecutingAssemblyPath first computes it, then reused.
        /// </summary>
        private static string _executingAssemblyPath;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first GetProduct call always falls outside the
        /// 24-hour window.
        /// </summary>
        private static DateTime _retrievedStamp;
        
        public static string ExecutingAssemblyPath
        {
            get
            {
                // Got this from http://stackoverflow.com/a/10252345
                if (_executingAssemblyPath != null)
                {
                    return _executingAssemblyPath;
                }
                // CodeBase is a file URI for the assembly's load location, which points at the bin
                // folder rather than any shadow-copy folder.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                // UriBuilder.Path keeps escapes such as %20, so unescaping restores spaces before
                // the directory name is taken.
                string path = Uri.UnescapeDataString(uri.Path);
                _executingAssemblyPath = Path.GetDirectoryName(path);
                return _executingAssemblyPath;
            }
        }

        /// <summary>
        /// Retrieves current Sitecore Version information coming from the http request URL mapped version in xml. (sitecore/shell/sitecore.version.xml)
        /// </summary>
        /// <returns>Sitecore Version information <see cref="RootInfo"/>.</returns>
        public static RootInfo GetVersionInfo(HttpRequest httpRequest)
        {
            // MapPath turns the site-relative virtual path into a physical path under the web
            // root.
            string filePath = httpRequest.MapPath("/sitecore/shell/sitecore.version.xml");
            return GetVersionFromXml(filePath);
        }

        /// <summary>
        /// Retrieves current Sitecore Version information using the assembly's paths and mapping version xml. (sitecore/shell/sitecore.version.xml)
        /// </summary>
        /// <returns>Sitecore Version information <see cref="RootInfo"/>.</returns>
        public static RootInfo GetVersionInfo()
        {
            // The ".." step climbs from the assembly folder to its parent, and GetFullPath
            // collapses it. For example "C:\site\bin" becomes
            // "C:\site\sitecore\shell\sitecore.version.xml".
            string filePath = Path.GetFullPath(Path.Combine(ExecutingAssemblyPath, @"..\sitecore\shell\sitecore.version.xml"));
            return GetVersionFromXml(filePath);
        }
        
        /// <summary>
        /// Gets the <see cref="SitecoreProduct"/> through the Web Service or returns the cached instance.
        /// </summary>
        /// <param name="productInfo">Current Sitecore Version information <see cref="RootInfo"/></param>
        /// <returns><see cref="SitecoreProduct"/></returns>
        public static SitecoreProduct GetProduct(RootInfo productInfo)
        {
            TimeSpan sinceLastStamp = DateTime.Now.Subtract(_retrievedStamp);
            // Both conditions are needed. A null product is stored and stamped on failure, but the
            // null check forces a new fetch on the next call. Example: fetched at 08:00, a call at
            // 07:59 the next day returns the cache, while one at 08:00 fetches again.
            if (CachedProduct != null && sinceLastStamp.TotalHours < 24)
            {
                return CachedProduct;
            }

            CachedProduct = RetrieveFromService(productInfo);
            // The stamp is set even when the service returned null.
            _retrievedStamp = DateTime.Now;
            return CachedProduct;
        }

        /// <summary>
        /// Gets the installed Hotfixes according to the passed <see cref="SitecoreProduct"/>
        /// </summary>
        /// <param name="product"><see cref="SitecoreProduct"/> to evaluate installed hotfixes from</param>
        /// <returns>Installed hotfixes found in the <see cref="SitecoreProduct"/></returns>
        public static IList<HotfixRelease> GetInstalledHotfixes(SitecoreProduct product)
        {
            List<HotfixRelease> result = new List<HotfixRelease>();
            if (product != null && product.HotfixReleases != null && product.HotfixReleases.Count > 0)
            {
                foreach (HotfixRelease item in product.HotfixReleases)
                {
                    // A release counts as installed only if a DLL named after the hotfix exists
                    // beside this assembly and its version string equals the release version.
                    if (HotfixDllMatches(item.Hotfix.Name, item.Version))
                    {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the not installed Hotfixes according to the passed <see cref="SitecoreProduct"/>
        /// </summary>
        /// <param name="product"><see cref="SitecoreProduct"/> to evaluate not installed hotfixes from</param>
        /// <returns>Not installed hotfixes in the <see cref="SitecoreProduct"/></returns>
        public static IList<HotfixRelease> GetNotInstalledHotfixes(SitecoreProduct product)
        {
            if (product == null || product.HotfixReleases == null || product.HotfixReleases.Count == 0)
            {
                return new List<HotfixRelease>();
            }

            IList<HotfixRelease> installedHotfixes = GetInstalledHotfixes(product);
            if (installedHotfixes.Count == 0)
            {
                // Returns the product's own list instance rather than a copy, so changes to the
                // result affect the cached product.
                return product.HotfixReleases;
            }

            // The installed items are the same instances taken from HotfixReleases, so Except
            // removes them. Except also drops duplicate entries.
            return product.HotfixReleases.Except(installedHotfixes).ToList();
        }

        /// <summary>
        /// Updates the current server Sitecore details. Such as Version, Revision.
        /// </summary>
        /// <param name="versionInfo">Sitecore Version information <see cref="RootInfo"/>.</param>
        /// <returns>Current Server.</returns>
        public static ServerInfo SendServerVersion(RootInfo versionInfo)
        {
            string apiKey = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.AgentToken");
            string baseUrl = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.BaseUrl");

            // With no token, null is returned before any version parsing or service call.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Log.Warn("Please set the token in the Jallenor.SC.Hotfix.Finder.Api.AgentToken setting.", typeof(FinderHelper));
                return null;
            }

            // A null versionInfo or Information throws here, outside the try block.
            Version version = versionInfo.Information.Version;
            try
            {
                ServerClient serverClient = new ServerClient(baseUrl, apiKey);
                // byte.Parse throws on non-numeric text or on values above 255 (for example
                // "256"). The general catch below logs that case and the method returns null.
                byte major = byte.Parse(version.Major);
                byte minor = byte.Parse(version.Minor);
                // An empty build is sent as 0 here, while RetrieveFromService sends null for the
                // same input.
                byte build = string.IsNullOrWhiteSpace(version.Build) ? (byte)0 : byte.Parse(version.Build);
                int? revision = string.IsNullOrWhiteSpace(version.Revision) ? (int?)null : int.Parse(version.Revision);
                // GetUrlBindings returns null when the site is not found or the IIS lookup fails,
                // and an empty string when no binding has a host name.
                return serverClient.UpdateServer(
                        versionInfo.Information.Title,
                        GetUrlBindings(),
                        major,
                        minor,
                        build,
                        revision);
            }
            catch (WebServiceException ex)
            {
                Log.Error($"Could not update server. Service responded with status code {ex.StatusCode}: {ex.Message}", ex, typeof(FinderHelper));
            }
            catch (Exception ex)
            {
                Log.Error("An error has occurred when trying to update server in web service.", ex, typeof(FinderHelper));
            }

            return null;
        }

        /// <summary>
        /// Works out which hotfix releases of the cached or fetched product are installed locally
        /// and sends their names and versions to the service. It returns the service's reply, or
        /// null when the token is missing, the product is unavailable or the call fails.
        /// </summary>
        public static IList<InstalledInfo> SyncHotfixInstallations(RootInfo versionInfo)
        {
            string apiKey = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.AgentToken");
            string baseUrl = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.BaseUrl");

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Log.Warn("Please set the token in the Jallenor.SC.Hotfix.Finder.Api.AgentToken setting.", typeof(FinderHelper));
                return null;
            }

            SitecoreProduct product = GetProduct(versionInfo);
            if (product == null)
            {
                Log.Warn("Could not retrieve Sitecore Product from service, ending process.", typeof(FinderHelper));
                return null;
            }

            IList<HotfixRelease> installedHotfixes = GetInstalledHotfixes(product);

            List<InstalledInfo> installationsInfo;
            if (installedHotfixes == null || installedHotfixes.Count == 0)
            {
                // An empty list is still sent, rather than the service call being skipped.
                installationsInfo = new List<InstalledInfo>();
            }
            else
            {
                installationsInfo = installedHotfixes.Select(
                    ih => new InstalledInfo
                              {
                                  HotfixName = ih.Hotfix.Name,
                                  HotfixVersion = ih.Version
                              }).ToList();
            }

            try
            {
                ServerClient serverClient = new ServerClient(baseUrl, apiKey);
                return serverClient.SyncInstalledHotfixes(installationsInfo);
            }
            catch (WebServiceException ex)
            {
                Log.Error($"Could not sync installed hotfixes. Service responded with status code {ex.StatusCode}: {ex.Message}", ex, typeof(FinderHelper));
            }
            catch (Exception ex)
            {
                Log.Error("An error has occurred when trying to sync installed hotfixes with web service.", ex, typeof(FinderHelper));
            }

            return null;
        }

        /// <summary>
        /// Collects the root log level and every logger that has its own level, sends them to the
        /// service and returns the reply, or null on failure. This method has no token check before
        /// the call.
        /// </summary>
        public static IList<SitecoreLogInfo> ReportLogLevels()
        {
            string apiKey = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.AgentToken");
            string baseUrl = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.BaseUrl");

            // The cast requires the log4net repository to be a Hierarchy. Otherwise it throws
            // InvalidCastException, which is outside the try block.
            Hierarchy currentHierarchy = (Hierarchy)LogManager.GetLoggerRepository();
            ILogger[] loggers = currentHierarchy.GetCurrentLoggers();
            
            List<SitecoreLogInfo> infos = new List<SitecoreLogInfo>();
            // Root goes first, so at least one entry is always sent.
            infos.Add(new SitecoreLogInfo { Name = "Root", LogLevel = currentHierarchy.Root.Level.Name });
            foreach (ILogger item in loggers)
            {
                Logger logger = item as Logger;
                // Loggers that inherit their level have a null Level and are skipped, so only
                // explicit settings are reported.
                if (logger != null && !string.IsNullOrWhiteSpace(logger.Name) && logger.Level != null)
                {
                    infos.Add(new SitecoreLogInfo { Name = logger.Name, LogLevel = logger.Level.Name });
                }
            }

            try
            {
                ServerClient serverClient = new ServerClient(baseUrl, apiKey);
                return serverClient.UpdateLogLevels(infos);
            }
            catch (WebServiceException ex)
            {
                Log.Error($"Could not report Sitecore log levels. Service responded with status code {ex.StatusCode}: {ex.Message}", ex, typeof(FinderHelper));
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred when trying to update Sitecore log levels through web service.", ex, typeof(FinderHelper));
            }

            return null;
        }

        /// <summary>
        /// Asks the service for this server's record using the agent token. Returns null when the
        /// token is missing or the call fails.
        /// </summary>
        public static ServerInfo GetServerInfo()
        {
            string apiKey = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.AgentToken");
            string baseUrl = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.BaseUrl");

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Log.Warn("Please set the token in the Jallenor.SC.Hotfix.Finder.Api.AgentToken setting.", typeof(FinderHelper));
                return null;
            }

            try
            {
                ServerClient serverClient = new ServerClient(baseUrl, apiKey);
                return serverClient.GetServerInfo();
            }
            catch (WebServiceException ex)
            {
                Log.Error($"Could not retrieve server info. Service responded with status code {ex.StatusCode}: {ex.Message}", ex, typeof(FinderHelper));
            }
            catch (Exception ex)
            {
                Log.Error("An error has occurred while trying to retrieve server info from web service.", ex, typeof(FinderHelper));
                // Ignore exception, don't bother with non-responding web service
            }

            return null;
        }
        
        /// <summary>
        /// Builds a pipe-separated list of URLs for the current IIS site from
        /// applicationHost.config. Bindings without a host name are skipped, and default ports are
        /// omitted.
        /// </summary>
        private static  string GetUrlBindings()
        {
            try
            {
                // Get the site element from applicationHost.config
                var config = WebConfigurationManager.GetSection(null, null, "system.applicationHost/sites");
                var sites = config?.GetCollection();

                // FirstOrDefault is important here since there are multiple sites returned
                var site = sites.FirstOrDefault(s => ((string)s["name"]).Equals(HostingEnvironment.SiteName, StringComparison.OrdinalIgnoreCase));

                // Not a web application?
                if (site == null)
                {
                    return null;
                }

                var bindings = site.GetCollection("bindings");
                StringBuilder sbBindings = new StringBuilder();

                // Ensure that there are bindings
                if (bindings != null && bindings.Count > 0)
                {
                    // Loop through each binding
                    foreach (var b in bindings)
                    {
                        // Is it null?
                        if (b == null)
                        {
                            continue;
                        }

                        // Grab the bindingInformation
                        string binding = b["bindingInformation"] as string;

                        // Ensure that we have a binding
                        if (string.IsNullOrEmpty(binding))
                        {
                            continue;
                        }

                        // Split on the colon
                        string[] parts = binding.Split(':');

                        // Ensure that we have the correct # of parts and a host name; a binding
                        // without a host header gives no URL
                        if (parts.Length < 3 || string.IsNullOrEmpty(parts[2]))
                        {
                            continue;
                        }

                        // Grab the bits that we need
                        string port = parts[1];
                        string host = parts[2];
                        string uri = $"{b["protocol"]}://{host}";

                        // Ignore the default ports and just return the host name
                        if (port != "80" && port != "443")
                        {
                            // The port check ignores the protocol, so http on port 443 or https on
                            // port 80 also loses its port.
                            uri += $":{port}";
                        }

                        // Separate each binding with a pipe
                        if (sbBindings.Length > 0)
                        {
                            sbBindings.Append("|");
                        }

                        sbBindings.Append(uri);
                    }
                }

                return sbBindings.ToString();
            }
            catch (Exception ex)
            {
                Log.Error("An error has occurred trying to retrieve IIS-specific information (might not be hosted in IIS)", ex, typeof(FinderHelper));
                return null;
            }
        }
        
        private static RootInfo GetVersionFromXml(string versionFilePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(versionFilePath);
            // SerializeXmlNode keeps the root element as the top-level key and element text as
            // strings. The JsonProperty names on RootInfo, Information and Version then select the
            // values.
            string json = JsonConvert.SerializeXmlNode(doc);
            return JsonConvert.DeserializeObject<RootInfo>(json);
        }
        
        private static bool HotfixDllMatches(string hotfixName, string version)
        {
            // A hotfix named Foo is looked for as "Foo.dll" in the executing assembly's folder.
            string dllPath = Path.Combine(ExecutingAssemblyPath, hotfixName + ".dll");
            if (!File.Exists(dllPath))
            {
                return false;
            }

            // Get version info using Framework, instead of reading dll stream for generic info.
            // We are read-only mode, no need for dll to unlock.
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(dllPath);
            string fileVersion = !string.IsNullOrWhiteSpace(fileInfo.FileVersion) ? fileInfo.FileVersion : fileInfo.ProductVersion;
            return string.Equals(fileVersion, version, StringComparison.OrdinalIgnoreCase);
        }

        private static SitecoreProduct RetrieveFromService(RootInfo productInfo)
        {
            string productName = productInfo.Information.Title;
            // Parsing happens outside the try block, so a non-numeric or oversized part throws to
            // the caller instead of returning null.
            byte major = byte.Parse(productInfo.Information.Version.Major);
            byte minor = byte.Parse(productInfo.Information.Version.Minor);
            // An empty build or revision is sent as null.
            byte? build = string.IsNullOrWhiteSpace(productInfo.Information.Version.Build) ? (byte?)null : byte.Parse(productInfo.Information.Version.Build);
            int? revision = string.IsNullOrWhiteSpace(productInfo.Information.Version.Revision) ? (int?)null : int.Parse(productInfo.Information.Version.Revision);
            
            // Setup web client to connect to product info
            string baseUrl = Settings.GetSetting("Jallenor.SC.Hotfix.Finder.Api.BaseUrl");
            // This call authenticates with the public key setting rather than the agent token.
            string publicKey = Settings.GetSetting("Jallenor.SC.Hotfix.Crypto.PublicKey");
            try
            {
                HotfixClient hotfixClient = new HotfixClient(baseUrl, publicKey);
                return hotfixClient.GetProductAndReleases(productName, major, minor, build, revision);
            }
            catch (WebServiceException ex)
            {
                Log.Error($"Could not retrieve Sitecore Product, web service responded with status code {ex.StatusCode}: {ex.Message}", ex, typeof(FinderHelper));
            }
            catch (Exception ex)
            {
                Log.Error("An error has occurred trying to retrieve Sitecore Product from web service.", ex, typeof(FinderHelper));
            }

            return null;
        }
    }
}
