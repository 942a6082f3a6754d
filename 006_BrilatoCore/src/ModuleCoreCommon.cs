using System.Linq;
using JalbeNix.Vision.Settings;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;
using Native;
using Brilato.Core.ImageProcessing;
using JalbeNix.ServiceRegistry;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features;
using TubeHardware;

namespace Brilato.Core {
  /// <summary>
  /// None is 0, so a default-initialised field means no masking. The later members number upward
  /// from it.
  /// </summary>
  public enum nqMaskMethod {
    None = 0,
    Black,
    White,
    RemoveRed,
    RemoveGreen,
    RemoveBlue,

    /// <summary> sorgt für eine Falschfarben Darstellung </summary>
    Colorize,   //6 -> in BmpRgbAColorizer

    /// <summary> The best of both worlds: sorgt für eine Falschfarben Darstellung, behält aber den BlauKanal bei </summary>
    ColorizeButKeepBlueChannel,  //7 -> in BmpRgbAColorizerMixer

    /// <summary> The pixels under the mask are replaced by the mask's Color (inspection zones: secondary, matrix) </summary>
    Clear,

    /// <summary> The pixels under the mask get nqConst.BitMaskColorInspectionZoneMask: taken out of the inspection (no-inspection zones) </summary>
    Inspection
  }

  /// <summary> Liste von Formen. Rechteck, Ellipse, Polygon, Unterlegscheibe </summary>
  public enum nqShapeType {
    /// <summary> Rechteck </summary>
    Rectangle = 0,
    /// <summary> Ellipse </summary>
    Ellipse = 1,
    /// <summary> MultiPolygon </summary>
    Polygon = 2,
    /// <summary> Maske. Problem nicht beachten bzw gar nicht erst nehmen </summary>
    PixelMask = 3,
  }

  /// <summary> Indicates the type of a change of state </summary>
  public enum nqJobUpdateMode {
    /// <summary>
    /// 0 means no update mode has been set, which is also the value of a default-initialised field.
    /// </summary>
    undefined = 0,
    /// <summary> Loaded from disk </summary>
    jumLoad = 1,
    /// <summary> Save to disk </summary>
    jumSave = 2,
    /// <summary> Changed a setting </summary>
    jumChange = 3,
    /// <summary> Something is "on the move" </summary>
    jumRemove = 4
  }

  #region  common data formats
  /// <summary> color buffer Interpretation </summary>
  public enum nqDataFormat {
    /// <summary> 32bpp Windows Format </summary>
    dfBGRA = 0,
    /// <summary>
    /// This is an alias with the same value 0 as dfBGRA, so both names compare equal. Reordering
    /// the members would change what the default resolves to.
    /// </summary>
    dfDefault = dfBGRA, //Use BGRA as default Format
    /// <summary> 32bpp RGBA </summary>
    dfRGBA = 1,
    /// <summary> 24bpp RGB </summary>
    dfRGB = 2,
  }
  #endregion
}
