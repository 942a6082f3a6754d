using Brilato.Core;
using JalbeNix.ServiceRegistry;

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
    }
}
