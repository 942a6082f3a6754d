namespace Brilato.Core.FpgaInterface
{
    /// <summary>
    /// A camera of the camera thread (the master stripe camera or the traversing camera), as
    /// IuEyeThreadClass hands it out. Nothing reads members of it yet.
    /// </summary>
    public interface InqEye
    {
    }
}
