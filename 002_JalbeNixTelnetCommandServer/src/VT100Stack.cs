/*
 * Decodes terminal input one byte at a time into editing commands or printable characters. Each
 * byte first passes IsVT100Input, which swallows sequences that start with 255, plus the extra
 * byte after 251–254. GetInput's state machine then turns escape sequences into arrow and delete
 * commands and line ends into NewLine. Both states live in fields, so all bytes of one stream must
 * reach the same instance in arrival order.
 */
namespace JalbeNix.TelnetCommandServer
{
  using System;
  using System.Text;

  public class VT100Stack
  {
    TelnetState m_TelnetState = TelnetState.WaitForChar;
    VT100State m_State = VT100State.WaitForChar;
    /// <summary>
    /// Returns String, with the character in result, only for plain bytes below 240; every other
    /// outcome leaves result empty. Example: 27, '[', 'A' give Nothing, Nothing, Up.
    /// </summary>
    public VT100Command GetInput(byte b, out string result)
    {
      result = String.Empty;

      if (IsVT100Input(b))
      {
        switch (m_State)
        {
          case VT100State.WaitForChar:
            break;
          case VT100State.Escape1:
            {
              switch (b)
              {
                case (byte)'[':
                  {
                    m_State = VT100State.Escape2;
                  }
                  break;
                default:
                  {
                    m_State = VT100State.WaitForChar;
                    // The escape byte is dropped and this byte is decoded again from scratch, so
                    // 27 followed by 'x' yields String "x".
                    return GetInput(b, out result);
                  }
              }
            }
            return VT100Command.Nothing;
          case VT100State.Escape2:
            {
              m_State = VT100State.WaitForChar;
              switch (b)
              {
                case (byte)'A':
                  return VT100Command.Up;
                case (byte)'B':
                  return VT100Command.Down;
                case (byte)'C':
                  return VT100Command.Right;
                case (byte)'D':
                  return VT100Command.Left;
                // The sequence 27 '[' '3' '~' is read as Delete; if '~' does not follow, that byte
                // is decoded as ordinary input.
                case (byte)'3':
                  {
                    m_State = VT100State.Delete;
                  }
                  return VT100Command.Nothing;
                default:
                  {
                    m_State = VT100State.WaitForChar;
                    return GetInput(b, out result);
                  }
              }
            }
          case VT100State.CR:
            {
              // Any byte after CR other than LF or 0 is decoded as fresh input.
              m_State = VT100State.WaitForChar;
              switch (b)
              {
                case (byte)'\n':
                case 0:
                  {
                    // eat LF
                  }
                  // \r\n and \r\0 yield a single NewLine, given at the \r.
                  return VT100Command.Nothing;
                default:
                  return GetInput(b, out result);
              }
            }
          case VT100State.Delete:
            {
              m_State = VT100State.WaitForChar;
              switch (b)
              {
                case (byte)'~':
                  {
                    // eat ~
                  }
                  return VT100Command.Delete;
                default:
                  return GetInput(b, out result);
              }
            }

        }
        switch (b)
        {
          case 8:
          case 127:
            return VT100Command.Backspace;
          case 27:
            {
              m_State = VT100State.Escape1;
              return VT100Command.Nothing;
            }
          case (byte)'\r':
            {
              // could be \r\n, \r only or \r0
              m_State = VT100State.CR;
              return VT100Command.NewLine;
            }
          case (byte)'\n':
            {
              // just \n
              return VT100Command.NewLine;
            }
          default:
            {
              if (b < 240)
              {
                result = Encoding.ASCII.GetString(new byte[] { b });
                return VT100Command.String;
              }
              return VT100Command.Nothing;
            }
        }
      }
      return VT100Command.Nothing;
    }

    private bool IsVT100Input(byte b)
    {
      switch (m_TelnetState)
      {
        case TelnetState.TelnetEscape:
          {
            switch (b)
            {
              // After 255 followed by 251–254, the next byte is discarded, whatever its value.
              case 251:
              case 252:
              case 253:
              case 254:
                {
                  // throw away next input
                  m_TelnetState = TelnetState.TelnetCommand;
                  return false;
                }
              default:
                {
                  // Any other byte after 255 is checked again from the plain state, so a second
                  // 255 starts a new sequence and other values under 240 pass through.
                  m_TelnetState = TelnetState.WaitForChar;
                  return IsVT100Input(b);
                }
            }
          }
        case TelnetState.TelnetCommand:
          {
            // Both branches return false: this byte is consumed without producing output.
            m_TelnetState = TelnetState.WaitForChar;
            switch (b)
            {
              case 1:
              case 3:
              case 24:
              case 31:
              case 32:
              case 33:
              case 39:
                {
                  // do nothing
                  return false;
                }
              default:
                return false;
            }
          }
      }
      switch (b)
      {
        case 255:
          {
            m_TelnetState = TelnetState.TelnetEscape;
            return false;
          }
      }
      // Bytes from 240 to 254 that arrive outside a 255 sequence are dropped.
      return b < 240;
    }


    private enum TelnetState
    {
      WaitForChar,
      TelnetEscape,
      TelnetCommand
    }
    private enum VT100State
    {
      WaitForChar,
      Escape1,
      Escape2,
      CR,
      Delete
    }
  }
}
