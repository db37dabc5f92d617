/*
 * Groups install settings as public delegate fields rather than stored values. Callers assign
 * their own lambdas, and until then each default returns an empty string, false, 0, -1 or a new
 * empty list. A value is computed each time its delegate is called, so a read gives whatever the
 * assigned delegate returns at that moment.
 */
using System;
using System.Collections.Generic;

namespace LEGO.App.Launcher.Rule.Model
{
    public class InstallDefaultInfo
    {
        /// <summary>
        /// Returns false until a caller assigns its own delegate.
        /// </summary>
        public Func<bool> IsNeedToInstall = () => { return false; };
        public Func<string> GetFixedDir = () => { return string.Empty; };
        public Func<string> GetDefaultDir = () => { return string.Empty; };
        public Func<string> GetInstallDir = () => { return string.Empty; };
        public Func<string> GetRegKey = () => { return string.Empty; };
        public Func<string> GetRegValue = () => { return string.Empty; };
        public Func<string> GetExeName = () => { return string.Empty; };
        public Func<string> GetExePath = () => { return string.Empty; };
        public Func<string> GetProcName = () => { return string.Empty; };
        public Func<string> GetWindowTitle = () => { return string.Empty; };
        public Func<string> GetClassName = () => { return string.Empty; };
    }

    public class SetupInfo
    {
        public Func<string> GetSetUpURL = () => { return string.Empty; };
        public Func<List<string>> GetSetUpExpansionURLs = () => { return new List<string>(); };
        public Func<string> GetSetUpArgument = () => { return string.Empty; };
    }

    public class DirectInstallInfo
    {
        /// <summary>
        /// Each call of the default builds a fresh empty list, so a caller that adds to one result
        /// does not change later results.
        /// </summary>
        public Func<List<FileEntity>> GetInstallList = () => { return new List<FileEntity>(); };
        /// <summary>
        /// The default base version is -1, which no non-negative version a caller supplies can
        /// match.
        /// </summary>
        public Func<int> GetBaseVersion = () => { return -1; };
        public Func<string> GetLocalVersionFilePath = () => { return string.Empty; };
        public Func<string> GetLocalVersionEncKey = () => { return string.Empty; };
        public Func<string> GetShortCutLink = () => { return string.Empty; };
        public Func<string> GetStartMenuShortCutPath = () => { return string.Empty; };
        public Func<string> GetDesktopShortCutPath = () => { return string.Empty; };
        public Func<string> GetShortCutIcon = () => { return string.Empty; };
        public Func<string> GetUninstaller = () => { return string.Empty; };
        public Func<string> GetUninstallRegKey = () => { return string.Empty; };
        public Func<string> GetUninstallDisplayName = () => { return string.Empty; };
        public Func<string> GetUninstallPublisher = () => { return string.Empty; };
        /// <summary>
        /// These three flags default to false until they are assigned.
        /// </summary>
        public Func<bool> UseCRC = () => { return false; };
        public Func<bool> UseNTFS = () => { return false; };
        public Func<bool> IsCompressed = () => { return false; };
        public Func<List<string>> GetAddFirewall = () => { return new List<string>(); };
        public Func<bool> GetSkipEncryptVersion = () => { return false; };
    }

    public class ExtractInfo
    {
        /// <summary>
        /// The required size is 0 bytes until a caller supplies one, and the ulong type keeps it
        /// non-negative.
        /// </summary>
        public Func<ulong> GetRequiredSize = () => { return 0; };
    }

    public class MaintenanceInfo
    {
        /// <summary>
        /// Both maintenance values default to an empty string until they are assigned.
        /// </summary>
        public Func<string> GetMaintenanceUrl = () => { return string.Empty; };
        public Func<string> GetParser = () => { return string.Empty; };
    }
}
