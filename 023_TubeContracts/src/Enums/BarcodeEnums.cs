namespace TubeContracts.Enums
{
    /// <summary>
    /// Result code of a barcode read; Ok and Accepted name the same good result as NoError.
    /// </summary>
    public enum BarcodeDetectionErrorId
    {
        NoError = 0,
        Ok = NoError,
        Accepted = NoError,
        NullBarcodeReader = 1,
    }

    public enum BarcodeDetectionSpeed
    {
        Default = 0,
    }

    public enum BarcodeGradingAcceptanceLevel
    {
    }

    public enum BarcodeGradingResultsReportingMethod
    {
    }
}
