/*
 * Tests what the main window wires to its services when AttachServiceUIHandler runs.
 * AttachedWindow registers a performance monitor with no counters, a mocked distortion UI and a
 * QLink service inside a RegisteredServices scope. It then builds an uninitialized window holding
 * only a StrobeWindowUpdater and invokes the private method. The first test uses Moq VerifyAdd to
 * check that four QLink events were subscribed with this window's named handlers. The second
 * checks how the glow manager's current view follows the strobe updater as it freezes and
 * unfreezes.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using PerformanceMonitoring;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// What the main window joins to its services when it loads (AttachServiceUIHandler).
    /// </summary>
    public class MainWindowTests
    {
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private static TubeScanMain AttachedWindow(RegisteredServices services, Mock<IQLinkConnectNotificationService> connect)
        {
            // The strobe window updater's painting thread counts dropped frames: no counters here.
            services.Create(ServiceType.SvcPerformanceMonitoring, () => new NullPerformanceMonitoringService());
            services.Add(new Mock<IDistortionUIService>(), ServiceType.DistortionUI);
            services.Add(connect, ServiceType.QLinkConnect);
            var main = (TubeScanMain)FormatterServices.GetUninitializedObject(typeof(TubeScanMain));
            // This is the only field set before attaching; every other field keeps its default
            // value.
            typeof(TubeScanMain).GetField("m_StrobeWindowUpdater", Private).SetValue(main, new StrobeWindowUpdater());
            typeof(TubeScanMain).GetMethod("AttachServiceUIHandler", Private).Invoke(main, null);
            return main;
        }

        [WpfFact]
        public void QLinkConnectsSpliceStateRepeatAndCounterResetRequestsGoToTheWindowsHandlers()
        {
            // Disposing the scope at the end removes the registrations made for this test.
            using (var services = new RegisteredServices())
            {
                var connect = new Mock<IQLinkConnectNotificationService>();
                var main = AttachedWindow(services, connect);

                // A handler matches only if its target is this window instance and its method has
                // the given name, so a same-named method on another object does not count.
                Func<Delegate, string, bool> handles = (handler, name) => handler.Target == main && handler.Method.Name == name;
                // VerifyAdd fails unless a handler matching the predicate was added to the event.
                connect.VerifyAdd(c => c.SpliceRequest += It.Is<Action>(h => handles(h, "OnSpliceRequested")));
                connect.VerifyAdd(c => c.SystemStateRequest += It.Is<Action<SystemStates>>(h => handles(h, "OnSystemStateChangeRequested")));
                connect.VerifyAdd(c => c.RepeatConfigurationChangeRequest += It.Is<Action<double, int, double, double, double[]>>(h => handles(h, "OnRepeatConfigurationChangeRequest")));
                connect.VerifyAdd(c => c.ResetRoll += It.Is<Func<bool, bool, bool>>(h => handles(h, "RepeatCountResetEventHandler")));
            }
        }

        /// <summary>
        /// A defect image (roll map, defect queue) is the glow manager's offline view until the result
        /// windows are unfrozen; the live image shown meanwhile is the view then.
        /// </summary>
        [WpfFact]
        public void TheLiveViewHoldsADefectImageUntilUnfrozenThenShowsTheLiveImage()
        {
            using (var services = new RegisteredServices())
            {
                // A real GlowManagerService is used rather than a mock, so CurrentView shows what
                // the service actually keeps.
                var glow = services.Create(ServiceType.GlowManager, () => new TubeScan.Services.GlowManagerService());
                var main = AttachedWindow(services, new Mock<IQLinkConnectNotificationService>());
                var updater = (StrobeWindowUpdater)typeof(TubeScanMain).GetField("m_StrobeWindowUpdater", Private).GetValue(main);
                typeof(TubeScanMain).GetField("m_GlowManager", Private).SetValue(main, glow);
                // The inspection service is set after attaching, as an uninitialized object.
                typeof(TubeScanMain).GetField("m_InspectionService", Private).SetValue(main,
                    FormatterServices.GetUninitializedObject(typeof(Brilato.Core.InspectionService)));
                var defectImage = new ExclusiveNativeBuffer("defect", 8, 8);
                var live = new ExclusiveNativeBuffer("ring", 8, 8, true).CreateCircularSnapShot(0, 8);
                var repeat = new Mock<IRegisteredRepeat>();
                repeat.Setup(r => r.Snapshot).Returns(live);
                var result = new Mock<JalbeNix.ServiceRegistry.IInspectionResult>();
                result.Setup(r => r.RegisteredRepeat).Returns(repeat.Object);

                // The roll map image with WasteMask 1 is expected to become a defective view.
                updater.ShowRollmapImage(defectImage, null, null, new WasteInfo { WasteMask = 1 });
                updater.ShowDefectQueueImage(result.Object, new WasteInfo(), DefectSelectionAction.ResultViewAfterPosition);
                // The defect queue call above shows the live snapshot, yet the view keeps the roll
                // map image.
                Assert.Same(defectImage, glow.CurrentView.Background);
                Assert.True(glow.CurrentView.IsDefective);

                // Unfreezing must clear Frozen and make the live image shown meanwhile the
                // current, non-defective view.
                typeof(TubeScanMain).GetMethod("UnfreezeResultWindows", Private).Invoke(main, null);
                Assert.False(updater.Frozen);
                Assert.Same(live, glow.CurrentView.Background);
                Assert.False(glow.CurrentView.IsDefective);
            }
        }
    }
}
