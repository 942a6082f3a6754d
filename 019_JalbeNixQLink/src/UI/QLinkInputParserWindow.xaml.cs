using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using Brilato.Core.SystemSettings.QLink;
using JalbeNix.ServiceRegistry;
using TubeContracts.QLink;

namespace JalbeNix.QLink
{
    /// <summary>
    /// Asks the operator for the roll information and splits it by the QLink input expression into
    /// its named groups (order, article, roll ID).
    /// </summary>
    public partial class QLinkInputParserWindow : Window
    {
        /// <summary>Raised with the parsed groups when the operator confirms an input that matches.</summary>
        public event Action<Dictionary<string, string>> ResultsChanged = r => { };

        public Dictionary<string, string> Results { get; private set; } = new Dictionary<string, string>();

        public bool InputAccepted { get; private set; }

        public QLinkInputParserWindow(IRollInfoInput rollInfo) : this(false, rollInfo)
        {
        }

        public QLinkInputParserWindow(bool configurationEnabled, IRollInfoInput rollInfo)
        {
            InitializeComponent();
            Input.Text = String.IsNullOrEmpty(rollInfo?.Barcode) ? rollInfo?.RollID : rollInfo.Barcode;
            Input.IsEnabled = rollInfo?.AllowChanges ?? true;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var settings = ServiceExtensions.Settings[SettingsType.QLink] as IQLinkSettings;
            Results = QLinkInputParser.Parse(Input.Text, settings?.InputExpression, settings?.NamedCaptureGroups ?? new string[0]);
            if (Results.Count == 0)
                return;
            InputAccepted = true;
            ResultsChanged(Results);
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
                DialogResult = true;
            else
                Close();
        }
    }

    /// <summary>
    /// Splits the operator's roll input by the QLink input expression (kept apart from the window,
    /// so that it runs where WPF does not).
    /// </summary>
    public static class QLinkInputParser
    {
        /// <summary>
        /// The named groups of the expression that the input matches, by group name; empty when it
        /// does not match.
        /// </summary>
        public static Dictionary<string, string> Parse(string input, string expression, IEnumerable<string> groupNames)
        {
            var results = new Dictionary<string, string>();
            Match match = Regex.Match(input ?? String.Empty, expression ?? String.Empty);
            if (match.Success)
            {
                foreach (string name in groupNames)
                {
                    if (match.Groups[name].Success)
                        results[name] = match.Groups[name].Value;
                }
            }
            return results;
        }
    }
}
