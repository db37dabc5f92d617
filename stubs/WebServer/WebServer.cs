// Stand-in for the game's file server (CDN) and for the log server that NetMon posts to: a
// small HttpListener on 127.0.0.1 that serves one folder and takes POSTs.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs
{
    public class WebServer : IDisposable
    {
        readonly string _root;
        readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Raised with the path and the body of each POST.
        /// </summary>
        public event Action<string, string> Posted;

        public string Url { get; }

        public WebServer(string root, int port)
        {
            _root = Path.GetFullPath(root);
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
        }

        /// <summary>
        /// Usage: WebServer FOLDER PORT. Serves until Enter is pressed or standard input closes.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = new WebServer(args[0], int.Parse(args[1])))
            {
                server.Start();
                Console.WriteLine($"Serving {server._root} at {server.Url}");
                Console.ReadLine();
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    var unused = Task.Run(() => Handle(context));
                }
            });
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        body = reader.ReadToEnd();
                    Console.WriteLine($"POST {request.Url.AbsolutePath} {body}");
                    Posted?.Invoke(request.Url.AbsolutePath, body);
                    return;
                }

                var path = Path.Combine(_root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                var length = new FileInfo(path).Length;
                long start = 0, end = length - 1;
                // Only a single bytes=START-END or bytes=START- range is honoured here. A suffix
                // range such as bytes=-500, or a list of ranges, does not match and is answered
                // with the whole file and status 200, as HTTP allows a server that ignores Range
                // to do.
                var range = Regex.Match(request.Headers["Range"] ?? string.Empty, @"^bytes=(\d+)-(\d*)$");
                if (range.Success)
                {
                    start = long.Parse(range.Groups[1].Value);
                    if (range.Groups[2].Length > 0)
                        end = Math.Min(end, long.Parse(range.Groups[2].Value));
                    if (start >= length || start > end)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", $"bytes */{length}");
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
                }

                response.ContentLength64 = end - start + 1;
                if (request.HttpMethod == "HEAD")
                    return;

                using (var file = File.OpenRead(path))
                {
                    file.Position = start;
                    var buffer = new byte[81920];
                    for (var left = end - start + 1; left > 0;)
                    {
                        var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        response.OutputStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {e.Message}");
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
