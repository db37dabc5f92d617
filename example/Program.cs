/*
 * Runs the whole pipeline in one process. The deploy tool publishes the game folder and
 * DeployParser reads its manifest back. NetMon is started against SERVER_URL, every zip marked for
 * install is downloaded into WORK_FOLDER/download, and each one is unzipped into
 * WORK_FOLDER/install. A stage that fails ends the run through Finish, which prints the result and
 * turns it into the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LEGO.App.Launcher.Rule.Model;
using LEGO.App.NetMon.Interface;
using LEGO.BCL;
using LEGO.Service.Deploy;

namespace LEGO.Example
{
    /// <summary>
    /// Usage: Example GAME_FOLDER WORK_FOLDER SERVER_URL. Publishes the game folder into
    /// WORK_FOLDER/cdn, which the server serves, then downloads and installs it as a launcher would.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Bridges HttpDownloader's error callback to NetMon. NetMon must be set before the handler
        /// is handed to SetHttpErrorHandler, because OnHttpError uses it directly.
        /// </summary>
        class ErrorHandler : IHttpErrorHandler
        {
            public NetMon NetMon;

            public void OnHttpError(string url, int statusCode, string message)
            {
                NetMon.SendDownloadError(url, statusCode, message);
            }
        }

        static int Main(string[] args)
        {
            // Trailing separators are trimmed so that Path.GetFileName gives the folder's name as
            // the title; for /games/brick/ it would give an empty string. The URL's trailing slash
            // is trimmed so it can be joined by plain concatenation below.
            string gameDir = Path.GetFullPath(args[0]).TrimEnd('/', '\\'), workDir = Path.GetFullPath(args[1]), serverUrl = args[2].TrimEnd('/');
            string cdnDir = Path.Combine(workDir, "cdn"), downloadDir = Path.Combine(workDir, "download"), installDir = Path.Combine(workDir, "install");

            // 1. The deploy tool publishes the game folder, the manifest beside the zips.
            var publish = new Publish { Title = Path.GetFileName(gameDir), DeployDir = gameDir, OutputDir = cdnDir, MetaFile = Path.Combine(cdnDir, "meta.json") };
            if (!publish.CreateNew())
                return Finish(Result.Error(0xE0000001u, "Publish failed"), 0);
            // DeSerialize fills deployList from the manifest bytes and sets the parser's Title and
            // totals that are printed and used below.
            var parser = new DeployParser();
            var deployList = new List<DeployEntities>();
            parser.DeSerialize(File.ReadAllBytes(publish.MetaFile), deployList);
            Console.WriteLine($"Published {parser.Title}: {parser.TotalFileCount} files, {parser.TotalSize} bytes, {parser.TotalCompressedSize} bytes compressed");

            // 2. The launcher reports to the log server.
            var netMon = new NetMon();
            // The returned code is only printed; the run goes on whatever it is.
            var code = netMon.Initialize(new NetMonInitializeParam
            {
                env = "example", uuid = Guid.NewGuid().ToString(), version = "1.0.0", userAgent = Http.UserAgent(),
                domain = new Uri(serverUrl).Host, gameCode = "example", gameNumber = "1", implementClass = "NetMonImpl", logUrl = serverUrl
            });
            Console.WriteLine($"NetMon.Initialize: 0x{code:X8}");

            // 3. It downloads every zip of the manifest, reporting speed and errors.
            HttpDownloader.SetHttpErrorHandler(new ErrorHandler { NetMon = netMon });
            // Keeps each entity marked IsInstall together with its list, because the remote and
            // local folders come from the list. items is built from entries in the same order, so
            // index i names the same file in both.
            var entries = deployList.SelectMany(l => l.Entities.Where(e => e.IsInstall).Select(e => new { List = l, Entity = e })).ToList();
            var items = entries.Select(e => new HttpDownloader.Item(serverUrl + e.List.ToRemoteDirectory() + e.Entity.FileName + ".zip", downloadDir + e.List.ToLocalDirectory() + e.Entity.FileName + ".zip")).ToList();
            var succeeded = false;
            using (var done = new ManualResetEventSlim())
            {
                // TotalCompressedSize is passed as the size of the whole download. The callbacks
                // print progress, ignore each finished item, record the overall result and forward
                // speed samples to NetMon.
                HttpDownloader.DownloadParallel(items, (long)parser.TotalCompressedSize,
                    progress => Console.WriteLine($"{progress.Progress:0}% {progress.FileName}"),
                    item => { },
                    result => { succeeded = result; done.Set(); },
                    (bps, size) => netMon.SendDownloadSpeed(bps, size));
                // Main blocks here until the result callback sets the event, so succeeded is read
                // only after it has been written.
                done.Wait();
            }
            if (!succeeded)
                return Finish(Result.Error(0xE0000002u, "Download failed"), 0);

            // 4. It installs each zip.
            var installed = 0;
            for (var i = 0; i < items.Count; i++)
            {
                // Each zip is unzipped into its own list's folder under the install directory. A
                // failed unzip is only left out of the count, so the rest are still tried.
                if (Extract.Unzip(items[i].LocalPath, installDir + entries[i].List.ToLocalDirectory()))
                    installed++;
            }
            // Succeeds only when every downloaded zip was unzipped; with 3 items and 2 unzipped,
            // the result is an error and the exit code is 1.
            return Finish(installed == items.Count ? Result.Success() : Result.Error(0xE0000004u, "Unzip failed"), installed);
        }

        static int Finish(Result result, int installed)
        {
            Console.WriteLine($"Installed {installed} files. Result 0x{result.ErrorCode:X8} {result.ErrorMessage}");
            // The exit code is 0 on success and 1 for any failure.
            return result.IsSuccess() ? 0 : 1;
        }
    }
}
