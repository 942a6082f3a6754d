/*
 * Replies with the argument text as trimmed by the registry, so "echo hi there" replies "hi
 * there".
 */
namespace JalbeNix.TelnetCommandServer
{
  class EchoCommand : Command
  {
    public EchoCommand() : base("echo")
    {
    }

    public override string Execute(ICommandClient cli, string command, string args)
    {
      return args;
    }

    public override string GetHelp()
    {
      return "Usage: echo <text> #outputs the given text";
    }
  }
}
