using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brilato.Core.PatternMatching
{
    /// <summary>
    /// Utilizes the named groups in regular expression to parse text.
    /// </summary>
    public class NamedGroupsRegExParser
    {
        private Regex expression;
        private Dictionary<string, string> results = new Dictionary<string, string>();

        /// <summary>
        /// Initializes the NamedGroupsParser with a regular expression.
        /// The named groups will be used to assign groups.
        /// </summary>
        /// <param name="expression"></param>
        public NamedGroupsRegExParser(string expression)
        {
            this.expression = new Regex(expression);
        }

        /// <summary>
        /// Parses the given text. Returns true if successful.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool Parse(string text)
        {
            try
            {
                // Results are cleared first, so a failed parse leaves no values from an earlier
                // call.
                results.Clear();
                Match match = expression.Match(text);
                if (match.Success)
                {
                    // Unnamed groups are included under their numeric names, and "0" holds the
                    // whole match.
                    foreach (string groupName in expression.GetGroupNames())
                    {
                        Group group = match.Groups[groupName];
                        results.Add(groupName, group.Value);
                    }
                    return true;
                }
            }
            catch { };

            return false;
        }

        /// <summary>
        /// Returns the result for a certain key.
        /// </summary>
        public string this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for a key absent from the last successful parse.
                return results[key];
            }
        }

        /// <summary>
        /// Returns all the keys.
        /// </summary>
        public string[] Keys
        {
            get
            {
                return results.Keys.ToArray();
            }
        }

        /// <summary>
        /// Checks if a key is available in the parse result.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool ContainsKey(string key)
        {
            return results.ContainsKey(key);
        }
    }
}
