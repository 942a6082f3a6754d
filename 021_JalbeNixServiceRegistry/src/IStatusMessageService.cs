namespace JalbeNix.ServiceRegistry
{
    using System;
    using TubeContracts.Enums;

    /// <summary>
    /// Identifies a popup message; handles count up from None.
    /// </summary>
    public enum MessageHandle
    {
        None = 0,

        // Other name callers use.
        Null = None,
    }

    /// <summary>
    /// Buttons of a popup message. Unspecified (All) shows OK, and Cancel only when there is a
    /// cancel action.
    /// </summary>
    [Flags]
    public enum MessageButtons
    {
        Unspecified = 0,
        Ok = 1,
        Cancel = 2,
        YesNoCancel = Ok | Cancel,

        // Other names callers use.
        All = Unspecified,
        OK = Ok,
    }

    /// <summary>
    /// The status line and the popup messages of the program.
    /// </summary>
    public interface IStatusMessageService : IService
    {
        string Text { get; }
        void SetText(string s, int durationSeconds);
        void Reset(bool force = false);
        MessageHandle PopupMessage(string text, Action onConfirm = null, Action onCancel = null, Func<bool> CanOk = null, MessageButtons buttons = MessageButtons.Unspecified,
            InteractionWindowStatus status = InteractionWindowStatus.Default, MessageDisabled messageDisabled = null, bool ownDispatcher = false);
        bool ChangeMessage(MessageHandle message, string text);
        void CloseMessage(MessageHandle handle);
        void SetActivityStatus(ActivityStatus activity);
        void ResetActivityStatus();
    }
}
