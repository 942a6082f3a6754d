using TubeContracts.Infrastructure;

namespace JalbeNix.WaitScreen.Facades
{
    internal class SplashScreenFake : IWaitScreen
    {
        public void Close()
        {
            //nothing to do
        }

        public void ReportProgress(string message)
        {
            //nothing to do
        }

        public void ShowAttentionMessage(string message)
        {
            //nothing to do
        }
    }
}
