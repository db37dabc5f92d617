namespace LEGO.App.Launcher.Rule.Model
{
    /// <summary>
    /// One target of ValidationInfo.GetTarget.
    /// </summary>
    public class ValidationItem
    {
    }
}
