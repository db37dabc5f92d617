/*
 * Wraps file-system calls: deletes that do nothing when the file or directory is absent, and a
 * streamed CRC-32 of a whole file built on BCL.Crc32.Update.
 */
using System.IO;

namespace LEGO.BCL
{
    public static class FileEx
    {
        public static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }

        /// <summary>
        /// The CRC-32 of the file's bytes, continuing from crc; 0 starts afresh.
        /// </summary>
        public static uint Crc32(string path, uint crc)
        {
            var buffer = new byte[81920];
            // The running value is kept inverted inside the loop and inverted back at the end, so
            // a finished result passed back in continues the same CRC.
            crc = ~crc;
            using (var stream = File.OpenRead(path))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    crc = BCL.Crc32.Update(crc, buffer, 0, read);
            }
            return ~crc;
        }
    }
}
