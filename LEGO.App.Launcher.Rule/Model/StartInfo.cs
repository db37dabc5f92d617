/*
 * Carries launch parameters as delegate fields that callers replace with lambdas, and each default
 * returns an empty string or false. IsValid checks only the environment value. AddArgument extends
 * the argument delegate, and ToString calls every getter to build a multi-line dump.
 */
using System;

namespace LEGO.App.Launcher.Rule.Model
{
    public class StartInfo
    {
        public Func<string> GetGameName = () => string.Empty;
        public Func<string> GetMetaUrl = () => string.Empty;
        public Func<string> GetDeployUrl = () => string.Empty;
        public Func<string> GetLauncherToken = () => string.Empty;
        public Func<string> GetGameToken = () => string.Empty;
        public Func<string> GetPpsToken = () => string.Empty;
        public Func<string> GetMemberId = () => string.Empty;
        public Func<string> GetEnv = () => string.Empty;
        public Func<string> GetAId = () => string.Empty;
        public Func<string> GetArguments = () => string.Empty;
        public Func<bool> IsStartWithSelfUpdate = () => false;
        public Func<bool> IsLive = () => false;
        public Func<string> GetMode = () => string.Empty;
        public Func<string> GetExternalProvider = () => string.Empty;
        public Func<string> GetSequenceKey = () => string.Empty;
        public Func<string> GetLogId = () => string.Empty;
        public Func<string> GetRegion = () => string.Empty;
        public Func<string> GetPublicIp = () => string.Empty;
        public Func<bool> IsPcRoom = () => false;
        public Func<string> GetLanguage = () => string.Empty;
        public Func<string> GetExtra1 = () => string.Empty;
        public Func<string> GetExtra2 = () => string.Empty;
        public Func<string> GetExtra3 = () => string.Empty;
        public Func<string> GetExtra4 = () => string.Empty;
        public Func<string> GetExtra5 = () => string.Empty;

        /// <summary>
        /// The object is valid when GetEnv returns a non-empty string; every other field may stay
        /// at its default.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(GetEnv());
        }

        public void AddArgument(string arg)
        {
            // The current value is read once here, so the new delegate appends to a fixed snapshot
            // and does not call the earlier delegate again.
            var argument = GetArguments();
            // Each call adds a space before the argument. Starting from the empty default, adding
            // "-a" and then "-b" gives " -a -b", with the leading space included. Assigning
            // GetArguments afterwards discards every argument added this way.
            GetArguments = () => argument + " " + arg;
        }

        public override string ToString()
        {
            // Calls each getter once and puts each value on its own line as label = value, with
            // Argument last; some labels differ slightly from the field names.
            return
                $"GameName = {GetGameName()}" +
                $"\nMetaUrl = {GetMetaUrl()}" +
                $"\nDeployUrl = {GetDeployUrl()}" +
                $"\nLauncherToken = {GetLauncherToken()}" +
                $"\nGameToken = {GetGameToken()}" +
                $"\nPPSToken = {GetPpsToken()}" +
                $"\nMemberId = {GetMemberId()}" +
                $"\nEnv = {GetEnv()}" +
                $"\nAId = {GetAId()}" +
                $"\nIsStartWithSelfUpdate = {IsStartWithSelfUpdate()}\n" +
                $"IsLive = {IsLive()}\n" +
                $"GetMode = {GetMode()}" +
                $"\nGetExternalProvider = {GetExternalProvider()}" +
                $"\nSequenceKey = {GetSequenceKey()}" +
                $"\nLogId = {GetLogId()}" +
                $"\nRegion = {GetRegion()}" +
                $"\nPublicIP = {GetPublicIp()}" +
                $"\nIsPCRoom = {IsPcRoom()}\n" +
                $"Language = {GetLanguage()}" +
                $"\nExtra1 = {GetExtra1()}" +
                $"\nExtra2 = {GetExtra2()}" +
                $"\nExtra3 = {GetExtra3()}" +
                $"\nExtra4 = {GetExtra4()}" +
                $"\nExtra5 = {GetExtra5()}" +
                $"\nArgument = {GetArguments()}";
        }
    }
}
