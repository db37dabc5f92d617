/*
 * Unpacks a zip into a target directory, logging through one logger shared by every caller of the
 * static class; any failure is logged as fatal and returned as false.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using LEGO.BCL;

namespace LEGO.Service.Deploy {
    public static class Extract {
        static ILogger _logger;

        public static void SetLogger(ILogger logger) {
            _logger = logger;
        }

        public static bool Unzip(string zipFile, string unzipPath) {
            var logPrefix = nameof(Extract) + "::" + nameof(Unzip);
            try {
                var fileName = Path.GetFileName(zipFile);
                // Drops the last four characters, the ".zip" suffix in Publish's naming, so
                // "app.exe.zip" names "app.exe" in unzipPath, which is deleted before extracting.
                // A name shorter than four characters throws and yields false.
                fileName = fileName.Substring(0, fileName.Length - 4);

                fileName = unzipPath + "\\" + fileName;

                FileEx.Delete(fileName);

                var fz = new FastZip();
                fz.ExtractZip(zipFile, unzipPath, null);

                return true;
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix + " : zipFile = " + zipFile + ", unzipPath = " + StringEx.ToReadablePath(unzipPath), e);
                return false;
            }
        }
    }
}
