using System;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Finds waste (spliced or removed web) from the registration of each repeat.
    /// </summary>
    public interface IWasteRemovalDetection : IInitializableService
    {
        bool Enabled { get; set; }
        bool InWaste { get; }
        bool IsFirstWasteRepeat { get; }
        bool IsReferenceBrightEnough { get; }
        event Action<bool> EnabledChanged;
        event Action<long> OnWasteStart;
        event Action<long> OnWasteStop;
        event Action<int> OnWasteThresholdMeasurement;
        bool DetectWaste(long processedLines, double registrationPrecision, int[] histogram, int repeatHeight);
    }
}
