/*
 * Wraps one wait screen by its ID behind IWaitScreen and forwards each call to the wait-screen
 * service fetched from the registry at construction. If that service is missing or of another
 * type, every call does nothing.
 */
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;

namespace JalbeNix.WaitScreen.Facades
{
    internal class SplashScreen : IWaitScreen
    {
        private readonly IWaitScreenService m_SplashSrv;

        public SplashScreen(int splashID)
        {
            m_SplashSrv = ServiceExtensions.Services[ServiceType.WaitScreens] as IWaitScreenService;
            this.ID = splashID;
        }

        public bool Finished { get; private set; }
        public int ID { get; private set; }

        public void Close()
        {
            // Finished is set even when no service was found, so any later call, including another
            // Close, does nothing.
            if (!Finished)
            {
                m_SplashSrv?.CloseWaitScreen(this.ID);
                this.Finished = true;
            }
        }

        public void ReportProgress(string message)
        {
            if (!Finished)
                m_SplashSrv?.ReportProgress(this.ID, message);
        }

        public void ShowAttentionMessage(string message)
        {
            if (!this.Finished)
                m_SplashSrv?.ShowAttentionMessage(this.ID, message);
        }
    }
}
