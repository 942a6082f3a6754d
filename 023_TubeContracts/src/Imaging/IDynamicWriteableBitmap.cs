/*
 * Contract for a resizable WPF bitmap: properties give its format, pixel and used sizes, dpi and
 * BitmapSource, and the ReArrange methods reshape it, each returning a bool. The four WritePixels
 * overloads take the argument shapes of WriteableBitmap.WritePixels, from a managed array or from
 * an nint buffer with its byte size.
 */
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;

namespace TubeContracts.Imaging;

public interface IDynamicWriteableBitmap
{
    PixelFormat Format { get; }
    int PixelHeight { get; }
    int PixelWidth { get; }
    BitmapSource Source { get; }
    /// <summary>
    /// UsedPixelHeight can be set while UsedPixelWidth cannot; the used sizes are separate members
    /// from PixelHeight and PixelWidth.
    /// </summary>
    int UsedPixelHeight { get; set; }
    int UsedPixelWidth { get; }
    double DpiX { get; }
    double DpiY { get; }

    bool ReArrange(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette);
    /// <summary>
    /// Takes the target size from another IDynamicWriteableBitmap instead of explicit width, height
    /// and dpi.
    /// </summary>
    bool ReArrangeToSize(IDynamicWriteableBitmap aSource, PixelFormat pixelFormat, BitmapPalette palette);

    bool ReArrangeWithTolerance(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette) ;
    void WritePixels(Int32Rect sourceRect, System.Array sourcePixels, int sourcePixelsStride, int sourceOffset);
    void WritePixels(Int32Rect sourceRect, System.Array sourceBuffer, int sourceBufferStride, int destinationX, int destinationY);
    void WritePixels(Int32Rect sourceRect, nint sourceBuffer, int sourceBufferSize, int sourceBufferStride);
    void WritePixels(Int32Rect sourceRect, nint sourceBuffer, int sourceBufferSize, int sourceBufferStride, int destinationX, int destinationY);


}
