/*
 * JSON shapes for the customer hierarchy that ServerClient sends and receives: a customer owns
 * projects, a project owns servers, and a server carries its installed hotfixes and log settings.
 * Children point back to their parents both by Guid key and by optional navigation properties.
 * Properties marked with NullValueHandling.Ignore are left out of the serialized JSON when null,
 * so a partial object posts only the fields that are set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jallenor.SC.Hotfix.Services.Client.Models.Customer
{
    /// <summary>
    /// Json.NET writes this enum as its number by default. Numbering starts at 1, so an unset value
    /// of 0 matches no named role.
    /// </summary>
    public enum ServerRole : byte
    {
        Standalone = 1,

        ContentManagement,

        ContentDelivery,

        Processing,

        Reporting,

        /// <summary>
        /// Combined roles are separate values, not bit flags: this one is 6, not a combination of
        /// ContentManagement 2, Processing 4 and Reporting 5.
        /// </summary>
        ContentManagementProcessingReporting,

        ContentManagementProcessing,

        ContentManagementReporting,

        ContentManagementDelivery,

        ProcessingReporting
    }
    /// <summary>
    /// This class does not derive from BaseInfo, so it carries no audit fields. ServerId ties it to
    /// ServerInfo.Id, and UpdateLogLevels posts lists of it.
    /// </summary>
    public class SitecoreLogInfo 
    {
        public Guid Id { get; set; }

        public Guid ServerId { get; set; }

        public string Name { get; set; }

        public string LogLevel { get; set; }
    }

    public abstract class BaseInfo
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedBy { get; set; }

        /// <summary>
        /// This field is non-nullable, so it is always serialized; an unset value is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Created { get; set; }

        public DateTime Updated { get; set; }
    }

    public class CustomerInfo : BaseInfo
    {
        public Guid Id { get; set; }
        
        public string Name { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<ProjectInfo> Projects { get; set; }
    }

    public class ServerInfo : BaseInfo
    {
        public Guid Id { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }

        public Guid ProjectId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Specific Sitecore Server Role. 
        /// Administrators and networking consoles can take advantage of this information.
        /// </summary>
        public ServerRole Role { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ProductName { get; set; }

        /// <summary>
        /// The nullable version parts mirror the optional arguments of ServerClient.UpdateServer.
        /// Revision is an int rather than a byte, as in SitecoreProduct.VersionRevision.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte? Major { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte? Minor { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte? Update { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Revision { get; set; }

        /// <summary>
        /// Pipe-separated bindings.
        /// Example: http://*:80|http://machinename.sitecore.instance.local:80|net.pipe://pipename
        /// </summary>
        /// <value>
        /// The URL bindings.
        /// </value>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UrlBindings { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ProjectInfo Project { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<InstalledInfo> InstalledHotfixes { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<SitecoreLogInfo> SitecoreLogs { get; set; }
    }

    /// <summary>
    /// This class has no Id of its own; it points to its server through ServerId and names the
    /// hotfix by HotfixName and HotfixVersion.
    /// </summary>
    public class InstalledInfo : BaseInfo
    {
        public Guid ServerId { get; set; }
        
        public string HotfixName { get; set; }

        public string HotfixVersion { get; set; }
    }

    public class ProjectInfo : BaseInfo
    {
        public Guid Id { get; set; }

        public Guid CustomerId { get; set; }

        public string Name { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public CustomerInfo Customer { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<ServerInfo> Servers { get; set; }
    }

    public class UserAccountInfo : BaseInfo
    {
        public Guid Id { get; set; }

        public string FullName { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// This field is omitted from the JSON when null, so an account can be sent without a
        /// password field.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? LastLogin { get; set; }
    }
}
