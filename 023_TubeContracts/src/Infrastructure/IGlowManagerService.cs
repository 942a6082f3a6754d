using System;
using System.Windows;
using TubeContracts.Helpers;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace TubeContracts.Infrastructure;

/// <summary>
/// Selects where the online image comes from.
/// </summary>
public enum OnlineSource
{
    Camera,
    Target
}

/// <summary>
/// One snapshot of a strobe with background, foreground and reference buffers.
/// </summary>
public interface IStrobeView
{
    // Indicates that a waste signal was received for this strobe.
    bool IsDefective { get; }

    // This is an arbitrary ID for the corresponding line in the background/foreground storage.
    // IDs are similar to a running image counter, but both (fore|back)ground use a separate ID set.
    int BackgroundID { get; }
    int ForegroundID { get; }
    /// <summary>
    /// ReferenceID identifies the line of the reference buffer.
    /// </summary>
    int ReferenceID { get;  }

    // Describes how defective it is. Empty if <see cref="IsDefective"/> == false.
    IWasteInfo DefectInfo { get; }

    // <returns>The image with defects burnt into it.</returns>
    IExclusiveNativeBuffer Background { get; }

    // <returns>The image with _only_ the defects burnt into it. </returns>
    IExclusiveNativeBuffer Foreground { get; }

    /// <summary>
    /// Reference image for comparison.
    /// </summary>
    IExclusiveNativeBuffer Reference { get; }

    // Used to calculate a "zoom" to the defect image of this strobe. May return a different
    // Span for - up- or downscaled images.
    int RegX { get; }
    /// <summary>
    /// Returns the display rectangle for the given view size and zoom mode.
    /// </summary>
    Rect GetZoomedRect(Size viewSize, ZoomMode mode);
    Rect UnzoomedRect { get; }
    /// <summary>
    /// Line that was processed for this view.
    /// </summary>
    long ProcessedLine { get; }
}

public delegate void ZoomChangedEventHandler(object sender,
                                             TypedEventArgs<System.Windows.Rect?>
                                                 zoomEventArgs);

/// <summary>
/// Flags; InspectedArea lies inside EnabledLanesArea.
/// </summary>
[Flags]
public enum ZoomMode
{
    None = 0x0000,
    SmallDefects = 0x0001,
    EnabledLanesArea = 0x0002, //all defect preserving rect
    InspectedArea = 0x0004, //subset of the former where camera data was found
    ManualZoom = 0x0008, //manual setting
    AllDefects = 0x0010 //cut waste on viewer
}

/// <summary>
/// Holds the online and offline defect view and its zoom.
/// </summary>
public interface IGlowManagerService
{
    event ZoomChangedEventHandler ManualZoomChanged;

    /// <summary>
    /// Raised to ask the user to confirm a defect manually.
    /// </summary>
    event Action ManualDefectConfirmationRequested;

    /// <summary>
    /// Size of the "screen" rectangle to display the image in.
    /// </summary>
    Size ViewSize { get; set; }

    /// <summary>
    /// LastDefectView keeps the last defective strobe while CurrentView moves on.
    /// </summary>
    IStrobeView CurrentView { get; }
    IStrobeView LastDefectView { get; }

    OnlineSource OnlineSource { get; set; }

    /// <summary>
    /// The ID/running number the next snapshot will have.
    /// </summary>
    int NextViewID { get; }

    /// <summary>
    /// You won't want to set this.
    /// </summary>
    Rect? ManualZoom { get; set; }

    bool PharmaFreeze { get; set; }

    bool WaitForManualDefectConfirmation { get; set; }

    /// <summary>
    /// Fits the zoom rectangle to the view within the reference rectangle.
    /// </summary>
    Rect OptimizeZoom(Rect refRect, Size viewSize, Rect zoomRect);

    void ResetOnlineImage();
    void SetOnlineImage(OnlineSource source, IInspectionResult repeat,
                        IExclusiveNativeBuffer background, IExclusiveNativeBuffer foreground,
                        int regX, IWasteInfo defectInfo);

    /// <summary>
    /// processed defaults to long.MaxValue; reference is optional.
    /// </summary>
    void StartOfflineImage(IExclusiveNativeBuffer background, IExclusiveNativeBuffer foreground, int regX, IWasteInfo defectInfo, IExclusiveNativeBuffer reference=null, long processed=long.MaxValue);

    /// <summary>
    /// Ends the view started by StartOfflineImage.
    /// </summary>
    void StopOfflineImage();
}
