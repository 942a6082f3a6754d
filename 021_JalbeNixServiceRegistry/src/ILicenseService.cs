using System;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Licenses that can be checked in the application
    /// </summary>
    public enum Licenses
    {
        /// <summary>
        /// Allows web monitoring
        /// </summary>
        WebMonitoring,
        /// <summary>
        /// Allows using the course inspection feature
        /// </summary>
        CoarseInspection,
        /// <summary>
        /// Allows using the fine inspection feature and the mask editor
        /// </summary>
        FineInspectionAndMaskEditor,
        /// <summary>
        /// Allows displaying the placement queue window and the defect queue window
        /// </summary>
        PlacementQueueAndDefectQueueWindow,
        /// <summary>
        /// Allows using the job management feature
        /// </summary>
        JobManagement,
        /// <summary>
        /// Allows using the report management feature
        /// </summary>
        ReportManagement,
        /// <summary>
        /// Allows using the dynamic roll map feature
        /// </summary>
        DynamicRollMap,
        /// <summary>
        /// Allows using the snapshot recording feature
        /// </summary>
        SnapshotRecording,
        /// <summary>
        /// Allows using the speed strobe feature
        /// </summary>
        SpeedStrobe,
        /// <summary>
        /// Allows using the distance monitoring feature
        /// </summary>
        DistanceMonitoring,
        /// <summary>
        /// Allows using the eagle view live monitor
        /// </summary>
        EagleViewLiveMonitor,
        /// <summary>
        /// Allows using the PDF comparison feature
        /// </summary>
        PdfComparison,
        /// <summary>
        /// Allows access to the press box
        /// </summary>
        QLinkPress,
        /// <summary>
        /// Allows access to the rewinder box
        /// </summary>
        QLinkRewinder,
        /// <summary>
        /// Allows access to the viewer box
        /// </summary>
        QLinkViewer,
        /// <summary>
        /// Allows access to the archiver box
        /// </summary>
        QLinkArchiver,
        /// <summary>
        /// Allows the creation of viewable rolls
        /// </summary>
        QLinkMakeViewableRolls,
        /// <summary>
        /// Allows the creation of editable rolls
        /// </summary>
        QLinkMakeEditableRolls,
        /// <summary>
        /// Allows access to the editor
        /// </summary>
        QLinkEditor,
        /// <summary>
        /// Allows access to the Fast Cut function
        /// </summary>
        FastCut,
        /// <summary>
        /// Allows access to the DeltaE calculations
        /// </summary>
        DeltaE,
        /// <summary>
        /// Allows for actions with barcodes to be handled
        /// </summary>
        Barcode,
        /// <summary>
        /// Allows for actions with barcode scans and number recognition
        /// </summary>
        NumberRecognition,
        /// <summary>
        /// Allows the usage of the pharma mode
        /// </summary>
        PharmaMode,
        /// <summary>
        /// Backwards-compatible enum value for the CustomizedVariableData license.
        /// </summary>
        [Obsolete("This enum value is deprecated. Use a string literal in the license checked.")]
        CustomizedVariableData,
    }
    /// <summary>
    /// Possible license types that can exist. Order the same
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// Feature is not licensed
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// Feature is licensed without time limits
        /// </summary>
        NeverExpires = 1,
        /// <summary>
        /// Feature is licensed and has certain amount of time available
        /// </summary>
        WithExpirationDate = 2
    }
    /// <summary>
    /// Service to check for various license information
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Gets the customer that the software is licensed to
        /// </summary>
        string LicenseCustomer { get; }
        /// <summary>
        /// Gets the project that the software is licensed to
        /// </summary>
        string LicenseProject { get; }
        /// <summary>
        /// Gets the system SN of the software is licensed to
        /// </summary>
        string LicenseSystemSN { get; }
        /// <summary>
        /// Gets the license ID of the software is licensed with
        /// </summary>
        string LicenseID { get; }
        /// <summary>
        /// Gets whether the license is valid and can be trusted
        /// </summary>
        bool IsValid { get; }
        /// <summary>
        /// Gets whether a given feature is licensed.
        /// </summary>
        /// <param name="feature">The <see cref="Licenses"/> enum value of the feature to check</param>
        /// <returns>True if licensed</returns>
        bool IsLicenseFeatureEnabled(Licenses feature);
        /// <summary>
        /// Gets the number of days that are left for this license.
        /// Use this only for the trial versions.
        /// The value -1 is used for non expiring.
        /// </summary>
        /// <param name="feature">The <see cref="Licenses"/> enum value of the feature to check</param>
        /// <returns>Number of days that are left or -1 if it never expires</returns>
        int LicenseFeatureDaysAvailable(Licenses feature);
        /// <summary>
        /// Gets the type of license for the given feature
        /// </summary>
        /// <param name="feature">The <see cref="Licenses"/> enum value of the feature to check</param>
        /// <returns>The type of license of the feature</returns>
        LicenseType GetLicenseType(Licenses feature);
    }
}
