/*
 * Persisted lane layout settings that raise PropertyChanged; positions are in millimetres and
 * disabled lanes are given by index.
 */
using System.ComponentModel;

namespace JalbeNix.ServiceRegistry
{
    public interface ILaneDividerSettings : INotifyPropertyChanged
    {
        double MinLaneWidthMM { get; set; }

        int MaxNumberOfLanes { get; set; }

        /// <summary>
        /// Replacing either array is the way to change it through this interface; there are no
        /// per-element setters.
        /// </summary>
        double[] PositionsMM { get; set; }

        int[] DisabledLanes { get; set; }

        int StripeWidthTotalNumberOfUsedPixels { get; }

        double UserControlScale { get; }

        int UserControlWindowWidth { get; }

        bool UseEnhancedLaneSettings { get; }
    }
}
