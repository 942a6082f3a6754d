using Brilato.Core;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

namespace TubeScan
{
    /// <summary>
    /// Scale of the user controls to the window: the reference-image control is
    /// UserControlWindowWidth screen pixels wide, which the lane view scales the camera pixels to.
    /// </summary>
    internal class UserControlScaleService : IUserControlScaleService
    {
        public UserControlScaleService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.UIScalingService;

        public int UserControlWindowWidth => nqConst.UserControlWindowWidth;

        public int UserControlWindowHeight => nqConst.UserControlWindowHeight;

        /// <summary>
        /// Screen pixels per camera line: the reference keeps its aspect, so its rows scale as its
        /// columns do (UserControlWindowWidth over the used stripe width).
        /// </summary>
        public double UserControlWindowScaleHeight
        {
            get
            {
                var scanMode = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
                int usedPixels = scanMode?.StripeWidthTotalNumberOfUsedPixels ?? 0;
                return usedPixels > 0 ? (double)UserControlWindowWidth / usedPixels : 1.0;
            }
        }

        /// <summary>
        /// The reference image (shown at twice its rows) scaled by UserControlWindowScaleHeight is
        /// higher than the control (twice UserControlWindowHeight), so it is squeezed to that height.
        /// </summary>
        public bool ReferenceSqueezed
        {
            get
            {
                var referenceImage = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;
                var info = referenceImage?.ReferenceImageInfo;
                return info != null && !info.IsEmpty && 2 * info.RowsInUse * UserControlWindowScaleHeight > 2 * UserControlWindowHeight;
            }
        }
    }
}
