/*
 * Gathers HTTP helpers: a user agent built from the running program's assembly, a WebClient whose
 * requests skip proxy and cache and ask for an unencoded body, a retrying request that returns the
 * response body as text, and a helper that turns an IPv4 address into a network range.
 * CustomWebClient uses UserAgent for each request, while RequestAsync takes its user agent from
 * the caller. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace LEGO.BCL
{
    public static class Http
    {
        public enum Mode
        {
            GET,
            POST,
            HEAD
        }

        /// <summary>
        /// The entry assembly's name and version, or this library's where there is no entry
        /// assembly.
        /// </summary>
        public static string UserAgent()
        {
            var name = (Assembly.GetEntryAssembly() ?? typeof(Http).Assembly).GetName();
            return name.Name + "/" + name.Version;
        }

        /// <summary>
        /// Sets each request as HttpDownloader sets its own.
        /// </summary>
        public class CustomWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.Proxy = null;
                request.Headers.Add("Accept-Encoding", "identity");
                request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                // Only HttpWebRequest has a UserAgent property, so requests for other schemes go
                // out without one.
                if (request is HttpWebRequest httpRequest)
                    httpRequest.UserAgent = UserAgent();
                return request;
            }
        }

        /// <summary>
        /// Tries 1 + retryCount times, returns the response body and throws the last failure.
        /// </summary>
        public static async Task<string> RequestAsync(Mode mode, string url, string data, string contentType, string userAgent, Dictionary<string, string> headers, bool noProxy, int retryCount)
        {
            // The loop has no exit test; it ends by returning a body or when the filter below lets
            // an exception escape. With retryCount 2, failures on tries 0 and 1 are swallowed and
            // a failure on try 2 is thrown.
            for (var tryCount = 0; ; tryCount++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = mode.ToString();
                    request.UserAgent = userAgent;
                    if (noProxy)
                        request.Proxy = null;
                    if (headers != null)
                        foreach (var header in headers)
                            request.Headers[header.Key] = header.Value;

                    // The body is sent as UTF-8, and ContentLength must be set from its byte count
                    // before the request stream is opened.
                    if (data != null)
                    {
                        var bytes = Encoding.UTF8.GetBytes(data);
                        request.ContentType = contentType;
                        request.ContentLength = bytes.Length;
                        using (var stream = await request.GetRequestStreamAsync())
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                    }

                    // StreamReader decodes as UTF-8 unless a byte order mark says otherwise,
                    // whatever charset the response declares.
                    using (var response = await request.GetResponseAsync())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        return await reader.ReadToEndAsync();
                }
                catch (Exception) when (tryCount < retryCount)
                {
                }
            }
        }

        /// <summary>
        /// "A", "B" or "C" keeps the first 1, 2 or 3 octets, for example "10.20.30.40" in class "B"
        /// gives "10.20.0.0/16". An invalid ip or another class gives an empty string.
        /// </summary>
        public static string GetIpV4Range(string ip, string ipClass)
        {
            // IndexOf gives -1 for a null or unlisted class, so octetCount is 0 there; the match
            // is case-sensitive.
            var octetCount = Array.IndexOf(new[] { "A", "B", "C" }, ipClass) + 1;
            // The dot count rejects short forms such as "10.1" that TryParse would still accept.
            if (octetCount == 0 || !IPAddress.TryParse(ip ?? string.Empty, out var address) || address.AddressFamily != AddressFamily.InterNetwork || ip.Count(c => c == '.') != 3)
                return string.Empty;

            var octets = address.GetAddressBytes().Select((b, i) => i < octetCount ? b : 0);
            return string.Join(".", octets) + "/" + octetCount * 8;
        }
    }
}
