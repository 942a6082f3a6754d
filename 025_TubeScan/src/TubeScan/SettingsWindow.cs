using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalbeNix.ServiceRegistry;

namespace TubeScan
{
    /// <summary>
    /// The settings window behind the Setup button: the registered settings by name, and the one
    /// selected in a property grid, which edits that registered settings object itself.
    /// </summary>
    public class SettingsWindow : Form
    {
        internal readonly ListBox SettingsList = new ListBox { Dock = DockStyle.Left, Width = 260, FormattingEnabled = true };
        internal readonly PropertyGrid Editor = new PropertyGrid { Dock = DockStyle.Fill };

        public SettingsWindow()
        {
            Text = "Settings";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 700);
            SettingsList.Format += (s, e) => e.Value = e.ListItem.GetType().Name;
            SettingsList.Items.AddRange(ServiceExtensions.Settings.InitializedSettings.OrderBy(s => s.GetType().Name).ToArray<object>());
            SettingsList.SelectedIndexChanged += (s, e) => Editor.SelectedObject = SettingsList.SelectedItem;
            Controls.Add(Editor);
            Controls.Add(SettingsList);
        }
    }
}
