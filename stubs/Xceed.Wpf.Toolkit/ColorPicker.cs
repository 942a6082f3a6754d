// Stand-in for the colour picker of the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which is not
// available here: a drop-down of the offered colours whose choice is SelectedColor.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>A colour with the name it is offered under.</summary>
    public class ColorItem
    {
        public ColorItem(Color? color, string name)
        {
            Color = color;
            Name = name;
        }

        public Color? Color { get; set; }

        public string Name { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Offers AvailableColors in a drop-down; picking one sets SelectedColor, and setting
    /// SelectedColor picks the matching entry.
    /// </summary>
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ColorPicker)d).ShowSelectedColor()));

        public static readonly DependencyProperty AvailableColorsProperty = DependencyProperty.Register(
            nameof(AvailableColors), typeof(ObservableCollection<ColorItem>), typeof(ColorPicker),
            new PropertyMetadata(new ObservableCollection<ColorItem>(), (d, e) => ((ColorPicker)d).ShowAvailableColors()));

        public ColorPicker()
        {
            ShowAvailableColors();
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public ObservableCollection<ColorItem> AvailableColors
        {
            get { return (ObservableCollection<ColorItem>)GetValue(AvailableColorsProperty); }
            set { SetValue(AvailableColorsProperty, value); }
        }

        private void ShowAvailableColors()
        {
            ItemsSource = AvailableColors;
            ShowSelectedColor();
        }

        private void ShowSelectedColor()
        {
            SelectedItem = AvailableColors?.FirstOrDefault(c => c.Color == SelectedColor);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is ColorItem item && item.Color != SelectedColor)
            {
                SelectedColor = item.Color;
            }
        }
    }
}
