/*
 * Builds the plain settings, colours and filter views in code, with no XAML. Every binding is a
 * path string that resolves against the view's DataContext, so each view only works when its
 * matching view model is the DataContext. If a path names no property, the binding fails silently
 * and the control stays empty or does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TubeContracts.MVVM;
using TubeWpfControls;

namespace JalbeNix.UI.Settings.Colors
{
    /// <summary>
    /// Plainest view of RollMapSettingsViewModel: the buttons to the colours and the defect-category
    /// filter.
    /// </summary>
    public class RollMapSettingsView : NotifyingUserControl, IViewBase
    {
        public RollMapSettingsView()
        {
            var panel = new StackPanel();
            panel.Children.Add(CommandButton("Colors...", nameof(RollMapSettingsViewModel.ShowColors)));
            panel.Children.Add(CommandButton("Defect category filter...", nameof(RollMapSettingsViewModel.ShowDefectCategoryFilter)));
            Content = panel;
        }

        /// <summary>
        /// Shared by the settings and filter views; commandPath is resolved against the button's
        /// inherited DataContext.
        /// </summary>
        internal static Button CommandButton(string text, string commandPath)
        {
            var button = new Button { Content = text, Margin = new Thickness(4) };
            button.SetBinding(Button.CommandProperty, new Binding(commandPath));
            return button;
        }
    }

    /// <summary>
    /// Plainest view of RollMapColorsViewModel.
    /// </summary>
    public class RollMapColorsView : NotifyingUserControl, IViewBase
    {
        public RollMapColorsView()
        {
            var content = new ContentControl();
            // The content is bound to the view model's Settings object, so WPF shows whatever
            // template it finds for that object's type, or else its ToString text.
            content.SetBinding(ContentControl.ContentProperty, new Binding(nameof(RollMapColorsViewModel.Settings)));
            Content = content;
        }
    }

    /// <summary>
    /// Plainest view of DefectCategoryFilterViewModel: the categories in their order, each to switch
    /// on or off, and up/down for the selected one.
    /// </summary>
    public class DefectCategoryFilterView : NotifyingUserControl, IViewBase
    {
        public DefectCategoryFilterView()
        {
            // Each item of AvailableFilter becomes a CheckBox that shows DefectCategory and is
            // checked from Enabled. IsChecked binds two-way by default, so ticking the box writes
            // Enabled back to the item.
            var list = new ListBox { DisplayMemberPath = null };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("AvailableFilter"));
            var item = new FrameworkElementFactory(typeof(CheckBox));
            item.SetBinding(ContentControl.ContentProperty, new Binding("DefectCategory"));
            item.SetBinding(CheckBox.IsCheckedProperty, new Binding("Enabled"));
            list.ItemTemplate = new DataTemplate { VisualTree = item };

            var up = RollMapSettingsView.CommandButton("Up", "MoveUpCommand");
            var down = RollMapSettingsView.CommandButton("Down", "MoveDownCommand");
            // Each command receives the list's SelectedIndex as its parameter, which is -1 while
            // nothing is selected.
            up.SetBinding(Button.CommandParameterProperty, new Binding(nameof(ListBox.SelectedIndex)) { Source = list });
            down.SetBinding(Button.CommandParameterProperty, new Binding(nameof(ListBox.SelectedIndex)) { Source = list });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new DockPanel();
            // A DockPanel stretches its last child over the remaining space, so the buttons are
            // docked at the bottom and added first, and the list is added last so it fills the
            // rest.
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(list);
            Content = panel;
        }
    }
}
