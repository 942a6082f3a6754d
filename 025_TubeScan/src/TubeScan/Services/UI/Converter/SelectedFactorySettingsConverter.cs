/*
 * Multi-value converter that returns true only when values[0] is a positive int and values[1] is a
 * ConfigRow whose Type isn't "factory" in any casing; converting back isn't supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using AuxiliaryFunctions.Configuration;

namespace TubeScan.Services.UI.Converter
{
    internal class SelectedFactorySettingsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values[1] is ConfigRow)) return false;
            // A values[0] that isn't a boxed int makes this cast throw.
            return (int) values[0] > 0 && (values[1] as ConfigRow).Type.ToLower() != "factory";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
