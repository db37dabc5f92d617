namespace LEGO.App.Launcher.Rule.Interface
{
    /// <summary>
    /// The launcher's view, handed in by the launcher that uses these rules.
    /// </summary>
    public interface IViewController
    {
    }
}
