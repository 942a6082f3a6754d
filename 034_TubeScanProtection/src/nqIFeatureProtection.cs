namespace TubeScanProtection
{
    /// <summary>
    /// The feature protection an old licence file holds (its class nqFeatureProtection lives in the
    /// encrypted licence assembly); features are read by index and by its Enabled0000 and
    /// DaysAvailable0000 properties.
    /// </summary>
    public interface nqIFeatureProtection
    {
        string Customer { get; }
        string SystemSN { get; }
        string Project { get; }
        /// <summary>
        /// The licence type of a feature, as the value of Brilato.Licensing.LicenseType.
        /// </summary>
        int this[int feature] { get; }
        int MaxFeatures { get; }
        int ConfiguredFeatures { get; }
        string FileWithPath { get; set; }
    }
}
