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
            // Its new roll ticket takes the repeat config from the settings the start registered.
            ((Brilato.Core.IWebViewingSettings)JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.WebViewing]).RotateLiveImage = true;
            var ticket = new TubeSystem.Objects.Orders.RollTicket(System.IO.Path.GetTempPath());
            JalbeNix.QLink.Services.IRollTicketExtensions.UpdateRepeatConfig(ticket);
            Assert.True(ticket.RepeatConfig.RotateLiveImage);
            SettingsIsolation.LeaveNoSettingsService();
        }
    }
}
