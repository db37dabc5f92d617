using System;
using System.Configuration;

namespace LEGO.BCL
{
    /// <summary>
    /// Class used to access app/web.config AppSettings stuff.
    /// </summary>
    public static class AppConfig
    {

        /// <summary>
        /// This stays null until SetLogger is called, so every log call uses ?. and logging is
        /// silently skipped.
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        /// Set the logger.
        /// </summary>
        /// <param name="logger">The logger</param>
        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }


        #region App.Config Influenced Methods

        /// <summary>
        /// Reads all key and value pairs contained under the appSettings Element
        /// of app.exe.config or web.config
        /// </summary>
        public static void ReadAll()
        {
            string method = "AppConfig::ReadAll";
            try
            {
                // Get the configuration file.
                var config = ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None);

                // Get settings section of the configuration file.
                var settings = config.AppSettings.Settings;
                if (0 == settings.Count)
                {
                    _logger?.Debug(method + " : AppSettings is empty.");
                }
                else
                {
                    // Iterate over the configuration and write out each key and value.
                    foreach (var key in settings.AllKeys)
                    {
                        _logger?.Debug(string.Format("{0} : Key = [{1}], Value = [{2}]", method, key, settings[key].Value));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed. With no logger set, failures go unnoticed.
                _logger?.Fatal($"{method} : " + e.Message, e);
            }
        }

        /// <summary>
        /// Read the value of a key in app/web.config
        /// </summary>
        /// <param name="key">The key name</param>
        /// <returns>The value of the key</returns>
        public static string Read(string key)
        {
            string method = "AppConfig::Read";
            try
            {
                // Get the configuration file.
                var config = ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None);

                // Get settings section of the configuration file.
                var settings = config.AppSettings.Settings;

                // Look for the requested key.
                foreach (var k in settings.AllKeys)
                {
                    // Keys are compared by exact, case-sensitive string equality. Only the first
                    // matching key is returned.
                    if (k != key)
                        continue;

                    // Found the key...
                    var val = settings[k].Value;

                    // Clear Password or Encrypted Password
                    val = Decrypt(val);

                    // The decrypted value is deliberately kept out of the log, unlike ReadAll and
                    // AddUpdate, which log raw values.
                    _logger?.Debug(method + " : key = [" + key + "], value found");
                    return val;
                }

                // Default
                _logger?.Debug(method + " : key = [" + key + "], value = [empty]");
            }
            catch (Exception e)
            {
                _logger?.Fatal($"{method} : " + e.Message, e);
            }
            // A missing key, a config load failure and a stored empty value all return the empty
            // string, so callers cannot tell them apart. Null is never returned.
            return string.Empty;  // Default
        }

        /// <summary>
        /// Clear Password or Encrypted Password
        /// </summary>
        /// <param name="value">The value of any key in app/web.config.
        /// If configured correctly, contains password or encrypted password
        /// </param>
        /// <returns>Clear/Decrypted form of password or encrypted password</returns>
        public static string Decrypt(string value)
        {
            try
            {
                // Passes null as the second argument. Whatever StringCipher.Decrypt does with it,
                // any exception it throws is caught below.
                return StringCipher.Decrypt(value, null);
            }
            catch (Exception)
            {
                // Any decrypt failure is taken to mean the value was stored in clear form, so the
                // original string comes back unchanged. A malformed encrypted value is therefore
                // returned as-is, with no error.
                return value;
            }
        }

        /// <summary>
        /// Add or update a key and value app/web.config
        /// </summary>
        /// <param name="key">The Key</param>
        /// <param name="value">The value of the key</param>
        public static void AddUpdate(string key, string value)
        {
            string method = "AppConfig::AddUpdate";
            try
            {
                _logger?.Debug(method + " : key = [" + key + "], value = [" + value + "]");

                var configFile = ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None);

                var settings = configFile.AppSettings.Settings;
                // The indexer returns null for an absent key. That is the test for whether to add
                // the key or overwrite it.
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }

                // Modified mode writes only the changed settings back to the file.
                configFile.Save(ConfigurationSaveMode.Modified);
                // Without this refresh, ConfigurationManager keeps serving the cached section, and
                // the new value would not be seen until the process restarts.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (Exception e)
            {
                _logger?.Fatal($"{method} : " + e.Message,  e);
            }
        }

        #endregion
    }
}
