/*
 * Image contract: Lock returns pointer data for raw pixel access, which is passed back to UnLock
 * when done.
 */
using System.Drawing;

namespace TubeContracts.Imaging;

public interface IImage
{
    int Width { get; }

    int Height { get; }

    bool IsGray { get; }

    IImagePointerData Lock();

    void UnLock(IImagePointerData ip);

    IImage Clone();

    Bitmap Bitmap { get; } // for upload to UI for instance

    void Save(string fileName);
}
