/*
 * Declares, through P/Invoke, the Windows functions that read and write key values in INI-style
 * profile files.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LEGO.BCL
{
    /// <summary>
    /// kernel32's private-profile calls that Ini makes.
    /// </summary>
    static class Win32
    {
        [DllImport("kernel32")]
        public static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnValue, int size, string filePath);

        [DllImport("kernel32")]
        public static extern uint GetPrivateProfileInt(string section, string key, int defaultValue, string filePath);
    }
}
