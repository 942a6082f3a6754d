namespace JalbeNix.TelnetCommandServer
{
  using Brilato.Telnet;
  using NLog;
  using System;
  using System.Net;

  public class CommandServer
  {
    private Server telnetServer;
    private string login;
    private string password;
    private string serverName;

    static Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// starts new telnet server with given options
    /// </summary>
    /// <param name="address">ip address to bind</param>
    /// <param name="port">port</param>
    /// <param name="login">user name, null if no login required</param>
    /// <param name="password">login password, null if no password required</param>
    /// <param name="interactive"></param>
    /// <returns></returns>
    public static CommandServer Start(IPAddress address, int port, bool interactive, String login = null, string password = null)
    {
      // interactive chooses the banner name and is also passed on to the telnet Server.
      var server = new CommandServer(address, port, login, password, interactive ? "TubeScan Telnet" : "TubeScan CommandPort", interactive);
      server.telnetServer.start();
      logger.Info("SERVER STARTED: {0}", DateTime.Now);

      return server;
    }

    /// <summary>
    /// stop telnet server, disconnects all clients
    /// </summary>
    public void Stop()
    {
      telnetServer.stop();
      logger.Info("SERVER Stopped: {0}", DateTime.Now);
    }


    /// <summary>
    /// constructor
    /// </summary>
    CommandServer(IPAddress address, int port, string login, string password, string serverName, bool interactive)
    {
      this.login = login;
      this.password = password;
      this.serverName = serverName;
      telnetServer = new Server(address, port, interactive);
      telnetServer.ClientConnected += clientConnected;
      telnetServer.ClientDisconnected += clientDisconnected;
      telnetServer.ConnectionBlocked += connectionBlocked;
      telnetServer.MessageReceived += messageReceived;
    }


    private void clientConnected(Client c)
    {
      logger.Info("CONNECTED: {0}", c);
      // With a login configured, the client keeps its initial status until a line matches the
      // login name.
      if (login != null)
      {
        telnetServer.sendMessageToClient(c, String.Format("{0}\r\nLogin: ", serverName));
      }
      else if (password != null)
      {
        // With a password only, the name step is skipped and the next line is checked as the
        // password.
        telnetServer.sendMessageToClient(c, String.Format("{0}\r\nPassword: ", serverName));
        c.setStatus(EClientStatus.Authenticating);
      }
      else
      {
        // With no credentials, the client is logged in immediately.
        telnetServer.sendMessageToClient(c, String.Format("{0}\r\n{1}", serverName, c.Prompt));
        c.setStatus(EClientStatus.LoggedIn);
      }
    }

    private void clientDisconnected(Client c)
    {
      logger.Info("DISCONNECTED: {0}", c);
    }

    private void connectionBlocked(IPEndPoint ep)
    {
      logger.Warn("BLOCKED: {0}:{1} at {2}", ep.Address, ep.Port, DateTime.Now);
    }

    /// <summary>
    /// client message received -> dispatch command
    /// </summary>
    /// <param name="c">receiving client</param>
    /// <param name="message">message contents</param>
    private void messageReceived(Client c, string message)
    {
      // Lines sent while authenticating are passwords, so they are kept out of the log.
      if (c.getCurrentStatus() != EClientStatus.Authenticating)
      {
        logger.Info("MESSAGE: {0}", message);
      }

      // Credential lines make this return false, so they are never run as commands.
      if (IsAuthenticated(c, message))
      {
        string response = CommandRegistry.Instance.Execute(c.CommandClient, message);
        // null comes from a command such as quit and closes the connection instead of sending a
        // prompt.
        if (response == null)
        {
          telnetServer.disconnectClient(c);
        }
        else
          telnetServer.sendMessageToClient(c, String.Format("\r\n{0}\r\n{1}", response, c.Prompt));
      }
    }

    /// <summary>
    /// output new prompt, if current is guest or try to authenticate
    /// </summary>
    /// <param name="c">client</param>
    /// <param name="message">receiving message</param>
    /// <returns>true if client is logged in</returns>
    private bool IsAuthenticated(Client c, string message)
    {
      switch(c.getCurrentStatus())
      {
        case EClientStatus.LoggedIn:
          return true;

        // Any status other than LoggedIn or Authenticating is handled like Guest: the line is
        // compared with the login name.
        default:
        case EClientStatus.Guest:
          // A wrong name or password leaves the status unchanged and sends nothing, so the next
          // line is checked again.
          if(login == message) 
          {
            telnetServer.sendMessageToClient(c, "\r\nPassword: ");
            c.setStatus(EClientStatus.Authenticating);
          }
          break;

        case EClientStatus.Authenticating:
          if(password == null || password == message)
          {
            telnetServer.clearClientScreen(c);
            telnetServer.sendMessageToClient(c, "Successfully authenticated.\r\n" + c.Prompt);
            c.setStatus(EClientStatus.LoggedIn);
          }
          break;
      }

      return false;
    }

  }
}
