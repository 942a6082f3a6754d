/*
 * Gives one repeat its own fixed view of the settings: each settings type is fetched as a snapshot
 * from the shared settings logger the first time it is asked for, then cached. Every later read in
 * the same repeat gets that same object, even if the live settings change in the meantime. The
 * other members are plain properties that the caller fills in for the repeat.
 */
using System;
using System.Collections.Generic;

using JalbeNix.ServiceRegistry;

using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.QLink;


namespace TubeScan
{
    class RepeatSettings : IRepeatSettings
    {
        static SettingsLogger s_SettingsLoggerService;

        // snapshots of the settings, taken once per repeat
        Dictionary<SettingsType, ISettings> m_Snapshots = new Dictionary<SettingsType, ISettings>();

        public RepeatSettings()
        {
            // The logger service is looked up once and shared by all instances through the static
            // field.
            if (s_SettingsLoggerService == null)
            {
                s_SettingsLoggerService = ServiceRegistry.Services[ServiceType.SettingsLogger] as SettingsLogger;
            }
        }

        public ISettings this[SettingsType t]
        {
            get
            {
                ISettings settings;
                if (m_Snapshots.TryGetValue(t, out settings))
                {
                    return settings;
                }

                // Nothing is cached when no snapshot is returned; the exception then reports the
                // requested type as one that cannot be cloned.
                ISettings snapshot = s_SettingsLoggerService.GetSnapshot(t);
                if (snapshot != null)
                {
                    m_Snapshots[t] = snapshot;
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Requested not cloneable setting {0}", t));
                }
                return snapshot;
            }
        }

        public bool InspectionEnabled { get; set; }

        public ILane[] Lanes { get; set; }

        public IWebLane[] WebLanes { get; set; }

        public uint DisabledLanesMask { get; set; }

        public IReferenceRepeatInfo ReferenceImageInfo { get; set; }

        public IRollTicket RollTicket { get; set; }
    }
}
