using System.Windows.Media;
using TubeContracts.Configuration;

namespace Brilato.Core.SystemSettings.QLink
{
    /// <summary>
    /// Puts the defect colours of a roll map configuration back to the values it starts with.
    /// </summary>
    public static class RollMapColorsConfigurationExtension
    {
        public static void RestoreColorsEx(this IRollMapColorsConfiguration me)
        {
            me.SmallDefectColor = Colors.Gold;
            me.MediumDefectColor = Colors.Orange;
            me.LargeDefectColor = Colors.Red;
            me.AcceptedDefectColor = Colors.Green;
        }
    }
}
