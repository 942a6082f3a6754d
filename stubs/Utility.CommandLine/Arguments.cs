// Stand-in for the Utility.CommandLine.Arguments library, which is not served here: only what
// 028 UpdateTask calls. Arguments.Populate fills the static properties marked [Argument] of the
// calling class from the command line: "-x value", "--name value" or "--name=value"; a value may
// be put in '...' or "..." (the quotes are removed), and a token starting with '-' is no value.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Utility.CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ArgumentAttribute : Attribute
    {
        public ArgumentAttribute(char shortName, string longName, string helpText = null)
        {
            ShortName = shortName;
            LongName = longName;
            HelpText = helpText;
        }

        public char ShortName { get; }

        public string LongName { get; }

        public string HelpText { get; }
    }

    public static class Arguments
    {
        /// <summary>
        /// Sets the [Argument] properties of the class whose method <paramref name="caller"/>
        /// called this, from <paramref name="commandLine"/> or else the process's command line.
        /// </summary>
        public static void Populate(string commandLine = null, bool clearExistingValues = true, [CallerMemberName] string caller = null)
        {
            var type = new StackTrace().GetFrames().Select(f => f.GetMethod()).First(m => m.Name == caller).DeclaringType;
            var properties = type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                 .Select(p => (Property: p, Argument: p.GetCustomAttribute<ArgumentAttribute>()))
                                 .Where(p => p.Argument != null).ToList();
            if (clearExistingValues)
            {
                foreach (var (property, _) in properties)
                {
                    property.SetValue(null, property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
                }
            }

            var tokens = Regex.Matches(commandLine ?? Environment.CommandLine, @"""([^""]*)""|'([^']*)'|(\S+)")
                              .Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Value).ToList();
            for (int i = 0; i < tokens.Count; i++)
            {
                string name, value = null;
                if (tokens[i].StartsWith("--"))
                {
                    var parts = tokens[i].Substring(2).Split(new[] { '=' }, 2);
                    name = parts[0];
                    value = parts.Length > 1 ? parts[1] : null;
                }
                else if (tokens[i].Length == 2 && tokens[i][0] == '-')
                {
                    name = tokens[i].Substring(1);
                }
                else
                {
                    continue;
                }
                if (value == null && i + 1 < tokens.Count && !tokens[i + 1].StartsWith("-"))
                {
                    value = tokens[++i];
                }
                var match = properties.FirstOrDefault(p => name.Length == 1 ? p.Argument.ShortName == name[0] : p.Argument.LongName == name);
                if (match.Property != null && value != null)
                {
                    match.Property.SetValue(null, Convert.ChangeType(value, match.Property.PropertyType));
                }
            }
        }
    }
}
