namespace JalbeNix.TelnetCommandServer
{
  using System;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Windows.Threading;

  /// <summary>
  /// serverside command interface: these commands are called by command dispatcher to execute telnet commands
  /// </summary>
  public abstract class Command : IDisposable
  {
    private string name;
    private Regex argumentsFilter;
    internal Dispatcher commandDispatcher;
    private bool disposed;

    /// <summary>
    /// execute command
    /// </summary>
    /// <param name="client">command client that is used to output</param>
    /// <param name="command">command to execute</param>
    /// <param name="args">arguments for command</param>
    /// <returns>message to client, null to terminate communication</returns>
    public abstract string Execute(ICommandClient client, string command, string args);

    /// <summary>
    /// implements command specific help
    /// </summary>
    /// <returns> single line of inline command help</returns>
    public abstract string GetHelp();

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="name">name of command. Only commands with matched name are supplied with arguments</param>
    /// <param name="argumentsFilter">optional filter for matching arguments</param>
    /// <param name="useDispatcher">flag for command dispatcher to use current dispatcher (must be initialized in constructor)</param>
    public Command(string name, Regex argumentsFilter = null, bool useDispatcher = false)
    {
      this.name = name;
      this.argumentsFilter = argumentsFilter;
      // Registering here makes every instance callable as soon as it is constructed, until Dispose
      // unregisters it.
      CommandRegistry.Instance.Register(this);
      if (useDispatcher)
      {
        // Captures the constructing thread's dispatcher. Every later execution is marshalled to
        // that thread and waits until it processes the call.
        this.commandDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
      }
    }

    /// <summary>
    /// Check if command can execute given arguments
    /// </summary>
    /// <param name="command">command</param>
    /// <param name="args">arguments</param>
    /// <returns></returns>
    public virtual bool CanExecute(string command, string args)
    {
      // Names must match exactly, including case.
      bool matches = (name == command);
      if (matches && argumentsFilter != null)
      {
        // The filter sees the arguments already trimmed. For example, help's ^(\w*)$ rejects "help
        // a b".
        matches &= argumentsFilter.Match(args).Success;
      }
      return matches;
    }

    public string GetName()
    {
      return name;
    }

    /// <summary>
    /// descructor
    /// </summary>
    ~Command()
    {
      // The flag avoids a second unregister when Dispose has already run.
      if (!disposed)
      {
        Dispose();
      }
    }


    /// <summary>
    /// clean up command from registry
    /// </summary>
    public void Dispose()
    {
      CommandRegistry.Instance.Unregister(this);
      disposed = true;
    }
  }
}
