namespace LEGO.App.Launcher.Rule.Model
{
    /// <summary>
    /// One file of an install list.
    /// </summary>
    public class FileEntity
    {
    }
}
