/*
 * Product and hotfix release data that HotfixClient.GetProductAndReleases deserializes: a product
 * version with its releases, each release wrapping the hotfix it belongs to.
 */
using System;
using System.Collections.Generic;

namespace Jallenor.SC.Hotfix.Services.Client.Models.Hotfix
{
    public class HotfixData
    {
        public string Name { get; set; }

        public string Url { get; set; }

        public string Description { get; set; }

        public DateTime Updated { get; set; }
    }

    public class HotfixRelease
    {
        public int Id { get; set; }

        public HotfixData Hotfix { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public DateTime Updated { get; set; }

        public byte Severity { get; set; }
    }

    public class SitecoreProduct
    {
        public string Name { get; set; }

        public byte VersionMajor { get; set; }

        public byte VersionMinor { get; set; }

        /// <summary>
        /// A value of 0 means the initial release. GetProductFormattedVersion turns 8, 2, 161115, 1
        /// into "8.2 rev. 161115 (Update-1)".
        /// </summary>
        public byte VersionUpdate { get; set; }

        public int VersionRevision { get; set; }

        public IList<HotfixRelease> HotfixReleases { get; set; }
    }
}
