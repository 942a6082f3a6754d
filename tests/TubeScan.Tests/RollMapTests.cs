/*
 * Checks the roll-map track builder using mocked roll-map settings and a licence service built
 * from a licence file that does not exist, inside a settings isolation scope. The test reads the
 * shared builder instance, initializes it with two defect types, and then changes a setting
 * through a closure so the track count changes without reinitializing.
 */
using System;
using System.IO;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeSystem.Objects.RollMap;
using Xunit;

namespace TubeScan.Tests
{
    public class RollMapTests
    {
        [Fact]
        public void TracksFollowTheFeaturesInFixedOrderAndFoldIntoTheLanesOnRequest()
        {
            // The mock's Returns lambda captures this variable, so ShowFeaturesOnDefectLanes
            // answers with its current value on every read.
            bool featuresOnDefectLanes = false;
            var rollMapSettings = new Mock<IRollMapSettings>();
            rollMapSettings.Setup(s => s.ShowFeaturesOnDefectLanes).Returns(() => featuresOnDefectLanes);
            rollMapSettings.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.RollMap });
            var licence = new Unlicensed();

            using (new SettingsIsolation())
            {
                ServiceExtensions.Settings.Add((ISettings)rollMapSettings.Object);
                ServiceExtensions.Services.Register(licence);
                try
                {
                    // Unlicensed and with no feature service registered, the map has no tracks.
                    var tracks = RollmapTrackBuilder.Instance;
                    Assert.Equal(0, tracks.NumberOfTracks);

                    // DeltaE gets track 0 and Barcode track 1, so the names list delta-E first;
                    // measurement and number recognition were not requested and stay at -1.
                    tracks.Initialize(InspectionDefectType.Barcode | InspectionDefectType.DeltaE);
                    Assert.Equal(new[] { "\u2206E", "B" }, tracks.TrackNames);
                    Assert.Equal((-1, 0, 1, -1), (tracks.MeasurementTrackId, tracks.DeltaETrackId, tracks.BarcodeTrackId, tracks.NumberRecognitionTrackId));
                    Assert.Equal(2, tracks.NumberOfTracks);

                    // Once features show on the defect lanes the track count drops to 0, but the
                    // barcode id keeps its value of 1.
                    featuresOnDefectLanes = true;
                    Assert.Equal(0, tracks.NumberOfTracks);
                    Assert.Equal(1, tracks.BarcodeTrackId);
                }
                finally
                {
                    // Unregistering in finally keeps the licence out of the shared registry even
                    // when an assertion fails.
                    ServiceExtensions.Services.Unregister(licence);
                }
            }
        }

        /// <summary>the licence service as it stands with no licence file</summary>
        private class Unlicensed : Brilato.Licensing.LicenseServiceImpl, IService
        {
            /// <summary>
            /// A fresh GUID-named .lic path in the temp folder means ReadLicense is given a file
            /// that does not exist.
            /// </summary>
            public Unlicensed() : base(Brilato.Licensing.LicenseFactory.ReadLicense(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")))
            {
            }

            public ServiceType ServiceType => ServiceType.License;
        }
    }
}
