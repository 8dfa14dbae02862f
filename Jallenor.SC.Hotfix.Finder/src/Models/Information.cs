/*
 * Maps the version file's information element, giving its title, company and version.
 */
using Newtonsoft.Json;

namespace Jallenor.SC.Hotfix.Finder.Models
{
    public class Information
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("company")]
        public string Company { get; set; }
        [JsonProperty("version")]
        public Version Version { get; set; }
    }
}
