using TubeHardware;

namespace Brilato.Core
{
    /// <summary>The traversing camera switched between full resolution and the special modes.</summary>
    public delegate void NotifyUpdateSpecialModesHandler(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses);

    /// <summary>The distance between two traversing-camera images changed (encoder pulses).</summary>
    public delegate void NotifyUpdateDistanceBetweenImagesHandler(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl);

    /// <summary>The traversing camera's trigger offset changed (encoder pulses).</summary>
    public delegate void NotifyUpdateTriggerOffsetHandler(bool fullResolution, int encoderPulses);
}
