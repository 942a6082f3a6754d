using JalbeNix.DeltaE.Configuration;
using JalbeNix.InspectionFeatureLogic;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.DeltaE;

namespace JalbeNix.DeltaE
{
    /// <summary>
    /// Measures the colour of each delta E zone of the job in the live image and compares it with
    /// the colour taught on the reference image (CIE76 colour difference in L*a*b*, D65).
    /// </summary>
    public class DeltaEService : InspectionFeatureService
    {
        /// <summary>
        /// Half the edge of the square around a zone's centre whose mean colour is measured.
        /// </summary>
        public const int MeasureRadius = 2;

        private const int BytesPerPixel = 4;

        public override ServiceType ServiceType => ServiceType.DeltaE;

        private static DeltaESettings Settings => DeltaESettings.Instance;

        private static IDeltaEZoneSettings ZoneSettings => ServiceExtensions.Settings[SettingsType.DeltaEZones] as IDeltaEZoneSettings;

        public override bool Enabled => Settings != null && Settings.Enabled;

        public override bool HasZones => ZoneSettings != null && ZoneSettings.Zones.Count > 0;

        public override void ClearAllZones()
        {
            ZoneSettings.Zones = new List<IDeltaEZoneData>();
        }

        /// <summary>
        /// Inspects the zones on the repeat and puts the results into <paramref name="results"/>.
        /// </summary>
        public void Inspect(IntPtr image, int repeatIndex, int registrationX, bool rotate, int unusedPixels, Size size,
            long topLine, long circularRowsMask, IFeatureInspectionResults results, bool hasDefects)
        {
            Inspect(image, repeatIndex, registrationX, 0, rotate, unusedPixels, size, topLine, circularRowsMask, out var zoneResults);
            var mask = FlagedMasks<DeltaEDefectType>.Empty;
            foreach (var zoneResult in zoneResults)
            {
                if (zoneResult.DefectCode != DeltaEDefectType.NoDefects)
                {
                    mask.Or(zoneResult.DefectCode, new LaneImageMask());
                }
            }
            results.SetZoneResults<DeltaEDefectType>(zoneResults, zoneResults.Length, mask);
        }

        /// <summary>
        /// Measures every zone; a zone whose colour difference exceeds the tolerance gets
        /// <see cref="DeltaEDefectType.OutOfTolerance"/>. The image is 4 bytes a pixel (B, G, R, A),
        /// its rows (size.Width + unusedPixels) pixels long and stored at (row + topLine) &amp;
        /// circularRowsMask. True when the zones were inspected.
        /// </summary>
        public unsafe bool Inspect(IntPtr image, int repeatCount, int registrationX, int registrationY, bool rotate, int unusedPixels, Size size,
            long topLine, long circularRowsMask, out IDeltaEInspectionResult[] results)
        {
            var zones = ZoneSettings?.Zones ?? new List<IDeltaEZoneData>();
            results = new IDeltaEInspectionResult[zones.Count];
            long stride = (long)(size.Width + unusedPixels) * BytesPerPixel;
            double tolerance = Settings?.Tolerance ?? 0;

            for (int i = 0; i < zones.Count; i++)
            {
                var zone = zones[i];
                int cx = (int)Math.Round(zone.Center.X) + registrationX;
                int cy = (int)Math.Round(zone.Center.Y) + registrationY;
                // A rotated live image holds the repeat upside down.
                if (rotate)
                {
                    cx = size.Width - 1 - cx;
                    cy = size.Height - 1 - cy;
                }
                var rect = Rectangle.Intersect(new Rectangle(cx - MeasureRadius, cy - MeasureRadius, 2 * MeasureRadius + 1, 2 * MeasureRadius + 1),
                    new Rectangle(Point.Empty, size));

                var result = new DeltaEInspectionResult { ID = i + 1, Repeat = repeatCount, InspectedRect = rect };
                results[i] = result;
                if (rect.IsEmpty || !TryGetReferenceLab(zone, out var reference))
                {
                    result.Error = true;
                    continue;
                }

                double b = 0, g = 0, r = 0;
                byte* start = (byte*)image;
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    byte* row = start + ((y + topLine) & circularRowsMask) * stride;
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        b += row[x * BytesPerPixel];
                        g += row[x * BytesPerPixel + 1];
                        r += row[x * BytesPerPixel + 2];
                    }
                }
                int n = rect.Width * rect.Height;
                var measured = RgbToLab(r / n, g / n, b / n);
                result.DeltaE = Math.Sqrt(Square(measured[0] - reference[0]) + Square(measured[1] - reference[1]) + Square(measured[2] - reference[2]));
                result.DefectCode = result.DeltaE > tolerance ? DeltaEDefectType.OutOfTolerance : DeltaEDefectType.NoDefects;
            }
            return true;
        }

        private static double Square(double v) => v * v;

        /// <summary>
        /// The zone's L*a*b* colour on the reference: the taught L*a*b* value ("L;a;b") when the zone
        /// has one, otherwise the taught processing colour ("#RRGGBB" or "#AARRGGBB") converted.
        /// </summary>
        private static bool TryGetReferenceLab(IDeltaEZoneData zone, out double[] lab)
        {
            lab = null;
            var labText = (zone as DeltaEZoneData)?.ProcessingLabColorOnReferenceImage;
            if (!string.IsNullOrWhiteSpace(labText))
            {
                var parts = labText.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var values = new double[3];
                if (parts.Length == 3 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out values[0]) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[1]) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out values[2]))
                {
                    lab = values;
                    return true;
                }
            }
            var colorText = zone.ProcessingColorOnReferenceImage?.Trim().TrimStart('#');
            if (string.IsNullOrEmpty(colorText) || !uint.TryParse(colorText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            {
                return false;
            }
            lab = RgbToLab((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF);
            return true;
        }

        /// <summary>
        /// sRGB (0..255) to CIE L*a*b* under D65.
        /// </summary>
        public static double[] RgbToLab(double r, double g, double b)
        {
            double Linear(double c)
            {
                c /= 255.0;
                return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            double F(double t) => t > 216.0 / 24389.0 ? Math.Pow(t, 1.0 / 3.0) : (24389.0 / 27.0 * t + 16.0) / 116.0;

            double lr = Linear(r), lg = Linear(g), lb = Linear(b);
            double x = (0.4124564 * lr + 0.3575761 * lg + 0.1804375 * lb) / 0.95047;
            double y = 0.2126729 * lr + 0.7151522 * lg + 0.0721750 * lb;
            double z = (0.0193339 * lr + 0.1191920 * lg + 0.9503041 * lb) / 1.08883;
            double fx = F(x), fy = F(y), fz = F(z);
            return new[] { 116.0 * fy - 16.0, 500.0 * (fx - fy), 200.0 * (fy - fz) };
        }
    }
}
