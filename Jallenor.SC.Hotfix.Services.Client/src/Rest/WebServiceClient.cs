using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Jallenor.SC.Hotfix.Services.Client.Exceptions;
using RestSharp;
using Flurl;

namespace Jallenor.SC.Hotfix.Services.Client.Rest
{
    /// <summary>
    /// Common REST client to perform HTTP requests and its exception handling
    /// </summary>
    internal class WebServiceClient
    {
        /// <summary>
        /// Specifies our custom domain
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// The actual REST service endpoint
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// List of querystring parameters to be encoded
        /// </summary>
        public IList<Parameter> Parameters { get; set; }

        /// <summary>
        /// Collection of headers values to be encoded
        /// </summary>
        public IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Built per call by the endpoint clients; Parameters and Headers stay null until Get or
        /// Post sets them.
        /// </summary>
        public WebServiceClient(string baseUrl, string endpoint)
        {
            BaseUrl = baseUrl;
            Endpoint = endpoint;
        }

        /// <summary>
        /// Null arguments leave any earlier Parameters or Headers in place instead of clearing
        /// them.
        /// </summary>
        public T Get<T>(IList<Parameter> parameters = null, IDictionary<string, string> headers = null)
        {
            if (parameters != null)
                Parameters = parameters;

            if (headers != null)
                Headers = headers;

            // Create request
            var request = CreateRequest(Method.GET);

            // Get response
            var response = GetResponse(request);
            // An empty body deserializes to null, so callers may get null on success.
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Post leaves existing Parameters and Headers in place when an argument is null, the same
        /// way Get does.
        /// </summary>
        public T Post<T>(object postBody, IList<Parameter> parameters = null, IDictionary<string, string> headers = null)
        {
            if (parameters != null)
                Parameters = parameters;

            if (headers != null)
                Headers = headers;

            // Create request
            var request = CreateRequest(Method.POST);

            // Add post data to the query body
            request.AddJsonBody(postBody);

            // Get response
            var response = GetResponse(request);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        private IRestResponse GetResponse(IRestRequest request)
        {
            // Url.Combine joins the parts with a single slash, whether or not BaseUrl ends with
            // one.
            var client = new RestClient(Url.Combine(BaseUrl, Endpoint));
            
            var response = client.Execute(request);
            // IsSuccessful is false for non-2xx statuses and also for transport failures, where
            // StatusCode is 0.
            if (!response.IsSuccessful)
            {
                string message = null;
                try
                {
                    // Avoid timeout and other exceptions by the web server and provide useful information to the consumers
                    // Example: { Error: "Exception", Message: "Server error." }
                    var anonymousErrorType = new { Message = "" };
                    // A non-JSON or empty error body throws or gives null; either way the fallback
                    // message is used.
                    var error = JsonConvert.DeserializeAnonymousType(response.Content, anonymousErrorType);
                    message = error?.Message;
                }
                catch
                {
                    // Parse failures are swallowed so the status code still reaches the caller.
                    message = null;
                }

                // Throw custom exception. This will ensure that our agent is providing meaningful information to our clients.
                throw new WebServiceException(response.StatusCode, string.IsNullOrEmpty(message) ? "Server error." : message);
            }
            return response;
        }

        private IRestRequest CreateRequest(Method method)
        {
            var request = new RestRequest
            {
                Method = method,
                RequestFormat = DataFormat.Json
            };

            // Add common headers
            request.AddHeader("Content-Type", "application/json");

            // Headers from the caller come after Content-Type, so they are added after it.
            if (Headers?.Count > 0)
            {
                // add custom parameters
                foreach (var param in Headers)
                    request.AddHeader(param.Key, param.Value);
            }

            // add query string parameters
            if (Parameters?.Count > 0)
            {
                // add custom parameters
                foreach (var param in Parameters)
                    request.AddParameter(param);
            }

            return request;
        }
    }
}
