/*
 * Checks that the binary type registry writes lane waste lists and user waste zone lists and reads
 * them back with the same values. Each value, a single list or an array of lists, is written to a
 * memory stream and read again.
 */
using System.IO;
using TubeSystem.Objects;
using Xunit;

namespace TubeScan.Tests
{
    public class BinaryStorageTests
    {
        private static T RoundTrip<T>(T value)
        {
            var types = nqRegisterKnownBinaryTubeScanTypes.Instance;
            var stream = new MemoryStream();
            types.BinaryWrite(new BinaryWriter(stream), value);
            // The writer leaves the stream at its end, so it is rewound for the reader to start at
            // the first byte written.
            stream.Position = 0;
            return (T)types.BinaryRead(new BinaryReader(stream));
        }

        [Fact]
        public void BinaryListsRoundTripThroughTheirTypeIds()
        {
            var waste = new nqListLaneWaste(10, 2) { new nqWasteStartStop { Start = 3, Stop = 8, CutOut = true } };
            var zones = new nqListUserWasteZone { new nqUserWasteZone(10, 20, 1, 2) { CutOut = true }, new nqUserWasteZone(30, 40) };

            // An empty list goes first in the array, so the test also checks that it comes back
            // empty and leaves the list after it intact.
            var readWaste = RoundTrip(new[] { new nqListLaneWaste(), waste });
            var readZones = RoundTrip(zones);

            Assert.Empty(readWaste[0]);
            Assert.Equal((3.0, 8.0, true), (readWaste[1][0].Start, readWaste[1][0].Stop, readWaste[1][0].CutOut));
            Assert.Equal((10.0, 20.0, 1, 2, true, false), (readZones[0].Start, readZones[0].Stop, readZones[0].LaneStart, readZones[0].LaneStop, readZones[0].CutOut, readZones[0].IsWebZone));
            // The second zone was built from start and stop alone, and the test expects it back as
            // a web zone, unlike the first with lanes 1 to 2.
            Assert.True(readZones[1].IsWebZone);
        }
    }
}
