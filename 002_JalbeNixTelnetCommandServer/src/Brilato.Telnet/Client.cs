namespace Brilato.Telnet
{
  using JalbeNix.TelnetCommandServer;
  using System;
  using System.Net;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;

  /// <summary>
  /// One connected telnet client. SendMessage may be called from any thread.
  /// </summary>
  public class Client
  {
    private readonly TcpClient tcp;
    private readonly EndPoint remote;
    private readonly object sendLock = new object();
    private volatile EClientStatus status = EClientStatus.Guest;
    private int closed;

    internal Client(TcpClient tcp)
    {
      this.tcp = tcp;
      remote = tcp.Client.RemoteEndPoint;
      Stream = tcp.GetStream();
      CommandClient = new CommandClient(this);
    }

    internal NetworkStream Stream { get; }

    /// <summary>
    /// the line typed so far, only used by the reading thread
    /// </summary>
    internal StringBuilder Line { get; } = new StringBuilder();

    internal ICommandClient CommandClient { get; }

    public bool Connected
    {
      get { return closed == 0; }
    }

    public string Prompt
    {
      get { return "> "; }
    }

    internal void setStatus(EClientStatus s)
    {
      status = s;
    }

    internal EClientStatus getCurrentStatus()
    {
      return status;
    }

    /// <summary>
    /// sends the text; a line break "\n" goes out as "\r\n" as telnet expects
    /// </summary>
    public void SendMessage(string message)
    {
      message = message.Replace("\r\n", "\n").Replace("\n", "\r\n");
      Send(Encoding.UTF8.GetBytes(message));
    }

    internal void Send(byte[] data)
    {
      lock (sendLock)
      {
        if (!Connected)
        {
          return;
        }
        try
        {
          Stream.Write(data, 0, data.Length);
        }
        catch (Exception)
        {
          // the reading thread notices the lost connection and disconnects the client
        }
      }
    }

    /// <summary>
    /// closes the connection; true only for the call that closed it
    /// </summary>
    internal bool Close()
    {
      if (Interlocked.Exchange(ref closed, 1) != 0)
      {
        return false;
      }
      // not under sendLock: closing also ends a write that blocks on a client that reads nothing
      tcp.Close();
      return true;
    }

    public override string ToString()
    {
      return remote.ToString();
    }
  }
}
