/*
 * Waste detection that never detects waste. It calls Register on itself when constructed, reports
 * itself as initialized with a bright-enough reference, and never raises its events.
 */
using System;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry.NullServices
{
    public class NullWasteRemovalDetection : IWasteRemovalDetection, IInitializableService
    {
        public NullWasteRemovalDetection()
        {
            this.Register();
        }

        /// <summary>
        /// A plain auto-property; setting it does not raise EnabledChanged.
        /// </summary>
        public bool Enabled { get; set; }

        public bool InWaste => false;

        public bool IsFirstWasteRepeat => false;

        public bool IsReferenceBrightEnough => true;

        public bool Initialized => true;

        public ServiceType ServiceType => ServiceType.WasteRemovalDetection;

        /// <summary>
        /// The events start with empty handlers and stay unraised.
        /// </summary>
        public event Action<bool> EnabledChanged = _ => { };

        public event Action<long> OnWasteStart = _ => { };

        public event Action<long> OnWasteStop = _ => { };

        public event Action<int> OnWasteThresholdMeasurement = __ => { };

        /// <summary>
        /// Always returns false, whatever the lines, precision, histogram or repeat height.
        /// </summary>
        public bool DetectWaste(long processedLines, double registrationPrecision, int[] histogram, int repeatHeight)
        {
            return false;
        }

        public void Initialize()
        {
        }
    }
}
