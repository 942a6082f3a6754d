/*
 * Declares the client status values Guest, Authenticating and LoggedIn.
 */
namespace JalbeNix.TelnetCommandServer {
    using System.Net.Sockets;
    using NLog;


    #region Enumerations

    enum EClientStatus { Guest, Authenticating, LoggedIn }

    #endregion Enumerations
}
