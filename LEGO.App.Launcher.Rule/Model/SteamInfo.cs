/*
 * Holds Steam account values as replaceable delegates; the app id defaults to 0 and the three
 * strings default to empty.
 */
using System;

namespace LEGO.App.Launcher.Rule.Model
{
    public class SteamInfo
    {
        public Func<UInt32> GetSteamAppId = () => 0;
        public Func<string> GetSteamUserId = () => string.Empty;
        public Func<string> GetSteamNickName = () => string.Empty;
        public Func<string> GetSteamAuthTicket = () => string.Empty;
    }
}
