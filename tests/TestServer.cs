/*
 * Starts a WebServer from Stubs on a free loopback port, serving files from a new temp folder and
 * queueing each POST's path and body; static helpers make temp folders, free ports and
 * reproducible random bytes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;

namespace LEGO.Tests
{
    /// <summary>
    /// The stand-in server of stubs/WebServer on a free port of 127.0.0.1, serving a fresh folder.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        public readonly string Folder = TempFolder();
        public readonly BlockingCollection<Tuple<string, string>> Posts = new BlockingCollection<Tuple<string, string>>();
        readonly WebServer _server;

        public TestServer()
        {
            _server = new WebServer(Folder, FreePort());
            _server.Posted += (path, body) => Posts.Add(Tuple.Create(path, body));
            _server.Start();
        }

        public string Url => _server.Url;

        public static int FreePort()
        {
            // Binding port 0 lets the system choose an unused port, which is read back before the
            // listener stops so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "lego-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes the data repeat for a given size, so two calls with
            // the same length give identical bytes.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
