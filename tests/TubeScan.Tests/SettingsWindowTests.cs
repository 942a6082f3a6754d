/*
 * Two tests of the settings window behind the Setup button. The first registers one settings
 * object while other settings are taken out, shows the window, and checks the list entry, its
 * text, the editor's selected object, and that changing a property-grid entry changes the
 * registered object itself. The second builds the main form without running its constructor and
 * gives it a registration object by reflection. It then checks that ShowSettings opens a visible
 * window that subscribes to the registration's update event, that closing the window clears that
 * subscription, and that the next call makes a new window.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using JalbeNix.PdfReport.Settings;
using JalbeNix.ServiceRegistry;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The settings window behind the Setup button.
    /// </summary>
    public class SettingsWindowTests
    {
        /// <summary>
        /// Reaches the private instance fields m_RepeatRegistration, RegistrationUpdated and
        /// settingsWindow, which have no public access.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void TheWindowListsTheRegisteredSettingsAndEditsTheRegisteredObject()
        {
            using var isolation = new SettingsIsolation();
            var settings = new PdfReportSettings { MachineNumber = "M7" };
            ServiceExtensions.Settings.Add(settings);
            using var window = new SettingsWindow();
            window.Show();

            Assert.Contains(settings, window.SettingsList.Items.Cast<object>());
            Assert.Equal("PdfReportSettings", window.SettingsList.GetItemText(settings));
            window.SettingsList.SelectedItem = settings;
            Assert.Same(settings, window.Editor.SelectedObject);

            // the grid's entry of the property sets it on the registered settings
            GridItem root = window.Editor.SelectedGridItem;
            // The selected item may sit inside a category, so the search starts at the root to
            // cover every category.
            while (root.Parent != null)
                root = root.Parent;
            // Searches top-level items and their direct children, so a property one level under a
            // category is found; Single fails if the label is missing or appears twice.
            GridItem machine = root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>().Prepend(c))
                .Single(i => i.Label == nameof(PdfReportSettings.MachineNumber));
            Assert.Equal("M7", machine.Value);
            // Writing through the descriptor to SelectedObject, which is the same instance as the
            // registered settings, is what makes the next assertion hold.
            machine.PropertyDescriptor.SetValue(window.Editor.SelectedObject, "M9");
            Assert.Equal("M9", settings.MachineNumber);
        }

        [WpfFact]
        public void SetupOpensTheWindowWhichShowsTheRegistrationWhileOpenAndIsMadeAnewAfterItClosed()
        {
            var main = (TubeScanMain)FormatterServices.GetUninitializedObject(typeof(TubeScanMain));
            var registration = (RepeatRegistration)FormatterServices.GetUninitializedObject(typeof(RepeatRegistration));
            typeof(TubeScanMain).GetField("m_RepeatRegistration", Private).SetValue(main, registration);
            // Local functions read the fields anew on each call, so they see the values after
            // close and reopen; the event's backing field is null when no handler is attached.
            Delegate Listeners() => (Delegate)typeof(RepeatRegistration).GetField("RegistrationUpdated", Private).GetValue(registration);
            Form Window() => (Form)typeof(TubeScanMain).GetField("settingsWindow", Private).GetValue(main);

            main.ShowSettings();
            var first = Window();
            Assert.IsType<SettingsWindow>(first);
            Assert.True(first.Visible);
            Assert.NotNull(Listeners());

            first.Close();
            Assert.Null(Listeners());
            // The closed window must not be reused: a second call has to create and show a
            // different instance.
            main.ShowSettings();
            Assert.NotSame(first, Window());
            Assert.True(Window().Visible);
            Window().Close();
        }
    }
}
