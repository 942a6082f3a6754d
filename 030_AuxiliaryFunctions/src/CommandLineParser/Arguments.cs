using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AuxiliaryFunctions.CommandLineParser
{
    /// <summary>
    /// The program's command line. An argument is written <c>/Name</c> (or <c>-Name</c>), names are
    /// regular expressions compared without case. A name registered with a value count takes that
    /// many following tokens as values, whatever they start with (a Linux path starts with '/').
    /// A name that is not registered takes the following tokens up to the next switch. A name that
    /// matches no single token is matched against the whole command line, so it may span several
    /// tokens; its groups become values.
    /// </summary>
    public class Arguments
    {
        private const string Prefix = "(?:/|--?)";

        private readonly Dictionary<string, int> m_ValueCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private string[] m_Args;

        public static Arguments Instance { get; } = new Arguments();

        internal Arguments()
        {
        }

        /// <summary>
        /// The evaluated arguments, or the process's own until EvaluateArguments is called.
        /// </summary>
        public IEnumerable<string> Args
        {
            get { return m_Args ?? Environment.GetCommandLineArgs().Skip(1).ToArray(); }
        }

        public Arguments AddArgument(string name, int valueCount = 0)
        {
            m_ValueCounts[name] = valueCount;
            return this;
        }

        public void EvaluateArguments(string[] args)
        {
            m_Args = args;
        }

        public IArgument this[string name]
        {
            get
            {
                var tokens = Args.ToArray();
                var registered = m_ValueCounts.TryGetValue(name, out var count);
                var single = new Regex("^" + Prefix + "(?:" + name + ")$", RegexOptions.IgnoreCase);
                for (int i = 0; i < tokens.Length; i++)
                {
                    var match = single.Match(tokens[i]);
                    if (match.Success)
                    {
                        var values = Groups(match);
                        var rest = tokens.Skip(i + 1);
                        if (registered)
                        {
                            values.AddRange(rest.Take(count));
                            // A registered name missing some of its values is not set.
                            return new Argument(values.Count == match.Groups.Count - 1 + count, values);
                        }
                        values.AddRange(rest.TakeWhile(t => !Regex.IsMatch(t, "^" + Prefix + @"\w")));
                        return new Argument(true, values);
                    }
                }
                var joined = new Regex(@"(?:^|\s)" + Prefix + "(?:" + name + @")(?=\s|$)", RegexOptions.IgnoreCase).Match(string.Join(" ", tokens));
                return new Argument(joined.Success, joined.Success ? Groups(joined) : new List<string>());
            }
        }

        public void PrintHelp()
        {
            Console.WriteLine("Arguments:");
            foreach (var argument in m_ValueCounts)
            {
                Console.WriteLine("  /" + argument.Key + string.Concat(Enumerable.Repeat(" <value>", argument.Value)));
            }
        }

        private static List<string> Groups(Match match)
        {
            return match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToList();
        }

        private class Argument : IArgument
        {
            public Argument(bool isSet, IList<string> values)
            {
                IsSet = isSet;
                Values = values;
            }

            public bool IsSet { get; }

            public IList<string> Values { get; }
        }
    }
}
