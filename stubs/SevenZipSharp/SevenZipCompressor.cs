// Stand-in for SevenZipSharp, which no registry serves here: it hands the work on to the 7-Zip
// command line (7zz, Debian's package 7zip) instead of loading the native 7z library.
using System;
using System.Diagnostics;
using System.Linq;

namespace SevenZip
{
    public enum CompressionLevel
    {
        Fast
    }

    public enum CompressionMethod
    {
        Deflate
    }

    public class ProgressEventArgs : EventArgs
    {
        public byte PercentDone { get; internal set; }
    }

    public class FileNameEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
    }

    public abstract class SevenZipBase
    {
        /// <summary>
        /// Kept only: nothing here loads a native library.
        /// </summary>
        public static string LibraryPath { get; private set; }

        public static void SetLibraryPath(string libraryPath)
        {
            LibraryPath = libraryPath;
        }
    }

    public class SevenZipCompressor : SevenZipBase
    {
        public long VolumeSize { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public CompressionMethod CompressionMethod { get; set; }

        public event EventHandler<ProgressEventArgs> Compressing;
        public event EventHandler<EventArgs> CompressionFinished;
        public event EventHandler<FileNameEventArgs> FileCompressionStarted;
        public event EventHandler<EventArgs> FileCompressionFinished;

        /// <summary>
        /// Writes a 7z archive of the files, cut into volumes archiveName.001, .002, and so on of
        /// VolumeSize bytes when VolumeSize is set.
        /// </summary>
        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            foreach (var file in fileFullNames)
                FileCompressionStarted?.Invoke(this, new FileNameEventArgs { FileName = file });

            // Fast, the only level here, is 7-Zip's level 3.
            var arguments = $"a -t7z -bd -y -m0={CompressionMethod} -mx=3"
                + (VolumeSize > 0 ? $" -v{VolumeSize}b" : string.Empty)
                + " " + string.Join(" ", new[] { archiveName }.Concat(fileFullNames).Select(Quote));

            var startInfo = new ProcessStartInfo("7zz", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"7zz failed with exit code {process.ExitCode}: {output}{error.Result}");
            }

            Compressing?.Invoke(this, new ProgressEventArgs { PercentDone = 100 });
            foreach (var file in fileFullNames)
                FileCompressionFinished?.Invoke(this, EventArgs.Empty);
            CompressionFinished?.Invoke(this, EventArgs.Empty);
        }

        static string Quote(string argument)
        {
            return "\"" + argument + "\"";
        }
    }
}
