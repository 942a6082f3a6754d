/*
 * Declares a recorder with stand-by for an image size, per-image recording and stop, plus a
 * two-value recording mode enum.
 */
using System.Drawing;
using Brilato.Core.ImageProcessing;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.Film {
  interface IRecorder {
    void StandBy(Size imageSize );

    void Record(Image image);

    void Stop();
  }

  public enum RecordingMode {
    RawFilm,
    ImageFiles,
  };
}
