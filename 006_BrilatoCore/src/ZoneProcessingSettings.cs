/*
 * Holds the zone-editing and zone-display options, stored in a file, and raises PropertyChanged on
 * every change, also for computed properties that depend on the changed value. Each color is kept
 * as a name string, which is the form that gets serialized; the System.Drawing and WPF color
 * properties are marked XmlIgnore and are resolved from those names on each read. It also builds a
 * list of morph sizes converted to millimetres, and a 256-entry palette for defect view bitmaps
 * whose last entries include the configured zone colors.
 */
using AuxiliaryFunctions.Convert;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.IO;

namespace Brilato.Core {
  [StoreIn(StoreIn.File)]
  public class ZoneProcessingSettings : ISettings, INotifyPropertyChanged, IZoneProcessingSystemSettings {
    #region PropertyChanged
    /// <summary>
    /// Starting the event with an empty handler lets NotifyPropertyChange invoke it without a null
    /// check, even when nobody has subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
    private void NotifyPropertyChange([CallerMemberName] string propertyName = "") {
      PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    #region Possible Morph Values
    /// <summary>
    /// Returns "0" followed by the odd pixel sizes 3, 5, … 99. That is 49 converted values, so 50
    /// strings in all. Each size is converted through the shared stripe camera pixel-to-millimetre
    /// converter instance and formatted with the given format string.
    /// </summary>
    public static List<string> GetPossibleMorphValues(string format = "0.00") {
      List<string> result = new List<string> { "0" };

      for (int morphSizeInPixel = 3; morphSizeInPixel <= 99; morphSizeInPixel += 2) {
        result.Add(Converter.ConverterBase<Converter.StripeCameraPixelToMillimeterConverter, int, double>.Instance.Convert(morphSizeInPixel).ToString(format));
      }

      return result;
    }
    #endregion

    #region TeachDilation
    private int m_teachDilation = 1;

    public int TeachDilation {
      get => m_teachDilation;
      set {
        // Clamps to 0..3 before the comparison, so setting 5 stores 3. If the clamped value equals
        // the current one, no event is raised.
        value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 3);
        if (value != m_teachDilation) {
          m_teachDilation = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region TeachingEnabled
    private bool teachingEnabled = true;

    public bool TeachingEnabled {
      get => teachingEnabled;
      set {
        if (teachingEnabled != value) {
          teachingEnabled = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region DefaultZoneTypeSelected
    private string defaultZoneTypeSelected = "Mask";

    public string DefaultZoneTypeSelected {
      get => defaultZoneTypeSelected;
      set {
        if (defaultZoneTypeSelected != value) {
          defaultZoneTypeSelected = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region PenSize
    private int penSize = 40;

    public int PenSize {
      get => penSize;
      set {
        if (penSize != value) {
          penSize = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region MaximumPenSize
    private int maximumPenSize = 160;

    public int MaximumPenSize {
      get => maximumPenSize;
      set {
        if (maximumPenSize != value) {
          maximumPenSize = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion


    #region MinimumPenSize
    private int minimumPenSize = 1;

    public int MinimumPenSize {
      get => minimumPenSize;
      set {
        if (minimumPenSize != value) {
          minimumPenSize = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region Pixelmap Overlay Transparency Percentage (filling color in the View)
    private int pixelMapOverlayTransparencyPercentage = 50;

    public int PixelMapOverlayTransparencyPercentage {
      get => pixelMapOverlayTransparencyPercentage;
      set {
        if (pixelMapOverlayTransparencyPercentage != value) {
          pixelMapOverlayTransparencyPercentage = value;
          NotifyPropertyChange();
          // PixelMapOverlayTransparency is derived from the percentage, so it is announced as
          // well, letting bound views refresh it.
          NotifyPropertyChange(nameof(PixelMapOverlayTransparency));
        }
      }
    }

    public byte PixelMapOverlayTransparency {
      // Scales the percentage to a byte and truncates. For example, 50 gives 50*255/100 = 127.5,
      // which becomes 127. Values above 100 clamp to 255, and negative values clamp to 0.
      get => (byte)AuxiliaryFunctions.AuxMath.LimitValue((double)PixelMapOverlayTransparencyPercentage * 255 / 100, 0, 255);
    }
    #endregion

    #region MinimumRectangleBasedShapeSizeInPixel
    private int minimumRectangleBasedShapeSizeInPixel = 5;

    public int MinimumRectangleBasedShapeSizeInPixel {
      get => minimumRectangleBasedShapeSizeInPixel;
      set {
        if (minimumRectangleBasedShapeSizeInPixel != value) {
          minimumRectangleBasedShapeSizeInPixel = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region MatrixColor
    /// <summary>
    /// Only this name is serialized. MatrixColor and MatrixColorWpf are rebuilt from it on every
    /// read.
    /// </summary>
    private string matrixColorName = System.Drawing.Color.Cyan.Name;
    [XmlIgnore]
    public System.Drawing.Color MatrixColor {
      get {
        return Color.ResolveColorFromName(MatrixColorName);
      }
      set {
        // Routing through MatrixColorName keeps one place for change detection and notification.
        // Any color is stored only by its Name.
        MatrixColorName = value.Name;
      }
    }

    [XmlIgnore]
    public System.Windows.Media.Color MatrixColorWpf {
      get {
        var color = MatrixColor;
        // Copies the alpha, red, green and blue channels one by one into the WPF color type.
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
      }
    }

    public string MatrixColorName {
      get => matrixColorName;
      set {
        if (matrixColorName != value) {
          matrixColorName = value;
          // The events name the derived color properties, not MatrixColorName itself.
          NotifyPropertyChange("MatrixColor");
          NotifyPropertyChange("MatrixColorWpf");
        }
      }
    }
    #endregion

    #region MaskColor
    private string maskColorName = System.Drawing.Color.Yellow.Name;
    [XmlIgnore]
    public System.Drawing.Color MaskColor {
      get {
        return Color.ResolveColorFromName(MaskColorName);
      }
      set {
        // Like MatrixColor, this writes only the color's Name and relies on MaskColorName to raise
        // the events.
        MaskColorName = value.Name;
      }
    }

    [XmlIgnore]
    public System.Windows.Media.Color MaskColorWpf {
      get {
        var color = MaskColor;
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
      }
    }

    public string MaskColorName {
      get => maskColorName;
      set {
        if (maskColorName != value) {
          maskColorName = value;
          NotifyPropertyChange("MaskColor");
          NotifyPropertyChange("MaskColorWpf");
        }
      }
    }
    #endregion


    #region SecondaryZoneColor
    private string secondaryZoneColorName = System.Drawing.Color.Magenta.Name;
    [XmlIgnore]
    public System.Drawing.Color SecondaryZoneColor {
      get {
        return Color.ResolveColorFromName(SecondaryZoneColorName);
      }
      set {
        // Like MatrixColor, this writes only the color's Name and relies on SecondaryZoneColorName
        // to raise the events.
        SecondaryZoneColorName = value.Name;
      }
    }

    [XmlIgnore]
    public System.Windows.Media.Color SecondaryZoneColorWpf {
      get {
        var color = SecondaryZoneColor;
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
      }
    }

    public string SecondaryZoneColorName {
      get => secondaryZoneColorName;
      set {
        if (secondaryZoneColorName != value) {
          secondaryZoneColorName = value;
          NotifyPropertyChange("SecondaryZoneColor");
          NotifyPropertyChange("SecondaryZoneColorWpf");
        }
      }
    }
    #endregion
    #region ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect

    private bool showBlobsInZoneColorsAfterSelectionOfRollmapDefect = false;
    public bool ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect {
      get => showBlobsInZoneColorsAfterSelectionOfRollmapDefect;
      set {
        if (showBlobsInZoneColorsAfterSelectionOfRollmapDefect != value) {
          showBlobsInZoneColorsAfterSelectionOfRollmapDefect = value;
          NotifyPropertyChange();
        }
      }
    }
    #endregion

    #region AllZonesSelectedColorName
    /// <summary>
    /// The default is a brace-delimited string rather than a known color name. It is resolved by
    /// ResolveColorFromName in the same way as the other names.
    /// </summary>
    private string allZonesSelectedColorName = "{127;0;0;127}";
    public string AllZonesSelectedColorName {
      get => allZonesSelectedColorName;
      set {
        if (allZonesSelectedColorName != value) {
          allZonesSelectedColorName = value;
          // Only AllZonesSelectedColor is announced, because this color has no WPF variant.
          NotifyPropertyChange("AllZonesSelectedColor");
        }
      }
    }

    [XmlIgnore]
    public System.Drawing.Color AllZonesSelectedColor {
      get {
        return Color.ResolveColorFromName(AllZonesSelectedColorName);
      }
      set {
        AllZonesSelectedColorName = value.Name;
      }
    }
    #endregion

    /// <summary>
    /// The palette has 249 fully transparent entries plus 7 colors, which makes 256. Blue lands at
    /// index 249 and Red at index 255. Pixel values below 249 therefore render as transparent.
    /// </summary>
    public BitmapPalette GetDefectViewBitmapPalette() {
      // Create the color palette
      List<System.Windows.Media.Color> colorForDefectPalette = new List<System.Windows.Media.Color>(256);
      // Add index 0 color for zero as the first value
      colorForDefectPalette.AddRange(System.Linq.Enumerable.Repeat(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 249));
      // Add index 250 - 256 next
      colorForDefectPalette.Add(System.Windows.Media.Colors.Blue); // blobs color
      colorForDefectPalette.Add(System.Windows.Media.Colors.DarkGreen); // unclassified blob color
      colorForDefectPalette.Add(System.Windows.Media.Colors.IndianRed); // false boarder blobs
      colorForDefectPalette.Add(System.Windows.Media.Colors.Cyan);  // false
      // The matrix and secondary zone colors are read when this method is called. A palette built
      // earlier does not follow later color changes, so it has to be fetched again.
      colorForDefectPalette.Add(MatrixColorWpf);
      colorForDefectPalette.Add(SecondaryZoneColorWpf);
      colorForDefectPalette.Add(System.Windows.Media.Colors.Red);

      return new BitmapPalette(colorForDefectPalette);
    }



    /// <summary>
    /// Yields one settings type, ZoneProcessing.
    /// </summary>
    public IEnumerable<SettingsType> Types {
      get { yield return SettingsType.ZoneProcessing; }
    }
  }
}
