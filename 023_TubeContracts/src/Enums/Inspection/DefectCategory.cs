/*
 * Lists the defect categories as implicit values counting up from zero, InspectionSmall 0 through
 * Unknown 15. The first eight carry a LocalizedDescription naming a Translations resource key for
 * their display text; the later ones carry none.
 */
using TubeContracts.Localization;
using TubeContracts.Resources;

namespace TubeContracts.Enums.Inspection;

/// <summary>
/// Defect descriptors of the settings-UI
/// </summary>
public enum DefectCategory
{
    /// <summary>
    /// No member has an explicit number, so inserting or reordering a member shifts every later
    /// value; for example, QLinkAccepted is 7 only because seven members precede it.
    /// </summary>
    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONSMALL), typeof(Translations))]
    InspectionSmall,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONMEDIUM), typeof(Translations))]
    InspectionMedium,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONLARGE), typeof(Translations))]
    InspectionLarge,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONBARCODE), typeof(Translations))]
    Barcode,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONDELTAE), typeof(Translations))]
    DeltaE,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONMEASUREMENT), typeof(Translations))]
    DistanceMonitoring,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_INSPECTIONOCR), typeof(Translations))]
    OCR,

    [LocalizedDescription(nameof(Translations.DEFECTCATEGORY_QLINKACCEPTED), typeof(Translations))]
    QLinkAccepted,

    // Categories the roll-map filter names beside these.
    BlobDef,
    /// <summary>
    /// Numbering continues implicitly from BlobDef at 8, so CopperWire is 9 and Unknown is 15.
    /// </summary>
    CopperWire,
    Diameter,
    Documentation,
    FiberOpticWire,
    PanelSplit,
    Sheeting,
    Unknown,
}
