/*
 * Top-level object for the version file; its information key becomes Information.
 */
using Newtonsoft.Json;

namespace Jallenor.SC.Hotfix.Finder.Models
{
    public class RootInfo
    {
        [JsonProperty("information")]
        public Information Information { get; set; }
    }
}
