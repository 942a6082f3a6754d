/*
 * Places a bitmap mask at a fixed offset and applies it to either a native buffer or a Bitmap
 * through nqFastBitmapFilter, choosing a colour overlay or a per-channel multiply according to
 * nqMaskMethod. The mask bitmap is owned by the instance and disposed with it. The two static
 * classes only null-check the mask and delegate to its Apply overloads. Every Apply returns the
 * filter's result, or 0 when no filter runs.
 */
using System;
using System.Drawing;
using Rectangle = System.Drawing.Rectangle;
using Native;

namespace Brilato.Core
{
  public class nqMask : IDisposable
  {
    /// <summary>
    /// Owned by this mask; Dispose(true) disposes it, so callers must not dispose it separately or
    /// reuse it afterwards.
    /// </summary>
    readonly Bitmap m_BitmapMask;
    /// <summary>
    /// Offset at which the mask's top-left corner lands in the destination.
    /// </summary>
    readonly Int32 m_X;
    readonly Int32 m_Y;
    /// <summary>
    /// Overlay colour used by Colorize, Clear and ColorizeButKeepBlueChannel; it can be changed
    /// through the Color property between applications.
    /// </summary>
    Color m_Color;

    public nqMask(int aX, int aY, Bitmap aBitmapMask )
    {
      m_X = aX;
      m_Y = aY;
      m_BitmapMask = aBitmapMask;

      // With this constructor Colorize and Clear overlay Color.Empty unless the Color property is
      // set later.
      m_Color = Color.Empty ;
    }

    public nqMask(int aX, int aY, Bitmap aBitmapMask, Color aApplyColor)
    {
      m_X = aX;
      m_Y = aY;
      m_BitmapMask = aBitmapMask;

      m_Color = aApplyColor;
    }

    public Color Color
    {
      get
      {
        return m_Color;
      }
      set
      {
        m_Color = value;
      }
    }




    /// <summary>
    /// Guards against disposing the bitmap twice when Dispose is called more than once or the
    /// finalizer follows.
    /// </summary>
    bool disposed = false;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The bitmap is disposed only on the explicit path (disposing true); on the finalizer path it
    /// may already have been finalized, so it is left alone.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          m_BitmapMask.Dispose();
        }

        disposed = true;
      }
    }

    // Use C# destructor syntax for finalization code.
    ~nqMask()
    {
      // Simply call Dispose(false).
      Dispose(false);
    }


    /// <summary>
    /// Buffer overload; maps each method to an overlay colour or to red, green and blue multiply
    /// factors.
    /// </summary>
    public Int32 Apply(ExclusiveNativeBuffer aDst, nqMaskMethod aMaskMethod)
    {
      Int32 l_RetVal = 0 ;

      switch (aMaskMethod)
      {
        case nqMaskMethod.Black :
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, Color.FromArgb(255, 0, 0, 0));
          break;

        case nqMaskMethod.White :
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, Color.FromArgb(255, 255, 255, 255));
          break;

        case nqMaskMethod.RemoveRed :
          // Factors of 0, 1, 1 zero the red channel inside the mask and keep green and blue.
          l_RetVal = nqFastBitmapFilter.MaskedRGBMultColorFilter(aDst, m_BitmapMask, m_X, m_Y, 0.0, 1.0, 1.0);
          break;

        case nqMaskMethod.RemoveGreen :
          l_RetVal = nqFastBitmapFilter.MaskedRGBMultColorFilter(aDst, m_BitmapMask, m_X, m_Y, 1.0, 0.0, 1.0);
          break;

        case nqMaskMethod.RemoveBlue :
          l_RetVal = nqFastBitmapFilter.MaskedRGBMultColorFilter(aDst, m_BitmapMask, m_X, m_Y, 1.0, 1.0, 0.0);
          break;

        case nqMaskMethod.Colorize :
        case nqMaskMethod.Clear :
          // Colorize and Clear use the Color property, which is Color.Empty unless a colour was set.
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, m_Color );
          break;

				case nqMaskMethod.ColorizeButKeepBlueChannel:
					l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilterKeepBlueChannel(aDst, m_BitmapMask, m_X, m_Y, m_Color);
					break;

        case nqMaskMethod.Inspection :
          // Inspection overlays the fixed inspection-zone colour, not m_Color.
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, nqConst.BitMaskColorInspectionZoneMask);
          break;

				// None skips filtering and returns 0; any enum value without a case also returns
				// 0.
				case nqMaskMethod.None :
          break;
      }

      return l_RetVal;
    }

    /// <summary>
    /// Overlays the given colour directly, ignoring m_Color and any mask method.
    /// </summary>
    public Int32 Apply(ExclusiveNativeBuffer aDst, Color overlayColor)
    {
	    return nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, overlayColor);
    }

    /// <summary>
    /// Bitmap overload; it has no Clear or Inspection cases, so those methods return 0 here and
    /// leave the bitmap unchanged.
    /// </summary>
    public Int32 Apply(Bitmap aDst, nqMaskMethod aMaskMethod)
    {
      Int32 l_RetVal = 0;

      switch (aMaskMethod)
      {
        case nqMaskMethod.Black:
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, Color.FromArgb(255, 0, 0, 0));
          break;

        case nqMaskMethod.White:
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, Color.FromArgb(255, 255, 255, 255));
          break;

        case nqMaskMethod.RemoveRed:
          l_RetVal = nqFastBitmapFilter.MaskedRGBMultColorFilter(aDst, m_BitmapMask, m_X, m_Y, 0.0, 1.0, 1.0);
          break;

        case nqMaskMethod.RemoveGreen:
          l_RetVal = nqFastBitmapFilter.MaskedRGBMultColorFilter(aDst, m_BitmapMask, m_X, m_Y, 1.0, 0.0, 1.0);
          break;

        case nqMaskMethod.RemoveBlue:
          l_RetVal = nqFastBitmapFilter.MaskedRGBMultColorFilter(aDst, m_BitmapMask, m_X, m_Y, 1.0, 1.0, 0.0);
          break;

        case nqMaskMethod.Colorize:
          l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, m_Color);
          break;

				case nqMaskMethod.ColorizeButKeepBlueChannel:
					l_RetVal = nqFastBitmapFilter.MaskedRGBOverlayColorFilterKeepBlueChannel(aDst, m_BitmapMask, m_X, m_Y, m_Color);
					break;

				case nqMaskMethod.None:
          break;
      }

      return l_RetVal;
    }

    public Int32 Apply(Bitmap aDst, Color overlayColor)
    {
	    return nqFastBitmapFilter.MaskedRGBOverlayColorFilter(aDst, m_BitmapMask, m_X, m_Y, overlayColor);
    }
  }


  public static class nqMaskBitmap
  {
    /// <summary>
    /// Rejects a null mask before delegating; aDst is passed through unchecked.
    /// </summary>
    public static Int32 ApplyMask(Bitmap aDst, nqMaskMethod aMaskMethod, nqMask aMask)
    {
      if (aMask == null)
        throw new ArgumentNullException("aMask");

      return aMask.Apply(aDst, aMaskMethod);
    }

    public static Int32 ApplyMask(Bitmap aDst, Color overlayColor, nqMask aMask)
    {
      if (aMask == null)
        throw new ArgumentNullException("aMask");

      return aMask.Apply(aDst, overlayColor);
    }
  }

  public static class nqMaskBuffer
  {
    /// <summary>
    /// Same null check as nqMaskBitmap, but for native buffers, so the buffer Apply overloads,
    /// including Clear and Inspection, are used.
    /// </summary>
    public static Int32 ApplyMask(ExclusiveNativeBuffer aDst, nqMaskMethod aMaskMethod, nqMask aMask)
    {
      if (aMask == null)
        throw new ArgumentNullException("aMask");

      return aMask.Apply(aDst, aMaskMethod);
    }

    public static Int32 ApplyMask(ExclusiveNativeBuffer aDst, Color overlayColor, nqMask aMask)
    {
      if (aMask == null)
        throw new ArgumentNullException("aMask");

      return aMask.Apply(aDst, overlayColor);
    }
  }
}
