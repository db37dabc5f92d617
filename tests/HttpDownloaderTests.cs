/*
 * Drives HttpDownloader against a local TestServer: each test serves random files, downloads them
 * into a temp folder and compares bytes, while an error handler and a logger record status codes
 * and log lines for the assertions. Because those hooks are static, the constructor installs them
 * and Dispose clears them before stopping the server. Run turns the callback-based download
 * methods into a blocking call, so each test can check the final result, the number of finished
 * items and the number of progress reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LEGO.BCL;
using Xunit;

namespace LEGO.Tests
{
    public class HttpDownloaderTests : IDisposable
    {
        /// <summary>
        /// Queues every status code reported; a concurrent queue because download callbacks may
        /// arrive on several threads.
        /// </summary>
        class ErrorHandler : IHttpErrorHandler
        {
            public readonly ConcurrentQueue<int> StatusCodes = new ConcurrentQueue<int>();

            public void OnHttpError(string url, int statusCode, string message)
            {
                StatusCodes.Enqueue(statusCode);
            }
        }

        /// <summary>
        /// Keeps lines of every level, with exceptions dropped, so tests can search for exact
        /// messages.
        /// </summary>
        internal class Logger : ILogger
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            public void Debug(string log) => Lines.Enqueue(log);
            public void Info(string log) => Lines.Enqueue(log);
            public void Warn(string log) => Lines.Enqueue(log);
            public void Error(string log) => Lines.Enqueue(log);
            public void Fatal(string log, Exception ex) => Lines.Enqueue(log);
        }

        /// <summary>
        /// Shared shape of DownloadOld, DownloadParallel and Download, letting one test loop over
        /// them.
        /// </summary>
        delegate void DownloadMethod(List<HttpDownloader.Item> items, long totalSize, Action<HttpDownloader.DownloadProgress> onProgress, Action<HttpDownloader.Item> onFinishedOne, Action<bool> onFinishedAll, Action<long, long> onStatistics, CancellationTokenSource cancelToken);

        readonly TestServer _server = new TestServer();
        readonly string _downloads = TestServer.TempFolder();
        readonly ErrorHandler _errors = new ErrorHandler();
        readonly Logger _logger = new Logger();

        public HttpDownloaderTests()
        {
            HttpDownloader.SetHttpErrorHandler(_errors);
            HttpDownloader.SetLogger(_logger);
        }

        public void Dispose()
        {
            HttpDownloader.SetHttpErrorHandler(null);
            HttpDownloader.SetLogger(null);
            _server.Dispose();
        }

        /// <summary>
        /// Writes random bytes into the served folder and returns them for a byte-for-byte
        /// comparison after download.
        /// </summary>
        byte[] Serve(string name, int length)
        {
            var bytes = TestServer.RandomBytes(length);
            File.WriteAllBytes(Path.Combine(_server.Folder, name), bytes);
            return bytes;
        }

        /// <summary>
        /// Pairs a served URL with a same-named local path under _downloads.
        /// </summary>
        HttpDownloader.Item Item(string name) => new HttpDownloader.Item(_server.Url + "/" + name, Path.Combine(_downloads, name));

        /// <summary>
        /// Runs one download and gives what onFinishedAll said, the items finished and the progress calls.
        /// </summary>
        Tuple<bool, int, int> Run(DownloadMethod download, List<HttpDownloader.Item> items, long totalSize, Action<HttpDownloader.DownloadProgress> onProgress = null)
        {
            // onFinishedAll adds its result here, and the blocking take below waits for it.
            var results = new BlockingCollection<bool>();
            var finished = 0;
            var progress = 0;
            // Progress and per-item counts use Interlocked since callbacks can run on other
            // threads; statistics and cancellation are passed as null.
            download(items, totalSize, p => { Interlocked.Increment(ref progress); onProgress?.Invoke(p); }, i => Interlocked.Increment(ref finished), results.Add, null, null);
            // Fails if nothing completes within 60 seconds, then waits 200 ms more to prove
            // onFinishedAll fired only once.
            Assert.True(results.TryTake(out var result, TimeSpan.FromSeconds(60)));
            Assert.False(results.TryTake(out _, TimeSpan.FromMilliseconds(200)));
            return Tuple.Create(result, finished, progress);
        }

        [Fact]
        public void GetSizeReadsContentLength()
        {
            Serve("size.bin", 12345);
            Serve("empty.bin", 0);
            // GetSize returns the served length, including 0 for an empty file.
            Assert.Equal(12345, HttpDownloader.GetSize(_server.Url + "/size.bin"));
            Assert.Equal(0, HttpDownloader.GetSize(_server.Url + "/empty.bin"));

            // A missing file throws CustomException, reports 404 to the handler and logs the URL
            // with %20 decoded to a space.
            Assert.Throws<CustomException>(() => HttpDownloader.GetSize(_server.Url + "/missing%20file.bin"));
            Assert.Contains(404, _errors.StatusCodes);
            Assert.Contains($"HttpDownloader::GetSize : Failed to {_server.Url}/missing file.bin", _logger.Lines);
        }

        [Fact]
        public void DownloadOldMergesChunksInOrder()
        {
            var small = Serve("small.bin", 1000);
            var large = Serve("large.bin", 10 * 1024 * 1024 + 1234);

            // A total size of -1 is passed; large.bin, over 10 MB, must come back byte for byte,
            // and the folder named after it plus .tmp must be gone afterwards.
            var outcome = Run(HttpDownloader.DownloadOld, new List<HttpDownloader.Item> { Item("small.bin"), Item("large.bin") }, -1);

            Assert.Equal(Tuple.Create(true, 2), Tuple.Create(outcome.Item1, outcome.Item2));
            Assert.True(outcome.Item3 > 0);
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(_downloads, "small.bin")));
            Assert.Equal(large, File.ReadAllBytes(Path.Combine(_downloads, "large.bin")));
            Assert.False(Directory.Exists(Path.Combine(_downloads, "large.bin.tmp")));
        }

        [Fact]
        public void DownloadOldFailsOnAFailedMergeOrChunkAndReleasesTheFile()
        {
            // The chunk is gone before the merge reads it.
            Serve("merge.bin", 1000);
            // Deleting the .tmp chunk folder from the progress callback makes the merge fail, so
            // the result is false and no item counts as finished.
            var merge = Run(HttpDownloader.DownloadOld, new List<HttpDownloader.Item> { Item("merge.bin") }, -1, p => Directory.Delete(p.FileName + ".tmp", true));
            Assert.Equal(Tuple.Create(false, 0), Tuple.Create(merge.Item1, merge.Item2));

            // HEAD gives a size and every ranged GET fails.
            var url = $"http://127.0.0.1:{TestServer.FreePort()}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // The request loop runs on a pool thread for as long as the listener is listening.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        if (context.Request.HttpMethod == "HEAD")
                            context.Response.ContentLength64 = 1000;
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                });
                var local = Path.Combine(_downloads, "chunk.bin");
                Assert.False(Run(HttpDownloader.DownloadOld, new List<HttpDownloader.Item> { new HttpDownloader.Item(url + "chunk.bin", local) }, -1).Item1);
                // Overwriting the local file checks that the failed download released it.
                File.WriteAllText(local, "released");
            }
        }

        [Fact]
        public void DownloadParallelAndDownloadFetchEveryItem()
        {
            var first = Serve("first.bin", 300000);
            var second = Serve("second.bin", 70000);
            var items = new List<HttpDownloader.Item> { Item("first.bin"), Item("second.bin") };

            // Both methods run in turn over the same items, overwriting the same local files;
            // totalSize is the exact sum, 370000 bytes.
            foreach (var download in new DownloadMethod[] { HttpDownloader.DownloadParallel, HttpDownloader.Download })
            {
                var outcome = Run(download, items, first.Length + second.Length);

                Assert.Equal(Tuple.Create(true, 2), Tuple.Create(outcome.Item1, outcome.Item2));
                Assert.True(outcome.Item3 > 0);
                Assert.Equal(first, File.ReadAllBytes(Path.Combine(_downloads, "first.bin")));
                Assert.Equal(second, File.ReadAllBytes(Path.Combine(_downloads, "second.bin")));
            }
        }

        [Fact]
        public void AMissingItemFailsTheDownloadAndReachesTheErrorHandler()
        {
            Serve("present.bin", 5000);
            var items = new List<HttpDownloader.Item> { Item("present.bin"), Item("absent.bin") };

            foreach (var download in new DownloadMethod[] { HttpDownloader.DownloadParallel, HttpDownloader.Download })
            {
                // Drains codes left by the previous method so the 404 check belongs to this run.
                while (_errors.StatusCodes.TryDequeue(out _))
                {
                }
                // absent.bin is never served, so the whole download reports false although
                // present.bin exists.
                Assert.False(Run(download, items, 10000).Item1);
                Assert.Contains(404, _errors.StatusCodes);
            }
        }

        [Fact]
        public void ValidateComparesSizeAndSampledCrc()
        {
            var bytes = Serve("check.bin", 200);
            var local = Path.Combine(_downloads, "check.bin");
            File.WriteAllBytes(local, bytes);
            var url = _server.Url + "/check.bin";

            Assert.True(HttpDownloader.Validate(url, bytes.Length, local));
            // A wrong expected size fails and is logged with both sizes in readable form, 200 B
            // against 201 B.
            Assert.False(HttpDownloader.Validate(url, bytes.Length + 1, local));
            Assert.Contains("HttpDownloader::Validate : Size is different!! local = 200 B, remote = 201 B", _logger.Lines);

            // Flipping every bit of byte 150 keeps the size but changes the content, which the CRC
            // comparison must catch.
            bytes[150] ^= 0xFF;
            File.WriteAllBytes(local, bytes);
            Assert.False(HttpDownloader.Validate(url, bytes.Length, local));

            Serve("large.bin", 100000);
            File.WriteAllBytes(local, File.ReadAllBytes(Path.Combine(_server.Folder, "large.bin")));
            // 100000 bytes are logged as 97.66 KB: 100000 / 1024 = 97.656, shown with at most two
            // decimals.
            Assert.True(HttpDownloader.Validate(_server.Url + "/large.bin", 100000, local));
            Assert.Contains(_logger.Lines, line => line.EndsWith("size = 97.66 KB"));
        }
    }
}
