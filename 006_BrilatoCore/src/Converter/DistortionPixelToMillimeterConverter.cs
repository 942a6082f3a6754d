using JalbeNix.ServiceRegistry;
using System;
using TubeContracts.Infrastructure;

namespace Brilato.Core.Converter
{
    /// <summary>
    ///     Calculates with dynamic values of nqDistortion.
    ///     Because the value will be changed inside tubescan.
    /// </summary>
    public class DistortionPixelToMillimeterConverter : PixelToMillimeterConverter<DistortionPixelToMillimeterConverter>
    {
        public DistortionPixelToMillimeterConverter()
        {
            Resolution = new DistortionMillimeterPerPixel();
        }
    }

    /// <summary>
    /// Reads the resolution from the distortion service on every access, so converted values follow
    /// its current state.
    /// </summary>
    public class DistortionMillimeterPerPixel : IResolution
    {
        public double Value => ((JalbeNix.ServiceRegistry.IDistortionService)(JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.Distortion])).ResolutionInMillimeterPerPixel;

        
    }
}
