/*
 * Declares read-write flags for live-image mirroring and rotation, traversing-camera mirroring and
 * axis orientation, and encoder direction, plus a selected-settings key, with change notification.
 */
using System.ComponentModel;

namespace Brilato.Core
{
    public interface IWebViewingSettings : INotifyPropertyChanged
    {
        string SelectedSettingsKey { get; set; }

        bool InvertEncoderDirection { get; set; }

        bool MirrorLeftRight { get; set; }

        bool MirrorUpDown { get; set; }

        bool RotateLiveImage { get; set; }

        bool TraversingCameraMirrorLeftRight { get; set; }

        bool TraversingCameraMirrorUpDown { get; set; }

        bool TraversingCameraOppositeXOrientations { get; set; }

        bool TraversingCameraOppositeYOrientations { get; set; }
    }
}
