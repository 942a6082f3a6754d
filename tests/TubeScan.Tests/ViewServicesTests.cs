using System.Collections.Generic;
using System.Drawing;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using Xunit;

namespace TubeScan.Tests
{
    public class ViewServicesTests
    {
        private static void Start()
        {
            var main = typeof(TubeScan.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/NoSplash" } }));
        }

        /// <summary>
        /// The mask of a zone type is white where the reference has that zone's colour.
        /// </summary>
        [Fact]
        public void ZoneMaskIsMadeFromTheZoneColour()
        {
            Start();
            var validation = (IReferenceValidationService)ServiceExtensions.Services[ServiceType.Pdfvalidation];
            SettingsIsolation.LeaveNoSettingsService();
            var colours = new Dictionary<ZoneType, Color> { [ZoneType.Barcode] = Color.Red, [ZoneType.Matrix] = Color.Blue, [ZoneType.Mask] = Color.Lime };
            var reference = new Bitmap(4, 2);
            reference.SetPixel(1, 0, Color.Red);
            reference.SetPixel(2, 1, Color.Red);
            reference.SetPixel(3, 1, Color.Blue);

            Assert.True(validation.CreateMask(reference, ZoneType.Barcode, colours));
            var mask = validation.Mask.Bitmap;
            var white = new List<Point>();
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 4; x++)
                    if (mask.GetPixel(x, y).ToArgb() == Color.White.ToArgb()) white.Add(new Point(x, y));
            Assert.Equal(new[] { new Point(1, 0), new Point(2, 1) }, white);
            Assert.False(validation.CreateMask(reference, ZoneType.Mask, colours));
        }

        /// <summary>
        /// A zoom is widened to the view's aspect about its centre and kept inside the image.
        /// </summary>
        [Fact]
        public void ZoomFitsTheViewInsideTheImage()
        {
            Start();
            var glow = (IGlowManagerService)ServiceExtensions.Services[ServiceType.GlowManagerService];
            SettingsIsolation.LeaveNoSettingsService();
            var image = new System.Windows.Rect(0, 0, 100, 100);
            var view = new System.Windows.Size(200, 100);

            Assert.Equal(new System.Windows.Rect(40, 45, 20, 10), glow.OptimizeZoom(image, view, new System.Windows.Rect(45, 45, 10, 10)));
            Assert.Equal(new System.Windows.Rect(0, 0, 20, 10), glow.OptimizeZoom(image, view, new System.Windows.Rect(0, 0, 10, 10)));
        }
    }
}
