using System.Windows.Forms;

namespace TubeScan
{
    /// <summary>
    /// Shown when the roll reached its maximum number of repeats: the operator resets the count or
    /// asks for the report, or the count resets by itself after the autoreset time (-1: never,
    /// 0: at once, else that many seconds).
    /// </summary>
    public class nqRepeatOverflowWindow : nqTotalCountWindow
    {
        private readonly Timer m_AutoresetTimer = new Timer();

        public nqRepeatOverflowWindow(int autoresetSeconds) : base(true)
        {
            Text = "Maximum number of repeats reached";
            MessageLabel.Text = autoresetSeconds > 0
                ? $"The repeat count resets in {autoresetSeconds} s."
                : "Please reset the repeat count.";
            if (autoresetSeconds >= 0)
            {
                // The timer's least interval is 1 ms: 0 resets on the first tick.
                m_AutoresetTimer.Interval = System.Math.Max(1, autoresetSeconds * 1000);
                m_AutoresetTimer.Tick += (s, e) =>
                {
                    m_AutoresetTimer.Stop();
                    Reset(false);
                };
                Shown += (s, e) => m_AutoresetTimer.Start();
            }
            FormClosed += (s, e) => m_AutoresetTimer.Dispose();
        }
    }
}
