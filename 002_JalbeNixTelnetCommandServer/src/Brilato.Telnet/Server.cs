namespace Brilato.Telnet
{
  using JalbeNix.TelnetCommandServer;
  using System;
  using System.Collections.Generic;
  using System.Net;
  using System.Net.Sockets;
  using System.Threading;

  /// <summary>
  /// Telnet server: accepts clients on one listener thread and reads each client on its own thread,
  /// turning the received bytes into lines through a VT100Stack per client. In interactive mode the
  /// server echoes the input and asks the client to leave echo to the server.
  /// </summary>
  public class Server
  {
    // IAC WILL ECHO, IAC WILL SUPPRESS-GO-AHEAD: the client sends each key and does not echo it itself.
    static readonly byte[] negotiation = { 255, 251, 1, 255, 251, 3 };

    private readonly TcpListener listener;
    private readonly bool interactive;
    private readonly List<Client> clients = new List<Client>();
    private Thread acceptThread;

    public event Action<Client> ClientConnected;
    public event Action<Client> ClientDisconnected;
    public event Action<IPEndPoint> ConnectionBlocked;
    public event Action<Client, string> MessageReceived;

    public Server(IPAddress address, int port, bool interactive)
    {
      listener = new TcpListener(address, port);
      this.interactive = interactive;
    }

    public void start()
    {
      listener.Start();
      acceptThread = new Thread(acceptClients) { IsBackground = true, Name = "Telnet listener" };
      acceptThread.Start();
    }

    /// <summary>
    /// closes the listener and disconnects all clients
    /// </summary>
    public void stop()
    {
      listener.Stop();
      acceptThread?.Join(5000);
      Client[] all;
      lock (clients)
      {
        all = clients.ToArray();
      }
      foreach (var c in all)
      {
        disconnectClient(c);
      }
    }

    public void sendMessageToClient(Client c, string message)
    {
      c.SendMessage(message);
    }

    public void disconnectClient(Client c)
    {
      if (c.Close())
      {
        lock (clients)
        {
          clients.Remove(c);
        }
        ClientDisconnected?.Invoke(c);
      }
    }

    public void clearClientScreen(Client c)
    {
      c.SendMessage("\x1b[2J\x1b[H");
    }

    private void acceptClients()
    {
      while (true)
      {
        TcpClient tcp;
        try
        {
          tcp = listener.AcceptTcpClient();
        }
        catch (Exception)
        {
          // the listener was stopped
          return;
        }
        var c = new Client(tcp);
        lock (clients)
        {
          clients.Add(c);
        }
        if (interactive)
        {
          c.Send(negotiation);
        }
        ClientConnected?.Invoke(c);
        new Thread(() => readClient(c)) { IsBackground = true, Name = "Telnet client " + c }.Start();
      }
    }

    private void readClient(Client c)
    {
      var input = new VT100Stack();
      var buffer = new byte[1024];
      try
      {
        int n;
        while ((n = c.Stream.Read(buffer, 0, buffer.Length)) > 0)
        {
          for (int i = 0; i < n && c.Connected; i++)
          {
            handleInput(c, input.GetInput(buffer[i], out string text), text);
          }
        }
      }
      catch (Exception)
      {
        // the connection was closed by either side
      }
      disconnectClient(c);
    }

    private void handleInput(Client c, VT100Command command, string text)
    {
      // passwords are not echoed
      bool echo = interactive && c.getCurrentStatus() != EClientStatus.Authenticating;
      switch (command)
      {
        case VT100Command.String:
          c.Line.Append(text);
          if (echo)
          {
            c.SendMessage(text);
          }
          break;
        case VT100Command.Backspace:
          if (c.Line.Length > 0)
          {
            c.Line.Length--;
            if (echo)
            {
              c.SendMessage("\b \b");
            }
          }
          break;
        case VT100Command.NewLine:
          string line = c.Line.ToString();
          c.Line.Clear();
          MessageReceived?.Invoke(c, line);
          break;
      }
    }
  }
}
