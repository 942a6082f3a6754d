using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Native;

namespace TubeScan
{
    /// <summary>
    /// Shows the live average image of the inspection (RepeatInspection.ShowLiveAverage: the
    /// averaged channel and the part of it in use). The window is kept and hidden, not closed.
    /// </summary>
    public partial class LiveAverageWindowWPF : Window
    {
        public LiveAverageWindowWPF()
        {
            InitializeComponent();
        }

        /// <summary>Copies the part in use of the buffer (gray or BGRA) into the window and shows it.</summary>
        public void ShowAverageImage(ExclusiveNativeBuffer buffer, int columnsInUse, int rowsInUse)
        {
            var format = buffer.BytesPerPixel == 1 ? PixelFormats.Gray8 : PixelFormats.Bgr32;
            AverageImage.Source = BitmapSource.Create(columnsInUse, rowsInUse, 96, 96, format, null,
                buffer.MemoryPtr, buffer.Stride * rowsInUse, buffer.Stride);
            Show();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
