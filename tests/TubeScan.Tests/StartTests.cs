using Xunit;

namespace TubeScan.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramRunsToTheEnd()
        {
            var main = typeof(TubeScan.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/NoSplash" } }));
            Assert.IsType<JalbeNix.WaitScreen.WaitScreenService>(JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.WaitScreens]);
            SettingsIsolation.LeaveNoSettingsService();
        }
    }
}
