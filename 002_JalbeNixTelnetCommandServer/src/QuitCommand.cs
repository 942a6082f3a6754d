/*
 * Holds two built-in commands: quit returns null, which the registry passes back as the signal to
 * end the session, and help lists the commands or describes one of them.
 */
namespace JalbeNix.TelnetCommandServer
{
  using System;
  using System.Collections.Generic;
  using System.Text;

  class QuitCommand : Command
  {
    public QuitCommand() : base("quit")
    {
    }

    public override string Execute(ICommandClient cli, string command, string args)
    {
      return null;
    }

    public override string GetHelp()
    {
      return "closes telnet session";
    }
  }

  class HelpCommand : Command
  {
    const string indent = "  ";

    /// <summary>
    /// The filter admits at most one word, so "help echo" matches, but "help echo x" finds no
    /// command and is reported as invalid.
    /// </summary>
    public HelpCommand() : base("help", new System.Text.RegularExpressions.Regex(@"^(\w*)$"))
    {
    }

    public override string Execute(ICommandClient cli, string command, string args)
    {
      if (string.IsNullOrEmpty(args))
      {
        return GetCommandList();
      }
      else
      {
        return GetCommandHelp(command, args);
      }
    }


    static private string GetCommandHelp(string command, string args)
    {
      foreach (var cmd in CommandRegistry.Instance)
      {
        // Returns the first registered command with exactly that name, and indents every line of a
        // multi-line help text.
        if (cmd.GetName() == args)
        {
          var prefix = "Description for " + cmd.GetName() + ":" + Environment.NewLine;

          var helptext = indent + cmd.GetHelp().Replace(Environment.NewLine, Environment.NewLine + indent).TrimEnd();
          return prefix + helptext;
        }
      }
      return "Unknown Command '" + args + "'";
    }

    private static string GetCommandList()
    {
      StringBuilder result = new StringBuilder("Command List:"+Environment.NewLine);
      foreach (var cmd in CommandRegistry.Instance)
      {
        // Only the first line of each command's help is listed.
        result.AppendLine(indent + cmd.GetName()+ ": " + cmd.GetHelp().Split(new string[] { Environment.NewLine },StringSplitOptions.None)[0]);
      }
      return result.ToString().TrimEnd();
    }

    public override string GetHelp()
    {
      return "Usage: help [<command>] #shows command list or detailed command help";
    }
  }
}
