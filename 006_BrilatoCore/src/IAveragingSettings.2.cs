/*
 * Exposes read-only averaging settings with change notification: enable flags, repeat count and
 * its bounds, morphology sizes, overlay and background colours, amplification, registration
 * precision and debug-image output; consumers listen to PropertyChanged for updates.
 */
using System.ComponentModel;
using System.Drawing;

namespace Brilato.Core {
  public interface IAveragingSettings : INotifyPropertyChanged {
    bool Active { get; }

    bool AutoDiscardReferenceRepeat { get; }

    bool AveragingMapAll { get; }

    Color BackgroundColor { get; }

    double DifferenceAmplificationFactor { get; }

    int DilationSize { get; }

    bool Enabled { get; }

    int ErosionSize { get; }

    bool GenerateAveragingDebugImages { get; }

    Color MaxOverlayColor { get; }

    int MaxRepeatCount { get; }

    Color MinOverlayColor { get; }

    int MinRepeatCount { get; }

    double RegistrationPrecision { get; }

    int RepeatCount { get; }
  }
}
