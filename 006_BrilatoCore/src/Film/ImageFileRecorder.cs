/*
 * IRecorder that saves each image as a numbered PNG in a new timestamped folder under the
 * recordings path. Images are rotated 180° first when the web viewing setting asks for it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using AuxiliaryFunctions.IO;
using Brilato.Core.ImageProcessing;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

namespace Brilato.Core.Film
{
    internal class ImageFileRecorder : IRecorder
    {
        private string directory;
        private int counter = 0;

        public void Record(Brilato.Core.ImageProcessing.Image image)
        {
            if (WebViewingSetting.RotateLiveImage)
            {
                image.Rotate180();
            }

            // Numbers start at 0001 for each film, because Stop resets the counter.
            image.Save(Path.Combine(directory, $"LiveImage_{++counter:0000}.png"));
        }

        public void StandBy(Size imageSize)
        {
            directory = GetDirectory;

            // The timestamp has one-second resolution, so this repeats until it names a folder
            // that does not yet exist.
            while (Directory.Exists(directory))
            {
                directory = GetDirectory;
            }

            Directory.CreateDirectory(directory);
        }

        public void Stop()
        {
            counter = 0;
        }

        private static string GetDirectory => Path.Combine(Directories.PathRecordings, FilmMaker.TimeStamp);

        private static IWebViewingSettings WebViewingSetting => ServiceExtensions.Settings[SettingsType.WebViewing] as IWebViewingSettings;
    }
}
