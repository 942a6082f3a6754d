namespace JalbeNix.TelnetCommandServer {
    using System.Net.Sockets;
    using NLog;
    using JalbeNix.ServiceRegistry;

    using TcpDisconnectExceptionType = TubeContracts.DisconnectExceptionType;
    using TcpDisconnectMessageType = TubeContracts.DisconnectMessageType;
    using TcpDisconnectConversation = TubeContracts.DisconnectConversation;

    #region Enumerations

    enum EClientStatus { Guest, Authenticating, LoggedIn }

    #endregion Enumerations
}
