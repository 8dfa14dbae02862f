/*
 * Drives FinderHelper's service calls against a HotfixService run in this process, one per test on
 * a free loopback port, and checks both what FinderHelper returns and what the service recorded in
 * its data. Each test loads its settings by writing a config file for Settings.Load and writes a
 * version file above the test assembly. Log lines are read from Console output, which the
 * constructor redirects into a StringWriter. One RSA key pair serves the whole run: its private
 * half goes to the service and its public half into the config, unless a test passes another key.
 * StartService, LocalConfig and Token are shared with EnvironmentReportTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Jallenor.SC.Hotfix.Finder.Helpers;
using Jallenor.SC.Hotfix.Finder.Models;
using Jallenor.SC.Hotfix.Services.Client;
using Jallenor.SC.Hotfix.Services.Client.Exceptions;
using Jallenor.SC.Hotfix.Services.Client.Models.Customer;
using Jallenor.SC.Hotfix.Services.Client.Models.Hotfix;
using Sitecore.Configuration;
using Stubs.Hotfix;
using Xunit;

namespace Jallenor.SC.Hotfix.Tests
{
    /// <summary>
    /// The Finder's calls through the client, against the hotfix service stand-in.
    /// </summary>
    public class HotfixServiceTests : IDisposable
    {
        internal const string Token = "test-server-token";
        /// <summary>
        /// The key is created once per run and kept static, so the public key in every config
        /// matches the private key of every service started here.
        /// </summary>
        private static readonly RSACryptoServiceProvider ServiceKey = new RSACryptoServiceProvider(2048);
        internal static readonly string PublicKey = Convert.ToBase64String(ServiceKey.ExportCspBlob(false));
        /// <summary>
        /// Kept before the constructor redirects Console, so Dispose can put it back.
        /// </summary>
        private readonly TextWriter _standardOutput = Console.Out;
        /// <summary>
        /// Log writes each entry to Console.Out, so after the redirect every log line of a test
        /// collects here for the Contains checks.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly HotfixService _service;
        private readonly string _baseUrl;

        public HotfixServiceTests()
        {
            // Each test starts with no product cached.
            typeof(FinderHelper).GetField("CachedProduct", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // xUnit builds a new instance for each test, so each test gets its own service and
            // data, and its changes to the server never reach another test.
            _service = StartService(out _baseUrl);
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            Console.SetOut(_standardOutput);
            _service.Stop();
        }

        private ServerInfo Server
        {
            // Single holds because StartService registers exactly one server.
            get { return _service.Data.Servers.Single(); }
        }

        /// <summary>
        /// Starts the stand-in on a free loopback port, with one product of two releases, one of
        /// them Flurl 2.8.1.0 as installed beside the Finder, and one registered server.
        /// </summary>
        internal static HotfixService StartService(out string baseUrl)
        {
            HotfixService service = new HotfixService(new ServiceData
            {
                PrivateKey = Convert.ToBase64String(ServiceKey.ExportCspBlob(true)),
                Products = new List<SitecoreProduct>
                {
                    new SitecoreProduct
                    {
                        Name = "Test Product", VersionMajor = 9, VersionMinor = 1, VersionUpdate = 2, VersionRevision = 201105,
                        HotfixReleases = new List<HotfixRelease>
                        {
                            new HotfixRelease { Id = 1, Hotfix = new HotfixData { Name = "Flurl" }, Version = "2.8.1.0" },
                            new HotfixRelease { Id = 2, Hotfix = new HotfixData { Name = "Missing.Hotfix" }, Version = "1.0.0.0" }
                        }
                    }
                },
                Servers = new List<ServerInfo> { new ServerInfo { Id = Guid.NewGuid(), Token = Token, Name = "Test Server" } }
            });
            // FreePort releases the port before returning, so the service can bind it.
            int port = FreePort();
            service.Start(port);
            baseUrl = $"http://127.0.0.1:{port}";
            return service;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once
            // the listener starts.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// An include config file with the Finder's settings and a log4net element.
        /// </summary>
        internal static string LocalConfig(string token, string baseUrl, string publicKey, string log4Net = "")
        {
            // Each value is placed into the XML as given, so a token of a single space stays a
            // blank setting.
            return $@"<configuration><sitecore><settings>
  <setting name=""Jallenor.SC.Hotfix.Finder.Api.AgentToken"" value=""{token}"" />
  <setting name=""Jallenor.SC.Hotfix.Finder.Api.BaseUrl"" value=""{baseUrl}"" />
  <setting name=""Jallenor.SC.Hotfix.Crypto.PublicKey"" value=""{publicKey}"" />
</settings></sitecore>{log4Net}</configuration>";
        }

        private static void LoadSettings(string config)
        {
            // Settings keeps values in a static dictionary across loads. Each call therefore
            // overwrites the three settings a test needs and leaves earlier ones in place.
            string configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, config);
            Settings.Load(configFile);
        }

        private static RootInfo ReadVersion(string build)
        {
            // The build becomes the update the service must match: 2 finds the product and 3 does
            // not.
            FinderHelperTests.WriteVersionFile(Path.Combine(FinderHelper.ExecutingAssemblyPath, ".."), "Test Product", "9", "1", build, "201105");
            return FinderHelper.GetVersionInfo();
        }

        [Fact]
        public void GetProduct_FindsProductOfVersionFile_ThenAnswersCachedProduct()
        {
            LoadSettings(LocalConfig(Token, _baseUrl, PublicKey));
            RootInfo versionInfo = ReadVersion("2");

            SitecoreProduct product = FinderHelper.GetProduct(versionInfo);

            Assert.Equal("Test Product", product.Name);
            Assert.Equal(new[] { "Flurl", "Missing.Hotfix" }, product.HotfixReleases.Select(r => r.Hotfix.Name));
            // With the service stopped, the second call can succeed only from FinderHelper's
            // cached product, and Same checks that it is the very object returned first.
            _service.Stop();
            Assert.Same(product, FinderHelper.GetProduct(versionInfo));
        }

        [Fact]
        public void GetProduct_ReturnsNullAndLogsServiceAnswer_ForOtherKeyOrUnknownVersion()
        {
            using (RSACryptoServiceProvider otherKey = new RSACryptoServiceProvider(2048))
            {
                // This is the public half of a key the service does not hold, so the service
                // cannot decrypt the header and answers 401. FinderHelper logs that answer and
                // returns null.
                LoadSettings(LocalConfig(Token, _baseUrl, Convert.ToBase64String(otherKey.ExportCspBlob(false))));
                Assert.Null(FinderHelper.GetProduct(ReadVersion("2")));
                Assert.Contains("status code Unauthorized: Authorization has been denied", _log.ToString());
            }

            LoadSettings(LocalConfig(Token, _baseUrl, PublicKey));
            // Build 3 asks for update 3, but the product has update 2. FindProduct therefore
            // answers 404, with the name, 9.1, update 3 and revision 201105 in its message.
            Assert.Null(FinderHelper.GetProduct(ReadVersion("3")));
            Assert.Contains("status code NotFound: No product Test Product 9.1 (update 3, revision 201105).", _log.ToString());
        }

        [Fact]
        public void Reports_RecordServerVersionInstalledHotfixesAndLogLevels()
        {
            // Root sets its level through priority and Test.Set through level, while Test.Inherits
            // sets none, so its level stays null.
            LoadSettings(LocalConfig(Token, _baseUrl, PublicKey,
                @"<log4net><root><priority value=""INFO"" /></root><logger name=""Test.Set""><level value=""WARN"" /></logger><logger name=""Test.Inherits"" /></log4net>"));
            RootInfo versionInfo = ReadVersion("2");

            // The posted version replaces the server's product fields, which UpdateServer copies
            // across.
            Assert.NotNull(FinderHelper.SendServerVersion(versionInfo));
            Assert.Equal("Test Product 9.1 2 201105", $"{Server.ProductName} {Server.Major}.{Server.Minor} {Server.Update} {Server.Revision}");
            Assert.Null(Server.UrlBindings);

            Assert.Single(FinderHelper.SyncHotfixInstallations(versionInfo));
            InstalledInfo installed = Server.InstalledHotfixes.Single();
            Assert.Equal("Flurl 2.8.1.0", $"{installed.HotfixName} {installed.HotfixVersion}");
            Assert.Equal(Server.Id, installed.ServerId);

            // On the first report, Root INFO and Test.Set WARN are both new to the service, so
            // both come back. Test.Inherits has no level and is not stored.
            Assert.Equal(2, FinderHelper.ReportLogLevels().Count);
            Assert.Equal(new[] { "Root INFO", "Test.Set WARN" }, Server.SitecoreLogs.Select(l => $"{l.Name} {l.LogLevel}"));
            // The same levels sent again match what is stored, so UpdateLogs returns none.
            Assert.Empty(FinderHelper.ReportLogLevels());
        }

        [Fact]
        public void ServerCalls_NeedKnownToken()
        {
            // With a blank token both calls give null, and the server keeps the empty ProductName
            // and InstalledHotfixes it was seeded with.
            LoadSettings(LocalConfig(" ", _baseUrl, PublicKey));
            RootInfo versionInfo = ReadVersion("2");
            Assert.Null(FinderHelper.SendServerVersion(versionInfo));
            Assert.Null(FinderHelper.SyncHotfixInstallations(versionInfo));
            Assert.Null(Server.ProductName);
            Assert.Null(Server.InstalledHotfixes);

            // The service finds no server with this token and answers 401 Unknown server token,
            // which ends up in the log.
            LoadSettings(LocalConfig("unknown-token", _baseUrl, PublicKey));
            Assert.Null(FinderHelper.GetServerInfo());
            Assert.Contains("status code Unauthorized: Unknown server token.", _log.ToString());
        }

        [Fact]
        public void Client_ThrowsServerError_WhenNothingListens()
        {
            // FreePort has released its port, so nothing listens there and the call cannot
            // connect. The client reports that as a WebServiceException with the message Server
            // error.
            ServerClient client = new ServerClient($"http://127.0.0.1:{FreePort()}", Token);

            Assert.Equal("Server error.", Assert.Throws<WebServiceException>(() => client.GetServerInfo()).Message);
        }
    }
}
