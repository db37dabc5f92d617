namespace LEGO.App.Launcher.Rule.Model
{
    /// <summary>
    /// The launcher's behaviour state, handed in by the launcher that uses these rules.
    /// </summary>
    public class BehaviourContext
    {
    }
}
