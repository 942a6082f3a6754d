using System.ComponentModel;
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using Native;

namespace Brilato.Core
{

    public delegate void BoolSenderHandler(bool value);

    /// <summary>
    /// generate a defect
    /// </summary>
    public delegate void EmergencyGenerateDefectsHandler(int count);

    /// <summary>
    /// save many images
    /// </summary>
    public delegate void EmergencySaveImagesHandler(int count);

    public delegate void ReferenceImageChangedEventHandler(bool referenceImagePresent, ulong repeatNumber, double registrationQuality);

    public delegate void ReferenceImagePresentChangedEventHandler();


    public interface IGPUShader
    {
        #region ILayoutScreenComponentsDrawingService Members
        /// <summary>
        /// Layout all display elements on g8, preview, live, ce2, and defect images
        /// </summary>
        void LayoutImageComponents(bool isLiveViewEvent);
        #endregion

    }

    /// <summary>
    /// Per-camera line counters for one stripe.
    /// </summary>
    public struct CameraStripeData
    {
        public int AcquiredLines;
        public long AccumulatedLines;
        public int MasterCorrectionLines;
    }
    /// <summary>
    /// Pairs the data of both cameras with the larger correction and any error state.
    /// </summary>
    public struct CamerasStripeData
    {
        public CameraStripeData Cam1;
        public CameraStripeData Cam2;
        public int MaxCorrectionLines;
        public EmergencyError Error;
    }

    /// <summary>
    /// System Settings that stores the WebViewingSettings for multiple cameras
    /// </summary>
    public interface ISystemWebViewingSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets and sets the flag that enables/disables the webviewing of Cam1, Cam2
        /// </summary>
        bool AllowAlt1WebViewing { get; set; }

        /// <summary>
        /// Gets Settings of the camera
        /// </summary>
        IWebViewingSettings GetSettings(string name);
                
        /// <summary>
        /// Gets all WebViewingSettings of the cameras 
        /// </summary>
        System.Collections.Generic.IEnumerable<IWebViewingSettings> AllSettings { get; }
    }

    public interface InqCanny
    {
        /// <summary>
        /// Adds the detected edges into the edge image; the two temporary buffers are scratch space
        /// supplied by the caller.
        /// </summary>
        void AddDetectedCannyEdges(ExclusiveNativeBuffer aInputBuffer, ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer tempBuf1, ExclusiveNativeBuffer tempBuf2, Point offset = default(Point));
        /// <summary>
        /// Offset defaults to the origin when omitted.
        /// </summary>
        void DetectCannyEdges(ExclusiveNativeBuffer aInputBuffer, ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer aEdgeImageDWord, Point offset = default(Point));
    }
}
