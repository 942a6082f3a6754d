using System;
using System.Reflection;
using System.Runtime.Serialization;
using JalbeNix.ServiceRegistry;
using Moq;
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
            services.Add(new Mock<IDistortionUIService>(), ServiceType.DistortionUI);
            services.Add(connect, ServiceType.QLinkConnect);
            var main = (TubeScanMain)FormatterServices.GetUninitializedObject(typeof(TubeScanMain));
            typeof(TubeScanMain).GetMethod("AttachServiceUIHandler", Private).Invoke(main, null);
            return main;
        }

        [WpfFact]
        public void QLinkConnectsSpliceStateRepeatAndCounterResetRequestsGoToTheWindowsHandlers()
        {
            using (var services = new RegisteredServices())
            {
                var connect = new Mock<IQLinkConnectNotificationService>();
                var main = AttachedWindow(services, connect);

                Func<Delegate, string, bool> handles = (handler, name) => handler.Target == main && handler.Method.Name == name;
                connect.VerifyAdd(c => c.SpliceRequest += It.Is<Action>(h => handles(h, "OnSpliceRequested")));
                connect.VerifyAdd(c => c.SystemStateRequest += It.Is<Action<SystemStates>>(h => handles(h, "OnSystemStateChangeRequested")));
                connect.VerifyAdd(c => c.RepeatConfigurationChangeRequest += It.Is<Action<double, int, double, double, double[]>>(h => handles(h, "OnRepeatConfigurationChangeRequest")));
                connect.VerifyAdd(c => c.ResetRoll += It.Is<Func<bool, bool, bool>>(h => handles(h, "RepeatCountResetEventHandler")));
            }
        }
    }
}
