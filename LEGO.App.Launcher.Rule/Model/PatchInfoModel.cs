/*
 * Holds patch settings as delegate fields that callers replace with lambdas, and each default is
 * evaluated again on every call. Most defaults are empty strings or false, and the exceptions are
 * marked below.
 */
using System;

namespace LEGO.App.Launcher.Rule.Model
{
    public class PatchDefaultInfo
    {
        public Func<string> GetMetaURL = () => { return string.Empty; };
        public Func<string> GetInstallDir = () => { return string.Empty; };
    }

    public class CommonPatchInfo
    {
        public Func<string> GetDeployURL = () => { return string.Empty; };
        /// <summary>
        /// Defaults to true, unlike the other boolean fields in this file, which default to false.
        /// </summary>
        public Func<bool> IsStrict = () => { return true; };
    }

    public class VSRedistributable
    {
        /// <summary>
        /// Both the 32-bit and 64-bit list delegates default to null, not an empty list, so readers
        /// must check for null before iterating.
        /// </summary>
        public Func<System.Collections.Generic.List<FileEntity>> Get32BitInstallList = () => { return null; };
        public Func<System.Collections.Generic.List<FileEntity>> Get64BitInstallList = () => { return null; };
        public Func<string> Get32BitExePath = () => { return string.Empty; };
        public Func<string> Get64BitExePath = () => { return string.Empty; };
        public Func<bool> DeleteAfterInstall = () => { return false; };
    }

    public class DirectX
    {
        /// <summary>
        /// Also defaults to null rather than an empty list.
        /// </summary>
        public Func<System.Collections.Generic.List<FileEntity>> GetInstallList = () => { return null; };
        public Func<string> GetExe = () => { return string.Empty; };
        public Func<bool> DeleteAfterInstall = () => { return false; };
    }

    public class RinkInfo
    {
        public Func<string> GetRinkPath = () => { return string.Empty; };
        public Func<string> GetHostUrl = () => { return string.Empty; };
        public Func<string> GetGameCode = () => { return string.Empty; };
        public Func<string> GetRinkToken = () => { return string.Empty; };
        public Func<bool> GetUsePin = () => { return false; };
        /// <summary>
        /// Returns -1 until a target process id is assigned.
        /// </summary>
        public Func<int> GetTargetProcessId = () => { return -1; };
    }

    public class SubPatchInfo
    {
        public Func<string> GetMetaUrl = () => { return string.Empty; };
        public Func<string> GetDeployUrl = () => { return string.Empty; };
        public Func<string> GetLocalPath = () => { return string.Empty; };
        public Func<string> GetProcName = () => { return string.Empty; };
    }
}
