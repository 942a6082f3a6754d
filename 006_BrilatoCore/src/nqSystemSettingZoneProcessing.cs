/*
 * Holds zone-processing display and editing settings, storing colours as name strings for XML
 * serialisation while XmlIgnore properties turn those strings into System.Drawing colours and then
 * WPF colours on every read. Setting a Drawing colour property stores only its Name, so colours
 * round-trip through the name resolver. Overlay transparency is derived on read: 50 percent gives
 * 50 * 255 / 100 = 127.5, and the byte cast truncates that to 127. The teach dilation is limited
 * when written.
 */
using AuxiliaryFunctions;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
namespace Brilato.Core
{
    [Obsolete("Use ZoneProcessingSettings from SettingsService instead")]
    public class nqSystemSettingZoneProcessing
    {
        // ----------------------------------------------------------------------------
        // Colors which are actually used to draw the matrix and the masks
        // ---------------------------------------------------------------------------- 
        [XmlIgnore]
        public Color MatrixColor { get => AuxiliaryFunctions.Convert.Color.ResolveColorFromName(MatrixColorName); set => MatrixColorName = value.Name; }
        /// <summary>
        /// The WPF variant copies the alpha, red, green and blue channels of the resolved Drawing
        /// colour and has no setter, so only MatrixColorName changes it.
        /// </summary>
        [XmlIgnore]
        public System.Windows.Media.Color MatrixColorWpf { get { var mx = MatrixColor; return System.Windows.Media.Color.FromArgb(mx.A, mx.R, mx.G, mx.B); } }
        /// <summary>
        /// For a colour built from ARGB values rather than a known colour, Color.Name gives its hex
        /// text, and that text is what gets stored.
        /// </summary>
        [XmlIgnore]
        public Color MaskColor { get => AuxiliaryFunctions.Convert.Color.ResolveColorFromName(MaskColorName); set => MaskColorName = value.Name; }
        [XmlIgnore]
        public System.Windows.Media.Color MaskColorWpf { get { var mx = MaskColor; return System.Windows.Media.Color.FromArgb(mx.A, mx.R, mx.G, mx.B); } }

        public string MatrixColorName { get; set; } = Color.Cyan.Name;
        public string MaskColorName { get; set; } = Color.Yellow.Name;
        public string SecondaryZoneColorName { get; set; } = Color.Magenta.Name;
        /// <summary>
        /// Unlike the other defaults this is not a known colour name; the AllZonesSelectedColor
        /// getter leaves turning it into a colour to ResolveColorFromName.
        /// </summary>
        public string AllZonesSelectedColorName { get; set; } = "{127;0;0;127}";
        [XmlIgnore]
        public Color SecondaryZoneColor { get => AuxiliaryFunctions.Convert.Color.ResolveColorFromName(SecondaryZoneColorName); set => SecondaryZoneColorName = value.Name; }
        [XmlIgnore]
        public Color AllZonesSelectedColor { get => AuxiliaryFunctions.Convert.Color.ResolveColorFromName(AllZonesSelectedColorName); set => AllZonesSelectedColorName = value.Name; }
        [XmlIgnore]
        public System.Windows.Media.Color SecondaryZoneColorWpf { get { var mx = SecondaryZoneColor; return System.Windows.Media.Color.FromArgb(mx.A, mx.R, mx.G, mx.B); } }

        // ----------------------------------------------------------------------------
        // Do not fill vector shapes if they area less resp. connot be seen by the human operator
        // ----------------------------------------------------------------------------         
        public int MinimumRectangleBasedShapeSizeInPixel { get; set; } = 5;

        /// <summary>
        /// transparenccy of pixel map overlays in overview scale (so interpolated to full scale)
        /// </summary>
        public int PixelMapOverlayTransparencyPercentage { get; set; } = 50;

        /// <summary>
        /// Transparency in byte <= 255
        /// </summary>
        public byte PixelMapOverlayTransparency => (byte)AuxMath.LimitValue<double>(PixelMapOverlayTransparencyPercentage * 255d / 100d, 0d, 255d);

        /// <summary>
        /// PenSize starts between the minimum and maximum, but nothing in this class keeps it
        /// inside that range.
        /// </summary>
        public int MinimumPenSize { get; set; } = 1;
        public int MaximumPenSize { get; set; } = 160;
        public int PenSize { get; set; } = 40;

        public string DefaultZoneTypeSelected { get; set; } = "Mask";

        /// <summary>
        /// These are public fields, which XmlSerializer still writes; each starts with a default
        /// instance.
        /// </summary>
        public AutoMatrixDetectionSettings AutoMatrixDetectionSettings = new AutoMatrixDetectionSettings();

        public AutoMatrixMagicWandToolSettings MagicWandToolSettings = new AutoMatrixMagicWandToolSettings();

        public bool TeachingEnabled { get; set; } = true;

        /// <summary>
        /// Starting with an empty handler lets the event be raised without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = ((_, _) => { });

        private int m_teachDilation = 1;
        public int TeachDilation
        {
            get => m_teachDilation;
            // Values are limited to the range 0 to 3 before storing, so an assigned 5 is kept as 3
            // and -2 as 0.
            set => m_teachDilation = AuxMath.LimitValue<int>(value, 0, 3);
        }

        public bool ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect { get; set; }
    }
}
