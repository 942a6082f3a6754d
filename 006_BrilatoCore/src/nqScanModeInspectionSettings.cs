/*
 * Specializes the generic inspection settings collection for scan-mode inspection settings.
 */
using AuxiliaryFunctions;

namespace Brilato.Core
{
    public class nqScanModeInspectionSettings : nqBaseInspectionSettings<nqScanModeInspectionSetting>
    {
    }
}
