/*
 * Version parts kept as strings. FinderHelper parses them into byte or int and treats an empty
 * build or revision as absent.
 */
using Newtonsoft.Json;

namespace Jallenor.SC.Hotfix.Finder.Models
{
    public class Version
    {
        [JsonProperty("major")]
        public string Major { get; set; }
        [JsonProperty("minor")]
        public string Minor { get; set; }
        [JsonProperty("build")]
        public string Build { get; set; }
        [JsonProperty("revision")]
        public string Revision { get; set; }
    }
}
