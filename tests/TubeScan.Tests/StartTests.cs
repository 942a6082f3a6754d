using Xunit;

namespace TubeScan.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramRunsToTheEnd()
        {
            var production = Brilato.Core.tsProductionData.Instance;
            var main = typeof(TubeScan.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/NoSplash" } }));
            Assert.IsType<JalbeNix.WaitScreen.WaitScreenService>(JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.WaitScreens]);
            // The start sets up the production data as Core.ReInitFromDirectory does.
            Assert.NotNull(Brilato.Core.tsProductionData.Instance);
            Assert.NotSame(production, Brilato.Core.tsProductionData.Instance);
            Assert.NotNull(Brilato.Core.tsTCProductionData.Instance);
            SettingsIsolation.LeaveNoSettingsService();
        }
    }
}
