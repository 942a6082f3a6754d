namespace JalbeNix.InspectionFeatureLogic
{
    /// <summary>
    /// Common base of the delta E, barcode and number recognition services, as Brilato.Core.ServiceAccess
    /// hands them out.
    /// </summary>
    public abstract class InspectionFeatureService
    {
        /// <summary>
        /// True when the feature is switched on for the current job.
        /// </summary>
        public abstract bool Enabled { get; }
    }
}
