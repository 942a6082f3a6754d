using System;
using System.Collections.Generic;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Replaces placeholders %Name% in texts (paths, file names) by values registered under that
    /// name; each value is read when a text is replaced. Optionally also the environment variables.
    /// </summary>
    public class EnvironmentStringReplacer
    {
        private readonly Dictionary<string, Func<string>> m_Replacements = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly bool m_ExpandEnvironmentVariables;

        public EnvironmentStringReplacer(bool expandEnvironmentVariables)
        {
            m_ExpandEnvironmentVariables = expandEnvironmentVariables;
        }

        /// <summary>Registers (or replaces) the value of the placeholder %name%.</summary>
        public void RegisterReplacement(string name, Func<string> value)
        {
            lock (m_Replacements)
            {
                m_Replacements[name] = value;
            }
        }

        /// <summary>The text with every registered placeholder replaced by its current value.</summary>
        public string Replace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            KeyValuePair<string, Func<string>>[] replacements;
            lock (m_Replacements)
            {
                replacements = new List<KeyValuePair<string, Func<string>>>(m_Replacements).ToArray();
            }
            foreach (var replacement in replacements)
            {
                var placeholder = "%" + replacement.Key + "%";
                if (text.IndexOf(placeholder, StringComparison.OrdinalIgnoreCase) >= 0)
                    text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(placeholder),
                        (replacement.Value() ?? string.Empty).Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return m_ExpandEnvironmentVariables ? Environment.ExpandEnvironmentVariables(text) : text;
        }
    }
}
