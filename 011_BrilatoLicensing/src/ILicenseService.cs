using System;
using System.Collections.Generic;

namespace Brilato.Licensing
{
    public enum LicenseType
    {
        Disabled, 
        NeverExpires, 
        WithExpirationDate,
        Permanent = NeverExpires,
        SemiTemporary = WithExpirationDate
    }

    /// <summary>
    /// Features are signed in the order of their numeric values; append new members only.
    /// </summary>
    public enum Licenses
    {
        WebMonitoring,
        CoarseInspection,
        FineInspectionAndMaskEditor,
        PlacementQueueAndDefectQueueWindow,
        JobManagement,
        ReportManagement,
        DynamicRollMap,
        SnapshotRecording,
        SpeedStrobe,
        DistanceMonitoring,
        EagleViewLiveMonitor,
        PdfComparison,
        QLinkPress,
        QLinkRewinder,
        QLinkViewer,
        QLinkArchiver,
        QLinkMakeViewableRolls,
        QLinkMakeEditableRolls,
        QLinkEditor,
        FastCut,
        DeltaE,
		Barcode,
		NumberRecognition,
        PharmaMode,
        CustomizedVariableData,
        // Names the other parts check. Each is a feature of its own, no alias: the signed text
        // names a feature by ToString(), which is not fixed for a value with two names.
        FineInspection,
        DisplayNextRewind,
        HDRZP,
        QLink,
        QLINK,
        QLinkWorkflow,
        QLinkEdit,
        QLinkReview,
        QLinkREVIEWandEDIT,
        QLinkLIgntsourcePro,
        PDF,
        PdfRollReports,
        BSM,
        MANUAL_JOINT,
        RollTransfer,
        DataPro,
        DataProAndNetProduction,
        WorkflowEditor,
        WorkflowVerificationModule,
        InspectionEditor,
        ManualInspection,
        OrderEditor,
        CountBarcodeAsDefect,
        CountDeltaEAsDefect,
        MeasurementModuleAvailable,
        NumberingModuleAvailable,
        DiameterMeasurment,
        Documentation,
        InspectionAutoVisD,
        InspectionAutoVisF,
        InspectionAutoVisFj,
        InspectionAutoVisH,
        PanelSplit,
        Sheeting,
        EnterprisePackage,
        Automatic,
        Manual,
        LicFLEXQLinkManageRoll,
        LicFLEXQLinkReadRoll,
        MultiMonitorSupport
    }

    public interface ILicenseService
    {
        /// <summary>
        /// When the license has been created (can change)
        /// </summary>
        DateTime ProductionDate { get; }

        /// <summary>
        /// When the license hash been modified (cannot change)
        /// </summary>
        DateTime ModificationDate { get; }

        /// <summary>
        /// Customer name, e.g. ABC
        /// </summary>
        String LicenseCustomer { get; }

        /// <summary>
        /// Project name, e.g. XZY
        /// </summary>
        String LicenseProject { get; }

        /// <summary>
        /// System serial number, e.g. #1234
        /// </summary>
        String LicenseSystemSN { get; }

        /// <summary>
        /// License ID of the application itself.
        /// </summary>
        String LicenseID { get; }

        /// <summary>
        /// The licence file read, empty when none was found
        /// </summary>
        String FileName { get; }

        /// <summary>
        /// The licence read
        /// </summary>
        ILicense License { get; }

        /// <summary>
        /// If this license service is valid
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// If a particular feature is enabled
        /// </summary>
        /// <param name="feature"></param>
        bool IsLicenseFeatureEnabled(Licenses feature);

        /// <summary>
        /// Returns number of available days of a license feature
        /// int.MaxValue if license is NeverExpires
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        int LicenseFeatureDaysAvailable(Licenses feature);

        /// <summary>
        /// Returns the license type
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        LicenseType GetLicenseType(Licenses feature);

        /// <summary>
        /// Enumerates all available licenses
        /// </summary>
        IEnumerable<(Licenses license, DateTime expiryDate)> AvailableLicenses { get; }
    }
}
