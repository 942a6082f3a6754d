namespace JalbeNix.TelnetCommandServer
{
  /// <summary>
  /// Wraps one telnet client for commands. Send calls ToString on the value, so the value must not
  /// be null.
  /// </summary>
  internal class CommandClient : ICommandClient
  {
    Brilato.Telnet.Client m_Client;
    internal CommandClient(Brilato.Telnet.Client c)
    {
      m_Client = c;
    }

    #region ICommandClient implementation

    public bool IsConnected
    {
      get { return m_Client.Connected; }
    }

    /// <summary>
    /// outputs passed value to the telnet client
    /// </summary>
    /// <param name="value">value to send. Telnet client handles 'value.ToString()'</param>
    public void Send(object value)
    {
      m_Client.SendMessage(value.ToString());

    }


    #endregion


  }
}
