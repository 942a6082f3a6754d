namespace JalbeNix.TelnetCommandServer {
    using System;
    using System.Net.Sockets;
    using NLog;


    #region Enumerations

    /// <summary>
    /// Not all these vt100 commands need to be implemented.
    /// </summary>
    public enum VT100Command {
        Nothing = 0,
        String,
        NewLine, // \r\n
        Backspace, // \b and \x7F
        Delete,
        Up,
        Down,
        Right,
        Left
    }
    #endregion Enumerations

    public interface ICommandClient
    {
        bool IsConnected { get; }

        void Send(object value);
    }
}
