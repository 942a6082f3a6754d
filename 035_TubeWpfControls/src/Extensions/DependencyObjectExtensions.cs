using System.ComponentModel;
using System.Windows;

namespace TubeWpfControls.Extensions
{
    public static class DependencyObjectExtensions
    {
        /// <summary>
        /// True while the element is built by the XAML designer; controls then skip their
        /// service and settings lookups.
        /// </summary>
        public static bool InVisualStudio(this DependencyObject element)
        {
            return DesignerProperties.GetIsInDesignMode(element);
        }
    }
}
