// Stands in for the hotfix web service: answers, on 127.0.0.1, the calls that HotfixClient and
// ServerClient make, from the products, servers and private key of a JSON data file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Jallenor.SC.Hotfix.Services.Client.Exceptions;
using Jallenor.SC.Hotfix.Services.Client.Models.Customer;
using Jallenor.SC.Hotfix.Services.Client.Models.Hotfix;
using Newtonsoft.Json;

namespace Stubs.Hotfix
{
    /// <summary>
    /// What the service holds.
    /// </summary>
    public class ServiceData
    {
        /// <summary>
        /// RSA private key, a CSP blob in Base64, whose public half the clients encrypt with.
        /// </summary>
        public string PrivateKey { get; set; }

        public List<SitecoreProduct> Products { get; set; }

        /// <summary>
        /// The registered servers, each with its token.
        /// </summary>
        public List<ServerInfo> Servers { get; set; }
    }

    public class HotfixService
    {
        private readonly HttpListener _listener = new HttpListener();

        public HotfixService(ServiceData data)
        {
            Data = data;
        }

        public ServiceData Data { get; private set; }

        /// <param name="args">The port to listen on, and the data file.</param>
        public static void Main(string[] args)
        {
            new HotfixService(JsonConvert.DeserializeObject<ServiceData>(File.ReadAllText(args[1]))).Start(int.Parse(args[0]));
            Console.WriteLine($"Hotfix service stand-in listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpStatusCode status = HttpStatusCode.OK;
            object body;
            try
            {
                body = Route(context.Request);
            }
            catch (Exception ex)
            {
                status = (ex as WebServiceException)?.StatusCode ?? HttpStatusCode.InternalServerError;
                body = new { ex.Message };
            }

            byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        private object Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            NameValueCollection query = request.QueryString;
            if (request.HttpMethod == "GET" && path.Equals("/api/Product", StringComparison.OrdinalIgnoreCase))
            {
                Authorize(request.Headers["Authorization"]);
                return FindProduct(query["id"], query["major"], query["minor"], query["update"], query["revision"]);
            }

            if (!path.Equals("/api/servers", StringComparison.OrdinalIgnoreCase))
            {
                throw new WebServiceException(HttpStatusCode.NotFound, $"No endpoint {path}.");
            }

            ServerInfo server = Data.Servers.FirstOrDefault(s => s.Token == request.Headers["Authorization"]);
            if (server == null)
            {
                throw new WebServiceException(HttpStatusCode.Unauthorized, "Unknown server token.");
            }

            if (request.HttpMethod == "GET")
            {
                return server;
            }

            string body = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
            if (IsSet(query["isUpdate"]))
            {
                return UpdateServer(server, JsonConvert.DeserializeObject<ServerInfo>(body));
            }

            if (IsSet(query["updateLogs"]))
            {
                return UpdateLogs(server, JsonConvert.DeserializeObject<List<SitecoreLogInfo>>(body));
            }

            return SyncInstalledHotfixes(server, JsonConvert.DeserializeObject<List<InstalledInfo>>(body));
        }

        private static bool IsSet(string flag)
        {
            return string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The header must decrypt with the private key to "{Base64 SHA-256 hash}|{UTC time}", the
        /// time within five minutes of now.
        /// </summary>
        private void Authorize(string header)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(Convert.FromBase64String(Data.PrivateKey));
                    string[] parts = Encoding.Unicode.GetString(rsa.Decrypt(Convert.FromBase64String(header), false)).Split('|');
                    DateTime sent;
                    if (parts.Length == 2 && Convert.FromBase64String(parts[0]).Length == 32
                        && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out sent)
                        && Math.Abs((DateTime.UtcNow - sent).TotalMinutes) <= 5)
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // A missing header, bad Base64, a key mismatch or a bad time: all are refused below.
            }

            throw new WebServiceException(HttpStatusCode.Unauthorized, "Authorization has been denied for this request.");
        }

        private SitecoreProduct FindProduct(string name, string major, string minor, string update, string revision)
        {
            SitecoreProduct product = Data.Products.FirstOrDefault(
                p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                     && p.VersionMajor.ToString() == major
                     && p.VersionMinor.ToString() == minor
                     && (update == null || p.VersionUpdate.ToString() == update)
                     && (revision == null || p.VersionRevision.ToString() == revision));
            if (product == null)
            {
                throw new WebServiceException(HttpStatusCode.NotFound, $"No product {name} {major}.{minor} (update {update}, revision {revision}).");
            }

            return product;
        }

        private static ServerInfo UpdateServer(ServerInfo server, ServerInfo update)
        {
            server.ProductName = update.ProductName;
            server.Major = update.Major;
            server.Minor = update.Minor;
            server.Update = update.Update;
            server.Revision = update.Revision;
            server.UrlBindings = update.UrlBindings;
            server.Updated = DateTime.UtcNow;
            return server;
        }

        /// <summary>
        /// The reported installations replace those recorded.
        /// </summary>
        private static IList<InstalledInfo> SyncInstalledHotfixes(ServerInfo server, List<InstalledInfo> installations)
        {
            foreach (InstalledInfo installation in installations)
            {
                installation.ServerId = server.Id;
                installation.Created = installation.Updated = DateTime.UtcNow;
            }

            server.InstalledHotfixes = installations;
            return installations;
        }

        /// <summary>
        /// Stores each log level by name.
        /// </summary>
        /// <returns>Only the logs that were new or changed.</returns>
        private static IList<SitecoreLogInfo> UpdateLogs(ServerInfo server, List<SitecoreLogInfo> logs)
        {
            server.SitecoreLogs = server.SitecoreLogs ?? new List<SitecoreLogInfo>();
            List<SitecoreLogInfo> changed = new List<SitecoreLogInfo>();
            foreach (SitecoreLogInfo log in logs)
            {
                SitecoreLogInfo stored = server.SitecoreLogs.FirstOrDefault(s => s.Name == log.Name);
                if (stored == null)
                {
                    stored = new SitecoreLogInfo { Id = Guid.NewGuid(), ServerId = server.Id, Name = log.Name };
                    server.SitecoreLogs.Add(stored);
                }
                else if (stored.LogLevel == log.LogLevel)
                {
                    continue;
                }

                stored.LogLevel = log.LogLevel;
                changed.Add(stored);
            }

            return changed;
        }
    }
}
