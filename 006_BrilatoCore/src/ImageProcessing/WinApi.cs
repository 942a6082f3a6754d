using System.Runtime.InteropServices;

namespace Brilato.Core.ImageProcessing {
  /// <summary>
  /// P/Invoke into ntdll; the calls bypass all managed bounds checks.
  /// </summary>
  public static class WinApi {
    /// <summary>
    /// Kopiert die durch die source referenzierte Speicherregion (Anzahl Bytes durch Size gegeben) in die target referenzierte Speicherregion
    /// </summary>
    [DllImport("ntdll.dll", SetLastError = false)]
    public static extern System.IntPtr memcpy([In]System.IntPtr dst, [In]System.IntPtr src, int count);


    /// <summary>Simultaneously set an array of memory cells to the same value.</summary>
    /// <param name="dst">Beginning address of memory area to be set.</param>
    /// <param name="filler">filler value</param>
    /// <param name="count">nr of items</param>
    [DllImport("ntdll.dll", SetLastError = false)]
    public static extern System.IntPtr memset([In]System.IntPtr dst, int filler, int count);

  }
}
