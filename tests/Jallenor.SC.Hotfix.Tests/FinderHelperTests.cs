/*
 * Tests FinderHelper on local data alone. It checks reading the version file that lies one folder
 * above the test assembly, and splitting a product's hotfix releases into installed and not
 * installed by the file version of a same-named DLL in the assembly's folder. It also checks
 * formatting a product's version. WriteVersionFile builds the version file and is shared with the
 * other test classes, which pass it the site folder or the folder above the assembly.
 */
using System.Collections.Generic;
using System.IO;
using Jallenor.SC.Hotfix.Finder.Helpers;
using Jallenor.SC.Hotfix.Finder.Models;
using Jallenor.SC.Hotfix.Services.Client.Extensions;
using Jallenor.SC.Hotfix.Services.Client.Models.Hotfix;
using Xunit;

// FinderHelper keeps static state, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jallenor.SC.Hotfix.Tests
{
    public class FinderHelperTests
    {
        /// <summary>
        /// Writes sitecore\shell\sitecore.version.xml in the site folder.
        /// </summary>
        internal static void WriteVersionFile(string siteFolder, string title, string major, string minor, string build, string revision)
        {
            // CreateDirectory also creates any missing parent and leaves an existing folder alone.
            // Repeated calls therefore reuse the same folder, and each file written overwrites the
            // last.
            string shell = Directory.CreateDirectory(Path.Combine(siteFolder, "sitecore", "shell")).FullName;
            // Values go in as given, so an empty build yields an empty build element.
            File.WriteAllText(Path.Combine(shell, "sitecore.version.xml"),
                $"<information><version><major>{major}</major><minor>{minor}</minor><build>{build}</build><revision>{revision}</revision></version><title>{title}</title><company>Test</company></information>");
        }

        [Theory]
        [InlineData(3, "8.2 rev. 012345 (Update-3)")]
        [InlineData(0, "8.2 rev. 012345 (Initial Release)")]
        public void GetProductFormattedVersion_ShowsUpdateOrInitialRelease(byte update, string expected)
        {
            // Revision 12345 shows as 012345, with a leading zero, in both cases. Update 3 gives
            // (Update-3) and update 0 gives (Initial Release).
            SitecoreProduct product = new SitecoreProduct { VersionMajor = 8, VersionMinor = 2, VersionUpdate = update, VersionRevision = 12345 };

            Assert.Equal(expected, product.GetProductFormattedVersion());
        }

        [Fact]
        public void GetVersionInfo_ReadsVersionFileOneFolderAboveAssembly()
        {
            // Writes into the folder above the assembly, which is where GetVersionInfo looks.
            WriteVersionFile(Path.Combine(FinderHelper.ExecutingAssemblyPath, ".."), "Test Product", "9", "1", "", "201105");

            RootInfo info = FinderHelper.GetVersionInfo();

            Assert.Equal("Test Product", info.Information.Title);
            Assert.Equal("9", info.Information.Version.Major);
            Assert.Equal("1", info.Information.Version.Minor);
            // The build was written empty; checking for blank rather than empty lets either null
            // or an empty string pass.
            Assert.True(string.IsNullOrWhiteSpace(info.Information.Version.Build));
            Assert.Equal("201105", info.Information.Version.Revision);
        }

        [Fact]
        public void InstalledAndNotInstalledHotfixes_CompareDllFileVersionBesideAssembly()
        {
            // Flurl.dll, file version 2.8.1.0, is one of the DLLs beside the Finder's assembly.
            HotfixRelease matching = new HotfixRelease { Hotfix = new HotfixData { Name = "Flurl" }, Version = "2.8.1.0" };
            // This has the same name as the installed DLL but another version, so it counts as not
            // installed.
            HotfixRelease otherVersion = new HotfixRelease { Hotfix = new HotfixData { Name = "Flurl" }, Version = "2.8.0.0" };
            HotfixRelease missing = new HotfixRelease { Hotfix = new HotfixData { Name = "Missing.Hotfix" }, Version = "2.8.1.0" };
            SitecoreProduct product = new SitecoreProduct { HotfixReleases = new List<HotfixRelease> { matching, otherVersion, missing } };

            // Results keep the order of HotfixReleases: matching alone is installed, while
            // otherVersion and then missing are not.
            Assert.Equal(new[] { matching }, FinderHelper.GetInstalledHotfixes(product));
            Assert.Equal(new[] { otherVersion, missing }, FinderHelper.GetNotInstalledHotfixes(product));
        }
    }
}
