/*
 * Assigns consecutive track indices to the optional feature tracks of a roll map: measurement, ∆E,
 * barcode and number recognition. The shared Instance is built on first access from the license
 * and service enablement. Initialize can later rebuild it from a set of defect-type flags. Each
 * enabled feature takes the next index in that fixed order, and a disabled one keeps -1.
 * TrackNames lists the short labels in the same order. NumberOfTracks reports zero when the
 * roll-map settings place features on the defect lanes.
 */
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.Configuration;
using TubeSystem;

namespace TubeSystem.Objects.RollMap
{
    public class RollmapTrackBuilder
    {
        public class RollmapTracksSettings
        {
            public bool Barcode { get; private set; }
            public bool DeltaE { get; private set; }
            public bool Measurement { get; private set; }
            public bool OCR { get; private set; }

            /// <summary>
            /// Measurement follows the license check. The other three are true only when their
            /// service exists and is enabled, so a missing service counts as off.
            /// </summary>
            internal RollmapTracksSettings()
            {
                var licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
                Measurement = licenseService.IsDistanceMonitoringEnabled();
                DeltaE = ServiceAccess.DeltaEService != null && ServiceAccess.DeltaEService.Enabled;
                Barcode = ServiceAccess.BarcodeService != null && ServiceAccess.BarcodeService.Enabled;
                OCR = ServiceAccess.NumberRecognitionService != null && ServiceAccess.NumberRecognitionService.Enabled;

            }
            /// <summary>
            /// Each track is on exactly when its flag is set in typesToShow, whatever other flags
            /// are present.
            /// </summary>
            public RollmapTracksSettings(InspectionDefectType typesToShow)
            {
                Measurement = typesToShow.HasFlag(InspectionDefectType.Distance);
                DeltaE = typesToShow.HasFlag(InspectionDefectType.DeltaE);
                Barcode = typesToShow.HasFlag(InspectionDefectType.Barcode);
                OCR = typesToShow.HasFlag(InspectionDefectType.OCR);
            }
        }

        /// <summary>
        /// Created on the first read of Instance and reused after that; Initialize changes this
        /// same object.
        /// </summary>
        private static RollmapTrackBuilder instance;
        private int numberOfTracks;

        public int MeasurementTrackId { get; private set; } = -1;
        public int DeltaETrackId { get; private set; } = -1;
        public int BarcodeTrackId { get; private set; } = -1;
        public int NumberRecognitionTrackId { get; private set; } = -1;

        /// <summary>
        /// Field initializers run before the constructor body, so the settings are already read
        /// when the constructor calls Initialize.
        /// </summary>
        private IRollMapSettings m_RollMapSettings = ServiceExtensions.Settings[SettingsType.qLinkExperimental] as IRollMapSettings;

        private RollmapTrackBuilder(RollmapTracksSettings set)
        {
            Initialize(set);
        }



        public void Initialize(InspectionDefectType types)
        {
            Initialize(new RollmapTracksSettings(types));
        }

        /// <summary>
        /// Counts and ids are reset first, so a second call keeps nothing from the first. Example:
        /// with only ∆E and OCR on, DeltaETrackId is 0, NumberRecognitionTrackId is 1, the other
        /// two ids are -1, TrackNames is ["∆E", "N"] and the count is 2.
        /// </summary>
        private void Initialize(RollmapTracksSettings set)
        {
            // The private setter writes numberOfTracks, which the increments below then build on.
            NumberOfTracks = 0;

            MeasurementTrackId = -1;
            DeltaETrackId = -1;
            BarcodeTrackId = -1;
            NumberRecognitionTrackId = -1;
            var trackNames = new List<string>();

            if (set.Measurement)
            {
                MeasurementTrackId = numberOfTracks++;
                trackNames.Add("M");
            }
            if (set.DeltaE)
            {
                DeltaETrackId = numberOfTracks++;
                trackNames.Add("∆E");
            }
            if (set.Barcode)
            {
                BarcodeTrackId = numberOfTracks++;
                trackNames.Add("B");
            }
            if (set.OCR)
            {
                NumberRecognitionTrackId = numberOfTracks++;
                trackNames.Add("N");
            }

            TrackNames = trackNames.ToArray();
        }

        public static RollmapTrackBuilder Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RollmapTrackBuilder(new RollmapTracksSettings());
                }
                return instance;
            }
        }
        /// <summary>
        /// When ShowFeaturesOnDefectLanes is set this returns 0. The track ids and TrackNames keep
        /// their values even so.
        /// </summary>
        public int NumberOfTracks
        {
            get
			{
                if (m_RollMapSettings.ShowFeaturesOnDefectLanes)
                    return 0;
				else
                    return numberOfTracks;
			}
            private set
            {
                numberOfTracks = value;
            }
        }

        /// <summary>
        /// The index of each name equals the id of its track, so TrackNames[DeltaETrackId] is the
        /// ∆E label.
        /// </summary>
        public string[] TrackNames { get; private set; }
    }
}
