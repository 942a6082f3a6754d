/*
 * Lane divider settings that the attributes mark for saving to an XML file in file storage. By
 * default they have empty position and disabled-lane arrays, a 20 mm minimum lane width and at
 * most 20 lanes. Pixel widths and the scale are read live from other settings and are not stored.
 */
using JalbeNix.ServiceRegistry;
using TubeUtilities.Extensions;

namespace Brilato.Core.Lanes
{
    [SaveAs("LaneDividerSettings.xml"), StoreIn(StoreIn.Files)]
    public class SaveableLaneDividerSettings : ILaneDividerSettings
    {
        public double[] PositionsMM { get; set; } = new double[0];

        public int[] DisabledLanes { get; set; } = new int[0];

        public double MinLaneWidthMM { get; set; } = 20;

        public int MaxNumberOfLanes { get; set; } = 20;

        /// <summary>
        /// Resolved once when the instance is created, so later reads go through this captured
        /// object.
        /// </summary>
        StripeCameraSettings m_StripeCameraSettings = ServiceExtensions.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;

        public int StripeWidthTotalNumberOfUsedPixels => m_StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels;

        public int UserControlWindowWidth => GD.Settings.UserControlWindowWidth;

        /// <summary>
        /// Same formula as LaneUtils.UserControlScale, e.g. window 1024 over 4096 used pixels gives
        /// 0.25.
        /// </summary>
        public double UserControlScale => (double)GD.Settings.UserControlWindowWidth / (double)m_StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels;
    }
}
