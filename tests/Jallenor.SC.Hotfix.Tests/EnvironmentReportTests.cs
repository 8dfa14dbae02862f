/*
 * Runs the whole reporting path end to end. It lays out a site in a new temp folder, starts the
 * hotfix service in this process and runs the host executable from the site's bin under Mono, then
 * reads what the service recorded. The host loads every include config in name order and invokes
 * each scheduled agent, whose calls reach the service over loopback. The test passes only if the
 * host exits with 0 and the service's single server then holds the version, the installed hotfix
 * and the root log level taken from the files written here.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jallenor.SC.Hotfix.Finder.Helpers;
using Jallenor.SC.Hotfix.Services.Client.Models.Customer;
using Stubs.Hotfix;
using Xunit;

namespace Jallenor.SC.Hotfix.Tests
{
    public class EnvironmentReportTests
    {
        [Fact]
        public void HostRunsAgentOfIncludeConfig_WhichReportsServerToService()
        {
            // A site laid out as Sitecore's: the Finder's build output, with the host, in bin/.
            string site = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The host reads its configs only from App_Config/Include under the folder it is
            // given, so these two folders follow that layout.
            string siteBin = Directory.CreateDirectory(Path.Combine(site, "bin")).FullName;
            string include = Directory.CreateDirectory(Path.Combine(site, "App_Config", "Include")).FullName;
            foreach (string file in Directory.GetFiles(FinderHelper.ExecutingAssemblyPath))
            {
                File.Copy(file, Path.Combine(siteBin, Path.GetFileName(file)));
            }

            // This is one of the include configs the host loads, and the host takes agents from
            // the sitecore/scheduling element of each such file.
            File.Copy(Path.Combine(FinderHelper.ExecutingAssemblyPath, "App_Config", "Include", "Jallenor.SC.Hotfix.Finder.config"), Path.Combine(include, "Jallenor.SC.Hotfix.Finder.config"));
            // The Finder's assembly lands in site/bin, so the version file one folder above it
            // goes under the site folder itself. Build 2 and revision 201105 match the one product
            // the service holds (update 2, revision 201105).
            FinderHelperTests.WriteVersionFile(site, "Test Product", "9", "1", "2", "201105");
            string baseUrl;
            HotfixService service = HotfixServiceTests.StartService(out baseUrl);
            // The host loads include files in case-insensitive ordinal order, so zz.Test.config
            // comes after Jallenor.SC.Hotfix.Finder.config ('Z' sorts after 'J'). A later file
            // overwrites a setting, so this file's token, URL and key win. Its root level ERROR is
            // what the last assertion expects.
            File.WriteAllText(Path.Combine(include, "zz.Test.config"), HotfixServiceTests.LocalConfig(HotfixServiceTests.Token, baseUrl, HotfixServiceTests.PublicKey,
                @"<log4net><root><level value=""ERROR"" /></root></log4net>"));

            // MONO_IOMAP=all lets Mono match paths that differ in case or use backslashes.
            ProcessStartInfo host = new ProcessStartInfo("mono", $"\"{Path.Combine(siteBin, "Sitecore.Kernel.exe")}\" \"{site}\"") { UseShellExecute = false };
            host.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(host))
            {
                process.WaitForExit();
                // The host returns 1 as soon as an agent throws, so 0 means every agent ran
                // through.
                Assert.Equal(0, process.ExitCode);
            }

            // The host has exited, so no more requests arrive, and the service's in-memory data
            // now holds everything its agent sent.
            service.Stop();
            ServerInfo server = service.Data.Servers.Single();
            Assert.Equal("Test Product 9.1 2 201105", $"{server.ProductName} {server.Major}.{server.Minor} {server.Update} {server.Revision}");
            Assert.Equal("Flurl", server.InstalledHotfixes.Single().HotfixName);
            // The root logger is reported under the name Root, with the ERROR level that
            // zz.Test.config set last.
            Assert.Equal("Root ERROR", $"{server.SitecoreLogs.Single().Name} {server.SitecoreLogs.Single().LogLevel}");
        }
    }
}
