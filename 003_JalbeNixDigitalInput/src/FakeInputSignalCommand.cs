/*
 * Telnet command that injects a fake digital input signal. It parses a channel and a value and
 * calls the same OnInterrupt handler that the hardware Interrupt event is wired to.
 */
using System.Text.RegularExpressions;
using JalbeNix.TelnetCommandServer;

namespace JalbeNix.DigitalInput
{
	public class FakeInputSignalCommand : Command
	{
		public FakeInputSignalCommand()
			: base(COMMAND, COMMAND_REGEX, false)
		{ }

		/// <summary>
		/// A non-matching args string leaves the groups empty, and int.Parse then throws. "3 1"
		/// fires channel 3 with value 1. The interrupt is raised for any channel; the reply only
		/// reports whether a pin config exists for it.
		/// </summary>
		public override string Execute(ICommandClient cli, string command, string args)
		{
			var match = COMMAND_REGEX.Match(args);
			var channel = int.Parse(match.Groups["channel"].Value.Trim());
			var signalValue = byte.Parse(match.Groups["value"].Value.Trim());

			var eventArgs = new Automation.BDaq.DiSnapEventArgs(channel, new[] { signalValue });
			DigitalInput.OnInterrupt(null, eventArgs);
			if (DigitalInput.Settings.PinConfigs.Count > channel)
			{
				return "result: { true }";
			}
			else
			{
				return "result: { false } ";
			}
		}

		public override string GetHelp()
		{
			return USAGE;
		}

		/// <summary>
		/// The channel group matches a single digit, and the value matches only 0 or 1.
		/// </summary>
		private static readonly Regex COMMAND_REGEX = new Regex(@"\s*(?<channel>\d)\s+(?<value>0|1)");
		private const string COMMAND = "fakeinputsignal";

		private const string USAGE =
			"Usage: " + COMMAND + " <channel> <value>" + " # trigger signal for channel with the given value (0 or 1)";
    }
}
