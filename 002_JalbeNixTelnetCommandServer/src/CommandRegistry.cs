/*
 * Keeps one process-wide list of Command objects and turns one line of client text into a reply.
 * Execute splits the line into a command word and an argument string and asks each registered
 * command, through CanExecute, whether it accepts them. It runs every command that does, on that
 * command's own dispatcher thread if it has one, and joins the replies. Commands add themselves
 * through Register when constructed and remove themselves through Unregister on Dispose, so the
 * list is shared by the registry, the commands and HelpCommand, which enumerates it.
 */
namespace JalbeNix.TelnetCommandServer
{
  using AuxiliaryFunctions;
  using NLog;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Text;
  using System.Text.RegularExpressions;

  internal class CommandRegistry : IEnumerable<Command>
  {
    static CommandRegistry instance = new CommandRegistry();
    /// <summary>
    /// Must stay after instance: static initializers run in text order, and each of these
    /// constructors registers itself through Instance, which has to be set already.
    /// </summary>
    static Command[] defaultCommands = { new HelpCommand(), new QuitCommand(), new EchoCommand(), new VersionCommand() };

    List<Command> commands = new List<Command>();
    object l = new Object();

    private CommandRegistry()
    {
    }

    public static CommandRegistry Instance { get { return instance; } }

    class SplitCommand
    {
      /// <summary>
      /// Example: "help device" gives Command "help" and Arguments "device", while "?x" gives an
      /// empty Command and Arguments "?x". A line with an inner line break does not match, so Valid
      /// stays false.
      /// </summary>
      static Regex commandSplitter = new Regex(@"^(\w*)(.*)$");
      public readonly string Command;
      public readonly string Arguments;
      public readonly bool Valid;

      public SplitCommand(string commandWithArgs)
      {
        Match m = commandSplitter.Match(commandWithArgs.Trim());
        if (m.Success)
        {
          Command = m.Groups[1].Value;
          Arguments = m.Groups[2].Value.Trim();
          Valid = true;
        }
      }
    }


    /// <summary>
    /// execute client command
    /// </summary>
    /// <param name="cli">command client that recieves response</param>
    /// <param name="commandWithArguments">command with arguments, i.e. 'help device'</param>
    /// <returns></returns>
    public string Execute(ICommandClient cli, string commandWithArguments)
    {
      SplitCommand split = new SplitCommand(commandWithArguments);
      bool executed = false;
      StringBuilder resultBuilder = new StringBuilder();

      if (split.Valid)
      {
        Command[] matchingCommands = FindCommands(split);

        foreach (Command cmd in matchingCommands)
        {
          {

            string commandResult = null;
            if (cmd.commandDispatcher == null || cmd.commandDispatcher.CheckAccess())
            {
              commandResult = cmd.Execute(cli, split.Command, split.Arguments);
            }
            else
            {
              // Not Invoke: Mono's Dispatcher runs a cross-thread Invoke but never returns.
              cmd.commandDispatcher.InvokeAndWait(() => { commandResult = cmd.Execute(cli, split.Command, split.Arguments); });
            }

            // A null reply from any command ends the call at once with null, which skips later
            // matching commands and discards the replies gathered so far.
            if (commandResult == null) return null;

            resultBuilder.AppendLine(commandResult);

          }
          // Each command's reply is followed by an empty line; TrimEnd below removes the trailing
          // ones.
          resultBuilder.AppendLine();
          executed = true;
        }
      }
      if (executed)
      {
        return resultBuilder.ToString().TrimEnd();
      }

      if(string.IsNullOrEmpty(commandWithArguments.Trim()))
      {
        return "";
      }

      return "invalid command: '"+commandWithArguments+"'";
    }


    public bool Register(Command command)
    {
      lock (l)
      {
        if (commands.Contains(command))
        {
          return false;
        }
        commands.Add(command);
      }
      return true;
    }

    public bool Unregister(Command command)
    {
      lock (l)
      {
        if (commands.Contains(command))
        {
          commands.Remove(command);
          return true;
        }
      }
      return false;
    }


    #region IEnumerable

    public IEnumerator<Command> GetEnumerator()
    {
      return commands.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return commands.GetEnumerator();
    }

    #endregion

    private Command[] FindCommands(SplitCommand command)
    {
      List<Command> matchingCommands = new List<Command>();
      foreach (Command cmd in commands)
      {
        if (cmd.CanExecute(command.Command, command.Arguments))
        {
          matchingCommands.Add(cmd);
        }
      }
      return matchingCommands.ToArray();
    }
  }
}
