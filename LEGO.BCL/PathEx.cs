/*
 * Provides path helpers: normalizing to a lower-case absolute form, cutting a root off a path,
 * comparing paths as text, and checking that a path's drive is NTFS. SamePath and IsNTFSDrive log
 * caught exceptions through a static logger set by SetLogger and report them as false.
 */
using System;
using System.IO;
using System.Linq;

namespace LEGO.BCL
{
    public static class PathEx
    {
        static ILogger _logger;

        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Resolves the path against the current directory, lower-cases it in the invariant culture
        /// and drops trailing backslashes. For example, "C:\Data\" gives "c:\data" and the bare
        /// root "C:\" becomes "c:".
        /// </summary>
        public static string NormalizeFilepath(string filepath)
        {
            return Path.GetFullPath(filepath).ToLowerInvariant().TrimEnd('\\');
        }

        public static string GetRelativePath(string rootPath, string fullPath)
        {
            // Both paths are normalized first, so case and relative segments do not matter, and
            // the result comes back lower-cased.
            rootPath = NormalizeFilepath(rootPath);
            fullPath = NormalizeFilepath(fullPath);

            // The root matches only as a whole path component: the root itself, or the root
            // followed by a separator. The result keeps a leading backslash, for example
            // "\sub\f.txt".
            if (!fullPath.StartsWith(rootPath) || fullPath.Length > rootPath.Length && fullPath[rootPath.Length] != Path.DirectorySeparatorChar)
                throw new Exception("Could not find rootPath in fullPath when calculating relative path.");

            return fullPath.Substring(rootPath.Length);
        }

        /// <summary>
        /// Compares the text after trimming backslashes from both ends, ignoring case. Paths are
        /// not resolved, so "a\..\b" and "b" count as different. A null argument is caught and
        /// gives false.
        /// </summary>
        public static bool SamePath(string path1, string path2)
        {
            const string logPrefix = nameof(PathEx) + "::" + nameof(SamePath);

            try
            {
                path1 = path1.Trim('\\');
                path2 = path2.Trim('\\');

                return string.Equals(path1, path2, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the path's root names a drive that is ready and formatted as NTFS.
        /// </summary>
        public static bool IsNTFSDrive(this string path)
        {
            const string logPrefix = nameof(PathEx) + "::" + nameof(IsNTFSDrive);

            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    var failure = new CustomException("path is null.");
                    _logger?.Fatal(failure.StackTrace + " : path is null.", failure);
                    return false;
                }

                // For "C:\x\y.txt" the root is "C:\", the same form as DriveInfo.Name. A relative
                // path has an empty root and stops here.
                var dir = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(dir))
                {
                    var failure = new CustomException("path root is null.");
                    _logger?.Fatal(failure.StackTrace + " : path root is null.", failure);
                    return false;
                }

                // Drives that are not ready are skipped before DriveFormat is read.
                var isNtfsDrive = DriveInfo.GetDrives().Where(d => d.IsReady).Any(d => d.Name.EqualIgnoreCase(dir) && d.DriveFormat.EqualIgnoreCase("NTFS"));
                if (!isNtfsDrive)
                {
                    var failure = new CustomException(dir + " is not NTFS Drive");
                    _logger?.Fatal(failure.StackTrace + " : " + dir + " is not NTFS Drive", failure);
                }

                return isNtfsDrive;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }
    }
}
