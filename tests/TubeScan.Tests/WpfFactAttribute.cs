using System;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// A test through the main window: TubeScanMain holds WPF windows, so it loads only where WPF runs
    /// (not under Mono); elsewhere the test is skipped.
    /// </summary>
    public sealed class WpfFactAttribute : FactAttribute
    {
        public WpfFactAttribute()
        {
            if (Type.GetType("System.Windows.Window, PresentationFramework") == null)
                Skip = "needs WPF: TubeScanMain holds WPF windows";
        }
    }
}
