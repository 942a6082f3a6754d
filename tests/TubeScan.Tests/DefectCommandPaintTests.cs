/*
 * Drives the add-defect command through to the main window's painting: the command takes a defect,
 * and the window's private handler paints it into a repeat's snapshot. The window is created
 * without running its constructor and is given only its roll settings. Each call of the local
 * Painted helper whitens the ring, invokes the handler for one repeat index, and reads back which
 * pixels turned black. The static defect list is cleared at the end so the added defect does not
 * reach other tests.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brilato.Core;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeScan.Commands;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class DefectCommandPaintTests
    {
        /// <summary>
        /// The rest of the telnet "defect add" job (TubeScanTests checks what the command takes): the
        /// main window paints the rectangle into every mod-th repeat, centred in the given lane and image.
        /// </summary>
        [WpfFact]
        public void DefectAddPaintsItsRectangleInTheGivenLaneAndImageOfEveryModthRepeat()
        {
            const int width = 128, height = 96;
            // A resolution of 1 mm a pixel makes the millimetre sizes in the command equal to
            // pixel counts.
            new HardwareSettings { StripeCameraResolutionMM = 1 }.Register();
            var command = new AddDefectCommand();
            var lanes = Enumerable.Range(0, 2).Select(i =>
            {
                var lane = new Mock<ILane>();
                lane.Setup(l => l.Index).Returns(i);
                lane.Setup(l => l.LeftCam).Returns(i * 64);
                lane.Setup(l => l.WidthCam).Returns(64);
                return lane.Object;
            }).ToArray();
            var roll = new Mock<IRollSettings>();
            roll.Setup(r => r.ImagesPerLane).Returns(2);
            var repeatSettings = new Mock<IRepeatSettings>();
            repeatSettings.Setup(r => r.Lanes).Returns(lanes);
            // the window as far as the painting needs it: its roll settings
            var main = (TubeScanMain)FormatterServices.GetUninitializedObject(typeof(TubeScanMain));
            typeof(TubeScanMain).GetField("m_RollSettings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, roll.Object);
            var paint = typeof(TubeScanMain).GetMethod("HandleAddDefectCommand", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var ring = new ExclusiveNativeBuffer("ring", width, 256, true))
            {
                // Each call first fills the ring with white, so pixels left from an earlier call
                // cannot pass as painted.
                bool[,] Painted(int index)
                {
                    for (int y = 0; y < 256; y++)
                        for (int x = 0; x < width; x++)
                            ((uint*)ring.Row(y))[x] = 0xFFFFFFFF;
                    var repeat = new Mock<IRegisteredRepeat>();
                    repeat.Setup(r => r.IsProcessible).Returns(true);
                    repeat.Setup(r => r.RepeatIndex).Returns(index);
                    repeat.Setup(r => r.RepeatSettings).Returns(repeatSettings.Object);
                    repeat.Setup(r => r.Snapshot).Returns(ring.CreateCircularSnapShot(100, height));
                    repeat.Setup(r => r.RegistrationInfo).Returns(new TubeContracts.Structs.sRegistration());
                    paint.Invoke(main, new object[] { repeat.Object });
                    var black = new bool[height, width];
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                            black[y, x] = ((uint*)ring.Row(100 + y))[x] == 0;
                    return black;
                }
                try
                {
                    // lane 1, image 1, 6 x 4 mm at 1 mm a pixel, every 3rd repeat shifted by 1
                    command.Execute(null, "defect", "add 1 1 6 4 3 1");
                    var rect = new Rectangle(96 - 3, 72 - 2, 6, 4); // centre of lane 1 (64..127), image 1 (48..95)
                    // Repeat 5 must show exactly the 6 x 4 rectangle, columns 93..98 and rows
                    // 70..73, while repeat 6 must show nothing.
                    var black = Painted(5);
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                            Assert.True(black[y, x] == rect.Contains(x, y), $"pixel {x}, {y}");
                    Assert.DoesNotContain(true, Painted(6).Cast<bool>());
                }
                finally
                {
                    command.Dispose();
                    // Defects is static, so clearing it keeps this defect out of later tests.
                    AddDefectCommand.Defects.Clear();
                }
            }
        }
    }
}
