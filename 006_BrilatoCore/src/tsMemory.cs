/*
 * Holds one shared set of preallocated native image buffers for inspection, sized from the stripe
 * image dimensions, the recipe's subsampling and repeat settings, and the EagleView traversing
 * camera settings. ReinitMainMemory is the entry point. It compares the requested sizes with the
 * live Instance and, when a rebuild is needed, disposes the old object, forces a full garbage
 * collection and constructs a new one. That constructor records the sizes and calls
 * InternalCreateBuffers to allocate every buffer. Several buffer groups come in primary and shadow
 * pairs; the Toggle methods swap which physical buffer each property returns, and the Ready flags
 * record that a swap happened until ResetShadowBuffers clears them. Rewinder buffers are allocated
 * separately through CreateRewinderImageBuffers, but DestroyBuffers releases them along with
 * everything else.
 */
using AuxiliaryFunctions;
using NLog;
using JalbeNix;
using JalbeNix.ServiceRegistry;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TubeContracts.Configuration;
using TubeContracts.Configuration.EagleView;
using TubeInterop;

namespace Brilato.Core
{
    public class tsMemory : IDisposable
    {
        /// <summary>
        /// ReinitMainMemory replaces this with a new object whenever it rebuilds, so callers should
        /// read it again after that call rather than keep an older reference.
        /// </summary>
        public static tsMemory Instance;

        /// <summary>
        /// Full-width buffer whose height is RepeatsInReferenceImage times the offset stripe
        /// height; see InternalCreateBuffers for a worked size.
        /// </summary>
        public Native.ExclusiveNativeBuffer mSnapshot = null;
        public Native.ExclusiveNativeBuffer mReferenceClone = null;
        public Native.ExclusiveNativeBuffer mReferenceCloneCopy = null;
        /// <summary>
        /// Private, unlike its neighbours, and allocated at plain aWidth x aHeight without the
        /// 102-row offset that most stripe-sized buffers get.
        /// </summary>
        Native.ExclusiveNativeBuffer mReferenceWithoutExtraLines = null;
        /// <summary>
        /// Full width, but its height is the
        /// maxDistanceBetweenTraversingCameraImages_StripeCameraLines argument rather than the
        /// stripe height.
        /// </summary>
        public Native.ExclusiveNativeBuffer mReferenceImageSequence = null;
        public Native.ExclusiveNativeBuffer mReferenceAveragingCloneDownsampled = null;

        /// <summary>
        /// Allocated at the subsampled width and offset height, whatever the subsampling flag says.
        /// </summary>
        public Native.ExclusiveNativeBuffer mCurrentLiveImageCopy = null;
        /// <summary>
        /// Null unless subsampling was enabled when the buffers were allocated; ReinitMainMemory
        /// checks this field to detect that a rebuild is needed.
        /// </summary>
        public Native.ExclusiveNativeBuffer mCurrentLiveImageDownsampled = null;

        public Native.ExclusiveNativeBuffer mRollMapDefectReferenceBuffer = null;
        Native.ExclusiveNativeBuffer mRollMapDefectReferenceWithMaskBuffer = null;
        public Native.ExclusiveNativeBuffer mRollMapDefectImageBuffer = null;
        public Native.ExclusiveNativeBuffer mRollMapDefectMaskBuffer = null;

        /// <summary>
        /// InternalCreateBuffers does not create this; it stays null until
        /// CreateRewinderImageBuffers runs.
        /// </summary>
        public RewinderImageBuffer mRewinderBuffers = null;

        public Native.ExclusiveNativeBuffer StripedBitmapRingBuffer = null;

        /// <summary>
        /// One buffer per expected stripe camera, indexed by camera number; the shadow array is
        /// built with the same length and sizes.
        /// </summary>
        public Native.ExclusiveNativeBuffer[] WhiteBalanceBuffer = null;
        public Native.ExclusiveNativeBuffer[] WhiteBalanceShadowBuffer = null;

        Native.ExclusiveNativeBuffer mInspectionZones = null;
        Native.ExclusiveNativeBuffer mInspectionZonesShadow = null;
        Native.ExclusiveNativeBuffer mPrimaryInspectionZonesByte = null;
        Native.ExclusiveNativeBuffer mPrimaryInspectionZonesByteShadow = null;
        /// <summary>
        /// Selects the primary buffer of each inspection zone pair: false makes the non-shadow m
        /// fields primary, true makes the Shadow fields primary.
        /// </summary>
        bool UseShadowBufferInspectionZones = false;
        public Native.ExclusiveNativeBuffer mZoneDataTempBuffer1 = null;
        public Native.ExclusiveNativeBuffer mZoneEditingContourByteBuffer = null;
        public Native.ExclusiveNativeBuffer mZoneEditingMagicWandByteBuffer = null;
        public Native.ExclusiveNativeBuffer mZoneEditingMagicWandPostProcessingByteBuffer = null;
        public Native.ExclusiveNativeBuffer mZoneEditingMagicWandFloodBoundsByteBuffer = null;
        public Native.ExclusiveNativeBuffer mZoneEditingExtractedLabelByteBuffer = null;
        public Native.ExclusiveNativeBuffer mZoneEditingEdgesByteBuffer = null;

        public Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGBTmp = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGBTmp = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGBTmp1 = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGBTmp1 = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mAvgLiveGrRGB = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMinLiveGrRGB = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxLiveGrRGB = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMinLiveGrRGBTmp = null;
        public Native.ExclusiveNativeBufferGrRGBTuple mMaxLiveGrRGBTmp = null;
        /// <summary>
        /// Same role as UseShadowBufferInspectionZones, but for the feature map and reference tuple
        /// group; one flag switches the whole group together.
        /// </summary>
        bool mUseShadowBufferMinMax = false;
        Native.ExclusiveNativeBufferGrRGBTuple mAvgRefGrRGB = null;
        Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGB = null;
        Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGB = null;
        Native.ExclusiveNativeBuffer mFeatureMapByte = null;
        Native.ExclusiveNativeBuffer mFeatureMapDWord = null;
        Native.ExclusiveNativeBufferGrRGBTuple mAvgRefGrRGBShadow = null;
        Native.ExclusiveNativeBufferGrRGBTuple mMinRefGrRGBShadow = null;
        Native.ExclusiveNativeBufferGrRGBTuple mMaxRefGrRGBShadow = null;
        Native.ExclusiveNativeBuffer mFeatureMapByteShadow = null;
        Native.ExclusiveNativeBuffer mFeatureMapDWordShadow = null;
        Native.ExclusiveNativeBuffer mFeatureMapByteDownsampled = null;
        Native.ExclusiveNativeBuffer mFeatureMapByteShadowDownsampled = null;

        public Native.ExclusiveNativeBuffer mBufferTmp1 = null;

        public Native.ExclusiveNativeBuffer mDefect = null;
        public Native.ExclusiveNativeBuffer mDefectPrepared = null;

        public Native.ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOffImage = null;
        public Native.ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOnImage = null;
        /// <summary>
        /// Built in the same pass count as TraversingCameraImages, so the two arrays always have
        /// equal length.
        /// </summary>
        public ReaderWriterLockSlim[] TraversingCameraImageReaderWriterLockSlims = null;
        public Native.ExclusiveNativeBuffer[] TraversingCameraImages = null;
        public Native.ExclusiveNativeBuffer TraversingCameraReferenceImage = null;
        /// <summary>
        /// Plain object for lock statements; each new instance gets its own, so a rebuild also
        /// replaces the lock object.
        /// </summary>
        public object TraversingCameraReferenceImageLock { get; } = new object();
        /// <summary>
        /// Size record of the current allocation; ReinitMainMemory reads these through the Current
        /// properties to decide whether the buffers are still big enough.
        /// </summary>
        int currentWidth;
        int currentHeight;
        int currentNumberOfCameras;
        int currentStripeWidthPerCamera;
        int currentCameraSensorHeightOfStripeCameras;
        int currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines;
        int currentTraversingCameraImageWidth;
        int currentTraversingCameraImageHeight;

        /// <summary>
        /// Obsolete, please try to use the static constructor. I.e. don't instantiate this class outside of <see cref="ReinitMainMemory(int, int, int, int, int, int, int)"/>
        /// Wrong usage in many cases is detected, i.e. create new memory buffers without disposing old buffers. Currently uses some internal fixes. It the next release this method will
        /// be protected or private.
        /// </summary>
        [Obsolete("Wrong usage in many cases is detected, i.e. create new memory buffers without disposing old buffers. " +
            "Currently uses some internal fixes."
            + " It the next release this method will be protected or private.", false)]
        public tsMemory() { }

        /// <summary>
        /// Manages sizes and lifetime.
        /// </summary>
        public static void ReinitMainMemory(int aRequiredWidth, int aRequiredHeight, int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera
            , int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength)
        {
            // Traversing image size comes from the EagleView settings, not from the parameters, so
            // a change in those settings alone can trigger a rebuild on the next call.
            int traversingCameraImageWidth = m_EagleViewSettings.ImageWidth;
            int traversingCameraImageHeight = m_EagleViewSettings.ImageHeight;

            bool needToReinitMemory;
            // On the first call there is nothing to compare against, so memory is always
            // allocated.
            if (Instance == null)
            {
                needToReinitMemory = true;
            }
            else
            {
                // Stripe sizes only ever grow. Smaller requests keep the existing larger buffers.
                // The traversing image count, width and height must match exactly, so any change
                // there, up or down, forces a rebuild. Example: current width 8192 and a request
                // for 4096 reuses memory, but a current count of 4 and a request for 3
                // reallocates. A recipe that enables subsampling also rebuilds memory that was
                // allocated without the downsampled buffers.
                needToReinitMemory = (Instance.CurrentWidth < aRequiredWidth || Instance.CurrentHeight < aRequiredHeight
                    || Instance.CurrentNumberOfCameras < aNumberOfStripeCamerasExpected || Instance.CurrentStripeWidthPerCamera < aStripeWidthPerCamera
                    || Instance.CurrentCameraSensorHeightOfStripeCameras < aCameraSensorHeightOfStripeCameras
                    || Instance.CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines
                    || Instance.CurrentTraversingCameraImagesLength != traversingCameraImagesLength
                    || Instance.CurrentTraversingCameraImageWidth != traversingCameraImageWidth || Instance.CurrentTraversingCameraImageHeight != traversingCameraImageHeight
                    || (m_InspectionSettings.SubsamplingIsEnabled && Instance.mCurrentLiveImageDownsampled == null));
                if (needToReinitMemory)
                {
                    //We have to dispose the MainMemory buffers before reinit!! They are non-owning pointers!
                    Termination.SafeDispose(ref Instance);
                    // Collect, wait for finalizers, then collect again: the second pass reclaims
                    // objects whose finalizers only ran during the wait.
                    GC.Collect();
                    //We need to force finalizers to terminate and clear all resources.
                    //This will prevent out of memory errors when reallocating.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }
            // Reached with the flag true either on the first call or after the old instance was
            // disposed above. The new object is sized from the request alone, not from the larger
            // of old and new. Example: with current 8192 x 4000, a request for 4096 x 5000
            // rebuilds because the height grew, and the new width becomes 4096.
            if (needToReinitMemory)
            {
                Instance = new tsMemory(aRequiredWidth, aRequiredHeight, aNumberOfStripeCamerasExpected, aStripeWidthPerCamera
                    , aCameraSensorHeightOfStripeCameras, maxDistanceBetweenTraversingCameraImages_StripeCameraLines, traversingCameraImagesLength
                    , traversingCameraImageWidth, traversingCameraImageHeight);
            }
        }

        /// <summary>
        /// Create buffers according dimensions from PC config.
        /// </summary>
        public tsMemory(int aWidth, int aHeight, int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera
            , int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength
            , int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            // Width and height are stored exactly as given, so they can shrink across a rebuild.
            this.currentWidth = aWidth;
            this.currentHeight = aHeight;

            // All fields are still zero on a new object, so each comparison picks the argument
            // whenever it is positive. Example: 3 expected cameras gives 0 < 3, so 3 is stored; 0
            // or a negative count leaves 0 stored.
            this.currentNumberOfCameras = this.currentNumberOfCameras < aNumberOfStripeCamerasExpected ? aNumberOfStripeCamerasExpected : this.currentNumberOfCameras;
            this.currentStripeWidthPerCamera = this.currentStripeWidthPerCamera < aStripeWidthPerCamera ? aStripeWidthPerCamera : this.currentStripeWidthPerCamera;
            this.currentCameraSensorHeightOfStripeCameras = this.currentCameraSensorHeightOfStripeCameras < aCameraSensorHeightOfStripeCameras ? aCameraSensorHeightOfStripeCameras : this.currentCameraSensorHeightOfStripeCameras;
            if (this.currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines)
            {
                this.currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines = maxDistanceBetweenTraversingCameraImages_StripeCameraLines;
            }

            // Traversing sizes are stored exactly. The traversing image count is not stored;
            // CurrentTraversingCameraImagesLength reads it back from the array length.
            this.currentTraversingCameraImageWidth = traversingCameraImageWidth;
            this.currentTraversingCameraImageHeight = traversingCameraImageHeight;

            // Allocation takes the raw arguments, so for positive inputs the buffer sizes and the
            // Current values agree.
            InternalCreateBuffers(this.currentWidth, this.currentHeight, aNumberOfStripeCamerasExpected, aStripeWidthPerCamera
                , aCameraSensorHeightOfStripeCameras, maxDistanceBetweenTraversingCameraImages_StripeCameraLines, traversingCameraImagesLength
                , traversingCameraImageWidth, traversingCameraImageHeight);
        }

        /// <summary>
        /// Set by ToggleInspectionZonesBuffer and cleared only by ResetShadowBuffers; it records
        /// that a toggle happened, not which buffer is primary.
        /// </summary>
        public bool InspectionZonesBufferReady { get; private set; }
        /// <summary>
        /// Swaps the roles of the zone buffers without copying any data, so whatever was written
        /// through InspectionZonesShadow becomes readable through InspectionZones.
        /// </summary>
        public void ToggleInspectionZonesBuffer()
        {
            UseShadowBufferInspectionZones = !UseShadowBufferInspectionZones;
            InspectionZonesBufferReady = true;
        }
        /// <summary>
        /// Each primary and shadow property pair resolves to two different, separately allocated
        /// fields. Writes through the shadow property therefore never land in the buffer the
        /// primary property returns until the next toggle.
        /// </summary>
        public Native.ExclusiveNativeBuffer InspectionZones => UseShadowBufferInspectionZones == false ? mInspectionZones : mInspectionZonesShadow;
        public Native.ExclusiveNativeBuffer InspectionZonesShadow => UseShadowBufferInspectionZones == true ? mInspectionZones : mInspectionZonesShadow;
        public Native.ExclusiveNativeBuffer PrimaryInspectionZonesByte => UseShadowBufferInspectionZones == false ? mPrimaryInspectionZonesByte : mPrimaryInspectionZonesByteShadow;
        public Native.ExclusiveNativeBuffer PrimaryInspectionZonesShadowByte => UseShadowBufferInspectionZones == true ? mPrimaryInspectionZonesByte : mPrimaryInspectionZonesByteShadow;


        #region Min/Max shadow buffers
        /// <summary>
        /// Read-only view of the selector; only ToggleMinMaxBuffer changes it.
        /// </summary>
        public bool UseShadowBufferMinMax { get { return mUseShadowBufferMinMax; } }
        /// <summary>
        /// One flip switches the byte and DWord feature maps, their downsampled variants, and the
        /// Avg, Min and Max reference tuples at the same time, so they always stay on the same
        /// side.
        /// </summary>
        public void ToggleMinMaxBuffer()
        {
            mUseShadowBufferMinMax = !mUseShadowBufferMinMax;
            MinMaxBufferReady = true;
        }
        public bool MinMaxBufferReady { get; private set; }
        public Native.ExclusiveNativeBuffer FeatureMapByte => mUseShadowBufferMinMax == false ? mFeatureMapByte : mFeatureMapByteShadow;
        public Native.ExclusiveNativeBuffer FeatureMapDWord => mUseShadowBufferMinMax == false ? mFeatureMapDWord : mFeatureMapDWordShadow;
        /// <summary>
        /// With subsampling off, this falls back to the full-size FeatureMapByte on the same side.
        /// The recipe flag is read on every call, not only at allocation time.
        /// </summary>
        public Native.ExclusiveNativeBuffer FeatureMapByteDownsampled => m_InspectionSettings.SubsamplingIsEnabled == false ? FeatureMapByte : (mUseShadowBufferMinMax == false ? mFeatureMapByteDownsampled : mFeatureMapByteShadowDownsampled);
        public Native.ExclusiveNativeBufferGrRGBTuple AvgRefGrRGB => mUseShadowBufferMinMax == false ? mAvgRefGrRGB : mAvgRefGrRGBShadow;
        public Native.ExclusiveNativeBufferGrRGBTuple MinRefGrRGB => mUseShadowBufferMinMax == false ? mMinRefGrRGB : mMinRefGrRGBShadow;
        public Native.ExclusiveNativeBufferGrRGBTuple MaxRefGrRGB => mUseShadowBufferMinMax == false ? mMaxRefGrRGB : mMaxRefGrRGBShadow;
        /// <summary>
        /// The shadow properties mirror the primary ones with the condition inverted, so each
        /// returns the field its primary counterpart does not.
        /// </summary>
        public Native.ExclusiveNativeBuffer FeatureMapByteShadow => mUseShadowBufferMinMax == true ? mFeatureMapByte : mFeatureMapByteShadow;
        public Native.ExclusiveNativeBuffer FeatureMapDWordShadow => mUseShadowBufferMinMax == true ? mFeatureMapDWord : mFeatureMapDWordShadow;
        /// <summary>
        /// Same fallback as FeatureMapByteDownsampled: with subsampling off it returns the
        /// full-size shadow byte map.
        /// </summary>
        public Native.ExclusiveNativeBuffer FeatureMapByteShadowDownsampled => m_InspectionSettings.SubsamplingIsEnabled == false ? FeatureMapByteShadow : (mUseShadowBufferMinMax == true ? mFeatureMapByteDownsampled : mFeatureMapByteShadowDownsampled);
        public Native.ExclusiveNativeBufferGrRGBTuple AvgRefGrRGBShadow => mUseShadowBufferMinMax == true ? mAvgRefGrRGB : mAvgRefGrRGBShadow;
        public Native.ExclusiveNativeBufferGrRGBTuple MinRefGrRGBShadow => mUseShadowBufferMinMax == true ? mMinRefGrRGB : mMinRefGrRGBShadow;
        public Native.ExclusiveNativeBufferGrRGBTuple MaxRefGrRGBShadow => mUseShadowBufferMinMax == true ? mMaxRefGrRGB : mMaxRefGrRGBShadow;
        #endregion

        /// <summary>
        /// Clears both ready flags but leaves the primary and shadow selection unchanged, so the
        /// next toggle swaps relative to the current roles.
        /// </summary>
        public void ResetShadowBuffers()
        {
            MinMaxBufferReady = false;
            InspectionZonesBufferReady = false;
        }

        #region IDisposable Support
        /// <summary>
        /// Public dispose path; all native buffers are freed through DestroyBuffers here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Removes the object from the finalization queue once its buffers have been released.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases every buffer field and array element. It is virtual so a derived class can
        /// extend it.
        /// </summary>
        protected virtual void DestroyBuffers()
        {
            #region dispose native buffers
            // The downsampled buffers exist only if subsampling was enabled at allocation time.
            // This check looks at the buffers themselves, so it does not depend on the recipe flag
            // at dispose time.
            if (mCurrentLiveImageDownsampled != null || mFeatureMapByteDownsampled != null
                || mFeatureMapByteShadowDownsampled != null || mReferenceAveragingCloneDownsampled != null)
            {
                Termination.SafeDispose(ref mCurrentLiveImageDownsampled);
                Termination.SafeDispose(ref mFeatureMapByteDownsampled);
                Termination.SafeDispose(ref mFeatureMapByteShadowDownsampled);
                Termination.SafeDispose(ref mReferenceAveragingCloneDownsampled);
            }

            // Fields are passed by reference so that SafeDispose can act on the field itself
            // rather than on a copy.
            Termination.SafeDispose(ref mSnapshot);
            Termination.SafeDispose(ref mReferenceClone);
            Termination.SafeDispose(ref mReferenceCloneCopy);
            Termination.SafeDispose(ref mReferenceWithoutExtraLines);
            Termination.SafeDispose(ref mReferenceImageSequence);
            Termination.SafeDispose(ref mCurrentLiveImageCopy);
            Termination.SafeDispose(ref StripedBitmapRingBuffer);

            // Arrays are checked for null because the parameterless constructor leaves them unset.
            // Each element is disposed through its own array slot by reference.
            if (WhiteBalanceBuffer != null)
            {
                for (int i = 0; i < WhiteBalanceBuffer.Length; i++)
                {
                    Termination.SafeDispose(ref WhiteBalanceBuffer[i]);
                }
            }

            if (WhiteBalanceShadowBuffer != null)
            {
                for (int i = 0; i < WhiteBalanceShadowBuffer.Length; i++)
                {
                    Termination.SafeDispose(ref WhiteBalanceShadowBuffer[i]);
                }
            }

            Termination.SafeDispose(ref mFeatureMapByte);
            Termination.SafeDispose(ref mFeatureMapByteShadow);
            Termination.SafeDispose(ref mFeatureMapDWord);
            Termination.SafeDispose(ref mFeatureMapDWordShadow);

            Termination.SafeDispose(ref mRollMapDefectReferenceBuffer);
            Termination.SafeDispose(ref mRollMapDefectReferenceWithMaskBuffer);
            Termination.SafeDispose(ref mRollMapDefectImageBuffer);
            Termination.SafeDispose(ref mRollMapDefectMaskBuffer);

            // Rewinder buffers are released here even though InternalCreateBuffers never creates
            // them; SafeDispose receives the field even when it is null.
            Termination.SafeDispose(ref mRewinderBuffers);
            #region actually managed buffers, removes the corresponding native buffer here and transition to #region managed buffers
            Termination.SafeDispose(ref mInspectionZones);
            Termination.SafeDispose(ref mInspectionZonesShadow);
            Termination.SafeDispose(ref mPrimaryInspectionZonesByte);
            Termination.SafeDispose(ref mPrimaryInspectionZonesByteShadow);

            Termination.SafeDispose(ref mZoneDataTempBuffer1);
            Termination.SafeDispose(ref mZoneEditingContourByteBuffer);
            Termination.SafeDispose(ref mZoneEditingExtractedLabelByteBuffer);
            Termination.SafeDispose(ref mZoneEditingEdgesByteBuffer);
            Termination.SafeDispose(ref mZoneEditingMagicWandByteBuffer);
            Termination.SafeDispose(ref mZoneEditingMagicWandPostProcessingByteBuffer);
            Termination.SafeDispose(ref mZoneEditingMagicWandFloodBoundsByteBuffer);

            Termination.SafeDispose(ref mMinRefGrRGBTmp);
            Termination.SafeDispose(ref mMaxRefGrRGBTmp);
            Termination.SafeDispose(ref mMinRefGrRGBTmp1);
            Termination.SafeDispose(ref mMaxRefGrRGBTmp1);
            Termination.SafeDispose(ref mAvgRefGrRGB);
            Termination.SafeDispose(ref mMinRefGrRGB);
            Termination.SafeDispose(ref mMaxRefGrRGB);
            Termination.SafeDispose(ref mAvgRefGrRGBShadow);
            Termination.SafeDispose(ref mMinRefGrRGBShadow);
            Termination.SafeDispose(ref mMaxRefGrRGBShadow);
            Termination.SafeDispose(ref mAvgLiveGrRGB);
            Termination.SafeDispose(ref mMinLiveGrRGB);
            Termination.SafeDispose(ref mMaxLiveGrRGB);
            Termination.SafeDispose(ref mMinLiveGrRGBTmp);
            Termination.SafeDispose(ref mMaxLiveGrRGBTmp);
            #endregion

            Termination.SafeDispose(ref mBufferTmp1);
            Termination.SafeDispose(ref mDefect);
            Termination.SafeDispose(ref mDefectPrepared);

            // ReaderWriterLockSlim is IDisposable, so each lock is released alongside the image
            // buffers.
            if (TraversingCameraImageReaderWriterLockSlims != null)
            {
                for (int i = 0; i < TraversingCameraImageReaderWriterLockSlims.Length; i++)
                {
                    Termination.SafeDispose(ref TraversingCameraImageReaderWriterLockSlims[i]);
                }
            }
            if (TraversingCameraImages != null)
            {
                for (int i = 0; i < TraversingCameraImages.Length; i++)
                {
                    Termination.SafeDispose(ref TraversingCameraImages[i]);
                }
            }
            Termination.SafeDispose(ref TraversingCameraReferenceImage);
            #endregion
        }
        /// <summary>
        /// Only the disposing path frees buffers. The finalizer passes false and returns
        /// immediately, so the buffers of an instance that is never disposed are not released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            DestroyBuffers();
        }
        /// <summary>
        /// Finalizer path; through Dispose(false) it frees nothing.
        /// </summary>
        ~tsMemory()
        {
            Dispose(false);
        }
        #endregion

        #region parameter access
        /// <summary>
        /// These values feed the grow-only comparison in ReinitMainMemory.
        /// </summary>
        public int CurrentWidth => this.currentWidth;

        public int CurrentHeight => this.currentHeight;

        public int CurrentNumberOfCameras => this.currentNumberOfCameras;

        public int CurrentStripeWidthPerCamera => this.currentStripeWidthPerCamera;

        public int CurrentCameraSensorHeightOfStripeCameras => this.currentCameraSensorHeightOfStripeCameras;

        public int CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines => this.currentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines;

        /// <summary>
        /// Returns -1 when the array was never created. That differs from any requested count of
        /// zero or more, so ReinitMainMemory rebuilds in that case.
        /// </summary>
        public int CurrentTraversingCameraImagesLength => TraversingCameraImages == null ? -1 : TraversingCameraImages.Length;

        public int CurrentTraversingCameraImageWidth => this.currentTraversingCameraImageWidth;

        public int CurrentTraversingCameraImageHeight => this.currentTraversingCameraImageHeight;
        #endregion

        /// <summary>
        /// Allocates every buffer from the given sizes and the current recipe and EagleView
        /// settings, assigning each field in turn; it expects all fields to be unallocated.
        /// </summary>
        protected void InternalCreateBuffers(int aWidth, int aHeight, int aNumberOfCameras, int aStripeWidthPerCamera
            , int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength
            , int traversingCameraImageWidth, int traversingCameraImageHeight)
        {
            /* NOTE: The calculations for the defect detector allocate frequently.
             * Thus they need to underneath following memory pool limits:
             * < 85000: Small object heap - WINDOWS ALLOCATED
             * < 1048576: Medium object heap - WINDOWS ALLOCATED
             * > 1048576 Large object heap - .NET ALLOCATED
             * 
             * This offset bypasses the 55k rows issue where the H350 ruber isn't detected (previously causing a false "ruber off" detection event).
             * This offset will turn off ruber detection for rolls wider than 55k RS lines... ~119.3&" wide for a H150 product.
             * H1000 version would be a 114.2" wide limit.
             * 
             * The viability isn't great on H350 because we can't swap cameras and each sensor is quite wide.
             * In the future if we swap to a 5mm lense, we aren't using the same 10um sensor and could run into issues as well...
             * ...but this would be the case with or without this offset.
             */
            int heightOffset = aHeight + 102;

            // The factors are read even with subsampling disabled, because the reference clone,
            // live copy, zone, tuple, DWord and defect buffers are always sized from them. A
            // factor of zero throws DivideByZeroException.
            int subsamplingWidth = m_InspectionSettings.SubsamplingHorizontal;
            int subsamplingHeight = m_InspectionSettings.SubsamplingVertical;

            // Integer division truncates. Example: width 8190 with factor 4 gives 2047 columns;
            // height 4000 with factor 2 gives 2000 rows, which becomes 2102 with the offset.
            int subImageWidth = aWidth / subsamplingWidth;
            int subImageHeight = aHeight / subsamplingHeight;
            int subImageHeightOffset = subImageHeight + 102;

            // The downsampled group is created only here. DestroyBuffers and ReinitMainMemory test
            // these fields for null rather than reading the flag again.
            if (m_InspectionSettings.SubsamplingIsEnabled)
            {
                // Live and averaging buffers hold RepeatsInReferenceImage times the offset height.
                // Example: 2 repeats of 2102 rows gives 4204 rows.
                mCurrentLiveImageDownsampled = new Native.ExclusiveNativeBuffer("mCurrentLiveImageDownsampled", subImageWidth, m_InspectionSettings.RepeatsInReferenceImage * subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
                mFeatureMapByteDownsampled = new Native.ExclusiveNativeBuffer("mFeatureMapByteDownsampled", subImageWidth, subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
                mFeatureMapByteShadowDownsampled = new Native.ExclusiveNativeBuffer("mFeatureMapByteShadowDownsampled", subImageWidth, subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
                mReferenceAveragingCloneDownsampled = new Native.ExclusiveNativeBuffer("mReferenceAveragingCloneDownsampled", subImageWidth, m_InspectionSettings.RepeatsInReferenceImage * subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            }

            // Full resolution. Example: width 8192, height 4000 and 2 repeats give 8192 x 8204 =
            // 67,207,168 pixels.
            mSnapshot = new Native.ExclusiveNativeBuffer("mSnapshot", aWidth, m_InspectionSettings.RepeatsInReferenceImage * heightOffset,
                bpp: 4, storeAsGray: false, storeAsSingle: false);

            mReferenceClone = new Native.ExclusiveNativeBuffer("mReferenceClone", subImageWidth, m_InspectionSettings.RepeatsInReferenceImage * subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mReferenceCloneCopy = new Native.ExclusiveNativeBuffer("mReferenceCloneCopy", subImageWidth, m_InspectionSettings.RepeatsInReferenceImage * subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            // Full size with no row offset, unlike the other full-width buffers.
            mReferenceWithoutExtraLines = new Native.ExclusiveNativeBuffer("mReferenceWithoutExtraLines", aWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);

            // Full width; its height is the traversing-image line distance passed in, not the
            // stripe height.
            mReferenceImageSequence = new Native.ExclusiveNativeBuffer("mReferenceImageSequence", aWidth, maxDistanceBetweenTraversingCameraImages_StripeCameraLines, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mCurrentLiveImageCopy = new Native.ExclusiveNativeBuffer("mCurrentLiveImageCopy", subImageWidth, subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);

            // The line count comes from the recipe and is cast to int. This is the only call here
            // that uses positional arguments instead of the named form.
            StripedBitmapRingBuffer = new Native.ExclusiveNativeBuffer("StripedBitmapRingBuffer", aWidth, (int)m_InspectionSettings.StripedBitmapRingBufferLines, 4, true, true, false);

            // One buffer per camera, sized from the request arguments. Enumerable.Range with a
            // count of zero yields an empty array, and a negative count throws
            // ArgumentOutOfRangeException.
            WhiteBalanceBuffer = Enumerable.Range(0, aNumberOfCameras).Select(i => new Native.ExclusiveNativeBuffer("WhiteBalanceBuffer_" + i, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras, bpp: 4, storeAsGray: false, storeAsSingle: false)).ToArray();
            WhiteBalanceShadowBuffer = Enumerable.Range(0, aNumberOfCameras).Select(i => new Native.ExclusiveNativeBuffer("WhiteBalanceShadowBuffer_" + i, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras, bpp: 4, storeAsGray: false, storeAsSingle: false)).ToArray();

            // The byte feature maps are full resolution, while the DWord maps below use the
            // subsampled size; the downsampled byte maps above cover the subsampled case.
            mFeatureMapByte = new Native.ExclusiveNativeBuffer("mFeatureMapByte", aWidth, heightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mFeatureMapByteShadow = new Native.ExclusiveNativeBuffer("mFeatureMapByteShadow", aWidth, heightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mFeatureMapDWord = new Native.ExclusiveNativeBuffer("mFeatureMapDWord", subImageWidth, subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mFeatureMapDWordShadow = new Native.ExclusiveNativeBuffer("mFeatureMapDWordShadow", subImageWidth, subImageHeightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);

            // The roll-map buffers all share the full width and offset height of the feature byte
            // maps.
            mRollMapDefectReferenceBuffer = new Native.ExclusiveNativeBuffer("mRollMapDefectReferenceBuffer", aWidth, heightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mRollMapDefectReferenceWithMaskBuffer = new Native.ExclusiveNativeBuffer("mRollMapDefectReferenceWithMaskBuffer", aWidth, heightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mRollMapDefectImageBuffer = new Native.ExclusiveNativeBuffer("mRollMapDefectImageBuffer", aWidth, heightOffset, bpp: 4, storeAsGray: false, storeAsSingle: false);
            // The mask is the only ExclusiveNativeBuffer in this method created with bpp 1.
            mRollMapDefectMaskBuffer = new Native.ExclusiveNativeBuffer("mRollMapDefectMaskBuffer", aWidth, heightOffset, bpp: 1, storeAsGray: false, storeAsSingle: false);

            // The zone pairs share the subsampled size without offset, so swapping primary and
            // shadow never changes the dimensions callers see.
            mInspectionZones = new Native.ExclusiveNativeBuffer("mInspectionZones", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mInspectionZonesShadow = new Native.ExclusiveNativeBuffer("mInspectionZonesShadow", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mPrimaryInspectionZonesByte = new Native.ExclusiveNativeBuffer("mPrimaryInspectionZonesByte", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mPrimaryInspectionZonesByteShadow = new Native.ExclusiveNativeBuffer("mPrimaryInspectionZonesByteShadow", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);

            // Quarter width, full height. Example: 8192 columns give 2048, and widths not
            // divisible by 4 lose their remainder.
            int aTempBuffersWidth = aWidth / 4;
            mZoneDataTempBuffer1 = new Native.ExclusiveNativeBuffer("mZoneDataTempBuffer1", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mZoneEditingContourByteBuffer = new Native.ExclusiveNativeBuffer("mZoneEditingContourByteBuffer", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mZoneEditingExtractedLabelByteBuffer = new Native.ExclusiveNativeBuffer("mZoneEditingExtractedLabelByteBuffer", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mZoneEditingEdgesByteBuffer = new Native.ExclusiveNativeBuffer("mZoneEditingEdgesByteBuffer", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mZoneEditingMagicWandByteBuffer = new Native.ExclusiveNativeBuffer("mZoneEditingMagicWandByteBuffer", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mZoneEditingMagicWandPostProcessingByteBuffer = new Native.ExclusiveNativeBuffer("mZoneEditingMagicWandPostProcessingByteBuffer", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mZoneEditingMagicWandFloodBoundsByteBuffer = new Native.ExclusiveNativeBuffer("mZoneEditingMagicWandFloodBoundsByteBuffer", aTempBuffersWidth, aHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);

            // Every tuple buffer, primary, shadow or temporary, uses the subsampled size without
            // offset, so any of them can stand in for another of matching role.
            mMinRefGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple("mMinRefGrRGBTmp", subImageWidth, subImageHeight);
            mMaxRefGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple("mMaxRefGrRGBTmp", subImageWidth, subImageHeight);
            mMinRefGrRGBTmp1 = new Native.ExclusiveNativeBufferGrRGBTuple("mMinRefGrRGBTmp1", subImageWidth, subImageHeight);
            mMaxRefGrRGBTmp1 = new Native.ExclusiveNativeBufferGrRGBTuple("mMaxRefGrRGBTmp1", subImageWidth, subImageHeight);
            mAvgRefGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple("mAvgRefGrRGB", subImageWidth, subImageHeight);
            mMinRefGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple("mMinRefGrRGB", subImageWidth, subImageHeight);
            mMaxRefGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple("mMaxRefGrRGB", subImageWidth, subImageHeight);
            mAvgRefGrRGBShadow = new Native.ExclusiveNativeBufferGrRGBTuple("mAvgRefGrRGBShadow", subImageWidth, subImageHeight);
            mMinRefGrRGBShadow = new Native.ExclusiveNativeBufferGrRGBTuple("mMinRefGrRGBShadow", subImageWidth, subImageHeight);
            mMaxRefGrRGBShadow = new Native.ExclusiveNativeBufferGrRGBTuple("mMaxRefGrRGBShadow", subImageWidth, subImageHeight);
            mAvgLiveGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple("mAvgLiveGrRGB", subImageWidth, subImageHeight);
            mMinLiveGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple("mMinLiveGrRGB", subImageWidth, subImageHeight);
            mMaxLiveGrRGB = new Native.ExclusiveNativeBufferGrRGBTuple("mMaxLiveGrRGB", subImageWidth, subImageHeight);
            mMinLiveGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple("mMinLiveGrRGBTmp", subImageWidth, subImageHeight);
            mMaxLiveGrRGBTmp = new Native.ExclusiveNativeBufferGrRGBTuple("mMaxLiveGrRGBTmp", subImageWidth, subImageHeight);



            // Scratch buffer at the subsampled size without offset, the same size as the defect
            // buffers below.
            mBufferTmp1 = new Native.ExclusiveNativeBuffer("mBufferTmp1", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);

            mDefect = new Native.ExclusiveNativeBuffer("mDefect", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
            mDefectPrepared = new Native.ExclusiveNativeBuffer("mDefectPrepared", subImageWidth, subImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);

            // Locks and images are built with the same count, so any index valid in one array is
            // valid in the other. The reference image and its lock object stand apart from both.
            TraversingCameraImageReaderWriterLockSlims = Enumerable.Range(0, traversingCameraImagesLength).Select(i => new ReaderWriterLockSlim()).ToArray();
            TraversingCameraImages = Enumerable.Range(0, traversingCameraImagesLength).Select(i => new Native.ExclusiveNativeBuffer("TraversingCameraImages_" + i, traversingCameraImageWidth, traversingCameraImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false)).ToArray();
            // Same dimensions as each traversing image, both taken from the EagleView settings.
            TraversingCameraReferenceImage = new Native.ExclusiveNativeBuffer("TraversingCameraReferenceImage", traversingCameraImageWidth, traversingCameraImageHeight, bpp: 4, storeAsGray: false, storeAsSingle: false);
        }

        /// <summary>
        /// Uses the stored width and height, so it must run after construction. Repeated calls
        /// dispose the previous set before building a new one.
        /// </summary>
        public void CreateRewinderImageBuffers()
        {
            if (mRewinderBuffers != null)
            {
                mRewinderBuffers.Dispose();
                mRewinderBuffers = null;
            }
            // Always sized from the stored stripe dimensions, not from any subsampled size.
            mRewinderBuffers = new RewinderImageBuffer(this.currentWidth, this.currentHeight, "");
        }

        #region Properties
        /// <summary>
        /// Resolved from the service registry on each access, so a recipe change is visible without
        /// a rebuild. The as cast yields null when the entry is of another type.
        /// </summary>
        private static IInspectionSettings m_InspectionSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.Recipe] as IInspectionSettings; }
        }
        /// <summary>
        /// Read only at the start of ReinitMainMemory; the traversing image size it supplies is
        /// compared for an exact match.
        /// </summary>
        private static IEagleViewCameraImage m_EagleViewSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.EagleView] as IEagleViewCameraImage; }
        }
        #endregion
    }
}
