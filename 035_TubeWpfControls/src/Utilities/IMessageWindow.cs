namespace TubeWpfControls.Utilities
{
    /// <summary>
    /// A message window whose text can be changed and which can be closed by its owner.
    /// </summary>
    public interface IMessageWindow
    {
        string Message { get; set; }

        void Close();
    }
}
