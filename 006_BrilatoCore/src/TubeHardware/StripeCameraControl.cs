namespace TubeHardware
{
    /// <summary>
    /// Image parameters of the attached stripe cameras that the stripe copy applies.
    /// MasterSaturation is the colour saturation factor of the master camera that the debayering
    /// applies (1: colours unchanged); it stays 1 while no camera sets it (none attached here).
    /// </summary>
    public class StripeCameraControl
    {
        public static StripeCameraControl Instance { get; } = new StripeCameraControl();

        public double MasterSaturation { get; set; } = 1.0;
    }

    /// <summary>
    /// Sync LED reading of the camera thread: LocateLedsLive reads the LED code from every master
    /// stripe (set through IuEyeThreadClass.SetLedsParams).
    /// </summary>
    public static class Controller
    {
        public static volatile bool LocateLedsLive;
    }
}
