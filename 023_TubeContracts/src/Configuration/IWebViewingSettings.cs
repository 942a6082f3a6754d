/*
 * Web viewing settings: flags for which images and overlay zones are serialized, and options for
 * automatic frame capture on roll change or at a metre interval. The flags are plain booleans and
 * can be combined freely.
 */
namespace TubeContracts.Configuration
{
    //for viewing logic settings
    public interface IWebViewingSettings
    {
        string SelectedSettingsKey { get; set; }

        /// <summary>
        /// This is read-only here, unlike every other flag in this interface, so code holding only
        /// this interface can't change it.
        /// </summary>
        bool RotateLiveImage { get; }
        bool SerializeAlwaysAllImages { get; set; }
        bool SerializeDefectImage { get; set; }
        bool SerializeOnlyDefectImages { get; set; }
        bool SerializeReferenceImage { get; set; }
        bool SerializeSignalGraph { get; set; }
        bool SerializeMeasureReticle { get; set; }
        bool SerializeSyncImage { get; set; }
        bool SerializeSyncHorizon { get; set; }
        bool SerializeSyncHorizonRef { get; set; }
        bool SerializeSyncInspectionZone { get; set; }
        bool SerializeSyncVersatileZone { get; set; }
        bool SerializeSyncRegistrationZone { get; set; }
        bool SerializeSyncDeltaEZone { get; set; }
        bool SerializeSyncMeasureZone { get; set; }
        bool SerializeSyncIconZone { get; set; }
        bool AutomaticFrameCaptureOnRollChange { get; set; }

        /// <summary>
        /// The capture interval and its offset are whole numbers. Fractional metres can't be
        /// stored.
        /// </summary>
        int AutomaticFrameCaptureEveryMeter { get; set; }
        int AutomaticFrameCaptureEveryMeterOffset { get; set; }

        bool AutomaticFrameCaptureOnRollChangeForAMC { get; set; }
        bool AutomaticFrameCaptureOnRollChangeForAMCNumber { get; set; }
        bool AutomaticFrameCaptureOnRollChangeForAMCWithExtraData { get; set; }
    }
}
