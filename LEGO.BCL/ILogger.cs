namespace LEGO.BCL
{
    /// <summary>
    /// The launcher rules' logger under the BCL's name, so one logger serves the rules, the BCL
    /// and NetMon.
    /// </summary>
    public interface ILogger : App.Launcher.Rule.Interface.ILogger
    {
    }
}
