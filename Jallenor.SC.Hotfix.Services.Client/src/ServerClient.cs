using System.Collections.Generic;
using System.Linq;
using Jallenor.SC.Hotfix.Services.Client.Models.Customer;
using Jallenor.SC.Hotfix.Services.Client.Rest;
using RestSharp;

namespace Jallenor.SC.Hotfix.Services.Client
{
    /// <summary>
    /// Client for the server endpoint; every call carries the token given at construction as the
    /// Authorization header.
    /// </summary>
    public class ServerClient
    {
        private string BaseUrl { get; set; }

        private IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// All four operations share this one endpoint and are told apart by HTTP method and query
        /// flag.
        /// </summary>
        private readonly string _endpoint = "/api/servers";

        public ServerClient(string baseUrl, string clientToken)
        {
            BaseUrl = baseUrl;

            Headers = new Dictionary<string, string>
            {
                { "Authorization", clientToken }
            };
        }

        /// <summary>
        /// Validate user-specified server information.
        /// </summary>
        /// <returns>
        /// The customer/project-specific server information.
        /// </returns>
        public ServerInfo GetServerInfo()
        {
            // A new WebServiceClient per call, so no parameters or headers carry over from a
            // previous request.
            var webClient = new WebServiceClient(BaseUrl, _endpoint);
            // No parameters, so the server is identified only by the Authorization token.
            return webClient.Get<ServerInfo>(null, Headers);
        }

        /// <summary>
        /// Updates the Sitecore information. This is used to 
        /// snapshot the latest installation version from an update.
        /// </summary>
        public ServerInfo UpdateServer(string productName, string urlBindings, byte? major, byte? minor, byte? update, int? revision)
        {
            // The isUpdate flag is what separates this POST from the hotfix sync POST to the same
            // endpoint.
            var parameters = new List<Parameter>
            {
                new Parameter("isUpdate", true, ParameterType.QueryString)
            };

            // Null version parts are still sent as JSON nulls, since the anonymous type has no
            // ignore rule.
            var postBody = new
            {
                ProductName = productName,
                Major = major,
                Minor = minor,
                Update = update,
                Revision = revision,
                UrlBindings = urlBindings
            };

            var webClient = new WebServiceClient(BaseUrl, _endpoint);
            return webClient.Post<ServerInfo>(postBody, parameters, Headers);
        }

        /// <summary>
        /// Synchronizes the installed hotfixes as configured in the website.
        /// </summary>
        /// <returns>
        /// Collection of current synchronized hotfixes and its details.
        /// </returns>
        public IList<InstalledInfo> SyncInstalledHotfixes(IList<InstalledInfo> installedHotfixes)
        {
            // Without a query flag this POST is read as a hotfix sync; adding one would route it
            // elsewhere.
            var webClient = new WebServiceClient(BaseUrl, _endpoint);
            return webClient.Post<IList<InstalledInfo>>(installedHotfixes, null, Headers);
        }

        /// <summary>
        /// Updates the logLevels of the logs configured in the Sitecore instance.
        /// </summary>
        /// <returns>
        /// List of sitecore logs and its current logLevels
        /// </returns>
        public IList<SitecoreLogInfo> UpdateLogLevels(IList<SitecoreLogInfo> sitecoreLogs)
        {
            // The updateLogs flag routes this POST to the log level update rather than the hotfix
            // sync.
            var parameters = new List<Parameter>
            {
                new Parameter("updateLogs", true, ParameterType.QueryString)
            };

            var webClient = new WebServiceClient(BaseUrl, _endpoint);
            return webClient.Post<IList<SitecoreLogInfo>>(sitecoreLogs, parameters, Headers);
        }
    }
}
