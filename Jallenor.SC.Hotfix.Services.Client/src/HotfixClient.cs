using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Jallenor.SC.Hotfix.Services.Client.Models.Hotfix;
using Jallenor.SC.Hotfix.Services.Client.Rest;
using RestSharp;

namespace Jallenor.SC.Hotfix.Services.Client
{
    /// <summary>
    /// Performs calls to the Hotfix Web Service
    /// </summary>
    public class HotfixClient
    {
        private string BaseUrl { get; set; }

        /// <summary>
        /// Base64 RSA key blob used to encrypt the authentication header sent to the Hotfix Web Service.
        /// </summary>
        private string PublicKey { get; set; }

        /// <summary>
        /// keep a copy of the assembly hash to avoid computing the hash on every call.
        /// </summary>
        private static string DllHash { get; set; }
        
        /// <param name="baseUrl">Specifies the subdomain of the Hotfix Web Service</param>
        /// <param name="publicKey">A security token used to authenticate with the Hotfix Web Service</param>
        public HotfixClient(string baseUrl, string publicKey)
        {
            BaseUrl = baseUrl;
            PublicKey = publicKey;
        }

        /// <summary>
        /// Retrieve product and its releases information based off of the product name and its Sitecore predefined identifier.
        /// </summary>
        /// <param name="productName">Name of the Sitecore product.</param>
        /// <param name="major">Version major identifier.</param>
        /// <param name="minor">Version minor identifier.</param>
        /// <param name="update">Version update identifier.</param>
        /// <param name="revision">Version revision identifier.</param>
        public SitecoreProduct GetProductAndReleases(string productName, byte major, byte minor, byte? update, int? revision)
        {
            // Authorization header
            var headers = new Dictionary<string, string>
            {
                { "Authorization", GenerateAuthorizationHeader(Assembly.GetCallingAssembly()) }
            };

            // QueryString Parameters
            var parameters = new List<Parameter>();
            // GetOrPost on a GET request ends up in the query string.
            parameters.Add(new Parameter("id", productName, ParameterType.GetOrPost));
            parameters.Add(new Parameter("major", major, ParameterType.GetOrPost));
            parameters.Add(new Parameter("minor", minor, ParameterType.GetOrPost));
            
            // Update and revision are left out entirely when null, rather than sent empty.
            if(update.HasValue)
                parameters.Add(new Parameter("update", update, ParameterType.GetOrPost));

            if(revision.HasValue)
                parameters.Add(new Parameter("revision", revision, ParameterType.GetOrPost));

            var webClient = new WebServiceClient(BaseUrl, "/api/Product");
            return webClient.Get<SitecoreProduct>(parameters, headers);
        }

        /// <summary>
        /// Generates a custom header string value. This is used to authenticate that the client making the request is registered on the hotfix service.
        /// </summary>
        /// <param name="callingAssembly">Current assembly calling the SDK.</param>
        /// <returns>
        /// A string in the format: {hash of the assembly version}|{current date time UTC}.  
        /// </returns>
        /// <remarks>
        /// Example format: Nm3fiWuj5CGPfQ2Jm5jYIfRUhptuQ2mrZJuedjCLmD0=|2016-12-20T22:29:32.7720128Z
        /// Non computed custom value ensures that calls to the Service cannot be manipulated and/or replayed.
        /// </remarks>
        private string GenerateAuthorizationHeader(Assembly callingAssembly)
        {
            var encoding = new UnicodeEncoding();
            // The hash is static, so it is computed once per process from the first calling
            // assembly and reused even if a later caller differs.
            if (string.IsNullOrWhiteSpace(DllHash))
            {
                // Calculate a hash out of the current DLL to be passed to the hotfix service          
                var version = callingAssembly.GetName().Version;
                // The assembly name acts as the salt; a rename or any version change yields a
                // different hash.
                var dllSalt = callingAssembly.GetName().Name;
                var saltValue = $"{dllSalt} {version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

                using (SHA256 sha256 = new SHA256Managed())
                {
                    // UnicodeEncoding is UTF-16 little endian; the server must hash the same bytes
                    // to match.
                    byte[] data = encoding.GetBytes(saltValue);
                    // SHA-256 gives 32 bytes, which becomes a 44-character Base64 string.
                    DllHash = Convert.ToBase64String(sha256.ComputeHash(data));
                }
            }
            
            // Hash + timestamp
            var authenticationContent = $"{DllHash}|{DateTime.UtcNow:O}";
            
            // Encrypt authentication content
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // PublicKey must be a Base64 CSP blob; bad Base64 throws FormatException before
                // any request is sent.
                var key = Convert.FromBase64String(PublicKey);
                rsa.ImportCspBlob(key);

                // Convert key back to base64 and use it as the value for the header
                var value = encoding.GetBytes(authenticationContent);
                // false selects PKCS#1 v1.5 padding. With a 2048-bit key that allows at most 245
                // bytes, and the UTF-16 hash plus timestamp is about 180 bytes.
                var encryptedValue = rsa.Encrypt(value, false);

                using (var ms = new MemoryStream())
                {
                    var buffer = new BinaryWriter(ms);
                    buffer.Write(encryptedValue);

                    // GetBuffer may be longer than the written data, so only ms.Length bytes are
                    // encoded.
                    return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }
    }
}
