/*
 * Reads and writes one INI file, whose path is fixed at construction, through the Win32
 * private-profile calls. Strings and ints are read and written directly. Booleans are read as text
 * and then interpreted by StringToBool, which uses ParseEx for numeric text.
 */
using System;

namespace LEGO.BCL
{
    public class Ini
    {
        #region Member Variable

        readonly string _iniPath;

        #endregion

        #region Constructor

        public Ini(string path)
        {
            _iniPath = path;
        }

        #endregion

        #region Method

        public bool ExistIni()
        {
            return System.IO.File.Exists(_iniPath);
        }

        public void WriteInt(string section, string key, int value)
        {
            Win32.WritePrivateProfileString(section, key, Convert.ToString(value), _iniPath);
        }

        public void WriteString(string section, string key, string value)
        {
            Win32.WritePrivateProfileString(section, key, value, _iniPath);
        }

        public void DeleteSection(string section)
        {
            // Passing null as the key removes the whole section along with all its keys.
            Win32.WritePrivateProfileString(section, null, null, _iniPath);
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            // The buffer holds 2048 characters, so a longer stored value comes back cut short.
            var temp = new System.Text.StringBuilder(2048);
            Win32.GetPrivateProfileString(section, key, defaultValue, temp, 2048, _iniPath);
            return temp.ToString();
        }

        public int ReadInt(string section, string key, int defaultValue = 0)
        {
            return (int)Win32.GetPrivateProfileInt(section, key, defaultValue, _iniPath);
        }

        public bool ReadBool(string section, string key, bool defaultValue = false)
        {
            return StringToBool(ReadString(section, key, string.Empty), defaultValue);
        }

        /// <summary>
        /// Empty text gives the default. Numeric text is true when non-zero, so "2" is true and "0"
        /// is false. Otherwise only "true" or "yes", in any case, are true, and any other word
        /// gives false rather than the default.
        /// </summary>
        static bool StringToBool(string param, bool defaultValue)
        {
            if (string.IsNullOrEmpty(param))
                return defaultValue;

            if (ParseEx.SafeTryParseToInt(param, out var intResult))
                return intResult != 0;

            return param.Equals("true", StringComparison.OrdinalIgnoreCase) || param.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
