/*
 * Exception that WebServiceClient throws when a request fails, keeping the response's HTTP status
 * code alongside the error message.
 */
using System;
using System.Net;

namespace Jallenor.SC.Hotfix.Services.Client.Exceptions
{
    [Serializable]
    public class WebServiceException : Exception
    {
        /// <summary>
        /// Provides information about the request status.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }

        public WebServiceException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
