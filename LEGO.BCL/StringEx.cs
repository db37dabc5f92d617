/*
 * Extension helpers that turn paths, URLs and byte counts into display text and compare strings
 * ordinally without regard to case.
 */
using System;

namespace LEGO.BCL
{
    public static class StringEx
    {
        public static string ToReadablePath(this string path)
        {
            return path ?? string.Empty;
        }

        public static string ToReadableUrl(this string url)
        {
            // Percent-escapes are decoded, so "missing%20file.bin" reads "missing file.bin"; null
            // gives an empty string.
            return url == null ? string.Empty : Uri.UnescapeDataString(url);
        }

        /// <summary>
        /// Steps of 1024, for example 1536 gives "1.5 KB".
        /// </summary>
        public static string ToReadableSize(this long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            var unit = 0;
            // Scaling stops at TB, so larger values stay in TB, and negative sizes scale by
            // magnitude; 1023 stays "1023 B".
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return $"{value:0.##} {units[unit]}";
        }

        public static bool EqualIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
