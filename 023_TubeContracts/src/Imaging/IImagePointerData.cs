using System;

namespace TubeContracts.Imaging;

public interface IImagePointerData
{
    //provide an unsafe context where this is used.
    IntPtr Pointer { get; }

    int Width { get; }

    int Height { get; }

    /// <summary>
    /// Line stride including alignemnt bytes.
    /// </summary>
    int ImageStride { get; }

    /// <summary>
    /// Number of bytes per pixel.
    /// </summary>
    int BytesPerPixel { get; }

    /// <summary>
    /// Synchronize pointer access on this object.
    /// </summary>
    object LockObject { get; }
}
