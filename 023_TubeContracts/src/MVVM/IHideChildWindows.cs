namespace TubeContracts.MVVM
{
    /// <summary>
    /// A view model that hides the windows it opened, e.g. when its own view closes.
    /// </summary>
    public interface IHideChildWindows
    {
        void HideChildWindows();
    }
}
