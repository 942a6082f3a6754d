/*
 * Runs the telnet command "defect", which either adds a test defect or empties the shared defect
 * list. Execute matches the arguments against the same pattern the base command is built with and
 * converts the millimetre sizes to pixels. It then stores a Defect in the static DefectCollection,
 * which other code can read as a locked snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JalbeNix.ServiceRegistry;
using JalbeNix.TelnetCommandServer;
using TubeContracts.Configuration;
using TubeContracts.Hardware;

namespace TubeScan.Commands
{
    /// <summary>
    /// Steuerbefehl um Defects zum Test zu erzeugen.
    /// </summary>
    internal class AddDefectCommand : Command
    {
        private const string COMMAND = "defect";
        
        /// <summary>
        /// Static, so every instance of the command and any reader of AddDefectCommand.Defects
        /// share one list.
        /// </summary>
        public static DefectCollection Defects = new DefectCollection();

        /// <summary>
        /// Either "clear" or "add &lt;lane&gt; &lt;image&gt; &lt;width&gt; &lt;height&gt;
        /// &lt;mod&gt; [&lt;offset&gt;]". Lane allows one or two digits, image only 0 to 3, and
        /// width and height are digits and dots, so "1.2.3" matches here but fails the TryParse
        /// below.
        /// </summary>
        private static readonly Regex COMMAND_REGEX = new Regex(@"(?<subcmd>clear)\s*$|(?<subcmd>add)\s+(?<lane>\d{1,2})\s+(?<image>[0123])\s+(?<width>[\d\.]+)\s+(?<height>[\d\.]+)\s+(?<mod>\d+)\s*(?<offset>\d*)");

        public AddDefectCommand() : base(COMMAND, COMMAND_REGEX, false) { }

        public override string Execute(ICommandClient cli, string command, string args)
        {
            var m = COMMAND_REGEX.Match(args);
            var hwSettings = ServiceExtensions.Settings[SettingsType.HARDWARE] as IHardwareSettings;
            // When nothing matches, the group is empty, neither case is taken, and the help text
            // is returned.
            var subcmd = m.Groups["subcmd"].Value;

            switch (subcmd)
            {
                case "add":
                    double widthMM;
                    double heightMM;
                    // InvariantCulture makes "." the decimal separator whatever the machine
                    // culture is.
                    if (!double.TryParse(m.Groups["width"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out widthMM) ||
                        !double.TryParse(m.Groups["height"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightMM))
                        return GetHelp();

                    widthMM /= hwSettings.StripeCameraResolutionMM;
                    heightMM /= hwSettings.StripeCameraResolutionMM;
                    var lane = int.Parse(m.Groups["lane"].Value);
                    var image = int.Parse(m.Groups["image"].Value);
                    var mod = int.Parse(m.Groups["mod"].Value);
                    // The offset group can match an empty string, so 0 is kept unless digits
                    // follow the mod.
                    var offset = 0;
                    if (!string.IsNullOrWhiteSpace(m.Groups["offset"].Value))
                    {
                        offset = int.Parse(m.Groups["offset"].Value);
                    }

                    var def = new Defect {Offset = offset, Mod = mod, Lane = lane, Image = image, Width = (int)Math.Ceiling(widthMM), Height = (int)Math.Ceiling(heightMM)};
                    Defects.AddDefect(def);
                    return $"result: {def}";

                case "clear":
                    Defects.Clear();
                    return $"result: {true}";
            }
            return GetHelp();
        }

        public override string GetHelp()
        {
            return $"{COMMAND} adds a defect every (repeat + offset) % mod == 0 or clears the current defect list" +
                Environment.NewLine + $"Usage: {COMMAND} add <lane> <image> <widthMM> <heightMM> <mod> [<offset>]" +
                Environment.NewLine + $"       {COMMAND} clear";
        }
    }

    public class Defect
    {
        public int Mod;
        public int Offset;
        public int Lane;
        public int Image;
        public int Width;
        public int Height;

        public override string ToString()
        {
            return $"Defect: Lane: {Lane}, Image: {Image}, Mod: {Mod}, Offset: {Offset}, Width: {Width}px, Height: {Height}px";
        }
    }

    public class DefectCollection
    {
        /// <summary>
        /// All reads and writes of the list happen under m_Lock.
        /// </summary>
        private List<Defect> m_Defects = new List<Defect>();
        private object m_Lock = new object();
        /// <summary>
        /// Kept equal to "list has no entries" by AddDefect and Clear, so IsEmpty can be read
        /// without copying the list.
        /// </summary>
        private bool m_Empty = true;
        public bool IsEmpty => m_Empty;

        internal void AddDefect(Defect def)
        {
            lock (m_Lock)
            {
                m_Defects.Add(def);
                m_Empty = false;
            }
        }

        public IEnumerable<Defect> GetDefects()
        {
            lock (m_Lock)
            {
                // Returns a copy, so callers can enumerate while other threads add or clear.
                return m_Defects.ToArray();
            }
        }

        public void Clear()
        {
            lock (m_Lock)
            {
                m_Defects.Clear();
                m_Empty = true;
            }
        }
    }
}
