/*
 * Wraps a native blob filter (BlobsFiltering) and its native timing record (nqUnmBlobFilterTiming)
 * in two disposable managed classes. Almost every nqBlobFilter property and blob query
 * dereferences the filter pointer and forwards to the native object; BlobFilterEnabled and
 * HasDefects instead live only in managed fields. ApplyInPlace locks the image and optional map
 * buffers and runs the native filter together with a secondary filter, a matrix filter and the
 * timing record. It then unlocks the buffers and syncs the timing object. The blob accessors
 * (count, bounds, pixel count, flags, stream export) query the native filter's state by blob
 * number. Disposing nqBlobFilter disposes its Timing object first and then deletes the native
 * filter; both classes null their pointer after deletion.
 */
using System;
using System.Runtime.InteropServices;
using PerformanceMonitoring;

namespace TubeSpeedAlgorithms
{
    #region nqBlobFilterTiming

    /// <summary>
    /// This class has the measurement points for profiling the blob filter.
    /// </summary>
    unsafe public partial class nqBlobFilterTiming : IDisposable
    {
        //
        // Measurement points
        //
        IMeasure m_ProcessFilter_Total = PerformanceMeasure.QueryPerformanceCounter();
        /// <summary>
        /// Each measurement point gets its own IMeasure from
        /// PerformanceMeasure.QueryPerformanceCounter() when the object is constructed, so they can
        /// be started and stopped independently.
        /// </summary>
        IMeasure m_ProcessFilter_PostProcess = PerformanceMeasure.QueryPerformanceCounter();

        IMeasure m_ProcessImage_Total = PerformanceMeasure.QueryPerformanceCounter();
        IMeasure m_ProcessImage_BuildObjectsMap = PerformanceMeasure.QueryPerformanceCounter();
        IMeasure m_ProcessImage_ResetObjectsInfo = PerformanceMeasure.QueryPerformanceCounter();
        IMeasure m_ProcessImage_CollectObjectsInfo = PerformanceMeasure.QueryPerformanceCounter();
        IMeasure m_ProcessImage_ProcessBlobs = PerformanceMeasure.QueryPerformanceCounter();
        IMeasure m_ProcessImage_Sort = PerformanceMeasure.QueryPerformanceCounter();

        //
        // Unmanaged part
        //
        public nqUnmBlobFilterTiming* unmTiming;

        //
        // Dispose pattern
        //
        bool disposed = false;

        /// <summary>
        /// The disposed flag limits this managed path to one run per instance. The null check
        /// inside FreeUnmanagedTiming also guards against a second Delete when the Dispose(false)
        /// path runs too.
        /// </summary>
        private void DisposeTiming()
        {
            if (!disposed)
            {
                FreeUnmanagedTiming();
                disposed = true;
            }
        }

        public void Dispose()
        {
            // Passing true selects the managed path, which sets the disposed flag; the native
            // block is freed either way.
            Dispose(true);
            // The native timing memory has just been released, so the runtime is told not to
            // finalize this object.
            GC.SuppressFinalize(this);
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing false, only the native block is freed and the disposed flag is left
            // untouched.
            if (disposing)
            {
                DisposeTiming();
            }
            else
            {
                FreeUnmanagedTiming();
            }
        }

        private void FreeUnmanagedTiming()
        {
            // The pointer is read into a local, deleted, and the field set to null, so any later
            // call sees null and does nothing instead of deleting the same block twice.
            nqUnmBlobFilterTiming* unmFilter = this.unmTiming;
            if (unmFilter != null)
            {
                nqUnmBlobFilterTiming.Delete(unmFilter);
                this.unmTiming = null;
            }

            // KeepAlive keeps this instance reachable until the native Delete has returned, so the
            // collector cannot finalize it while a pointer taken from it is still in use.
            System.GC.KeepAlive(this);
        }
    }

    #endregion

    #region nqBlobFilter

    /// <summary>
    /// This class provides blob filtering.
    /// </summary>
    unsafe public partial class nqBlobFilter : IDisposable
    {
        /// <summary>
        /// Pointer to unmanaged filter
        /// </summary>
        protected BlobsFiltering* filter;

        /// <summary>
        /// Filtering enabled
        /// </summary>
        protected bool mBlobFilterEnabled;

        /// <summary>
        /// Enable flag for "area filter"
        /// </summary>
        protected bool mAreaSubFilterEnabled;

        /// <summary>
        /// Defect pixels have been found and the current image can be discarded
        /// </summary>
        protected bool mHasDefects;


        /// <summary>
        /// Timing object for profiling this class and the internal blob filter code
        /// </summary>
        public nqBlobFilterTiming Timing;


        //
        // Dispose pattern
        //
        bool disposed = false;

        /// <summary>
        /// Order matters: the Timing object, and with it the native timing record that ApplyInPlace
        /// hands to the filter, is released before the native filter itself is deleted.
        /// </summary>
        private void DisposeFilter()
        {
            if (!disposed)
            {
                Timing.Dispose();
                FreeUnmanagedFilter();
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Only this managed path disposes Timing; the other branch frees the native filter
                // alone.
                DisposeFilter();
            }
            else
            {
                FreeUnmanagedFilter();
            }
        }

        private void FreeUnmanagedFilter()
        {
            // Same null-then-delete guard as in the timing class: after the first call the field
            // is null, so repeated Dispose calls are harmless.
            BlobsFiltering* f = this.filter;
            if (f != null)
            {
                BlobsFiltering.Delete(f);
                this.filter = null;
            }

            System.GC.KeepAlive(this);
        }

        #region Unmanaged Functions

        /// <summary>
        /// Apply a previously configured filter to the image given.
        /// </summary>
        /// <param name="src">The image</param>
        /// <param name="featureMap">The feature map. One bit per pixel identifies features as active or inactive.</param>
        /// <param name="zoneMap">The zone map. Bitmap denoting the column / row areas where no completely valid data for blob recognition is available.</param>
        /// <param name="secondaryFilter">The final filter. Only blobs passing the main filter will be compared against the secondary filter.
        /// Primary use is to filter the same blobs of the source image with a different preset.</param>
        /// <returns>The result of the unmanaged filter.</returns>
        public int ApplyInPlace(Native.ExclusiveNativeBuffer src, Native.ExclusiveNativeBuffer featureMap, Native.ExclusiveNativeBuffer zoneMap, nqBlobFilter secondaryFilter, nqBlobFilter matrixFilter, [MarshalAs(UnmanagedType.U1)] bool stopAfterFirstValid)
        {
            int retVal;

            // src is always locked and dereferenced, so it must not be null. The feature and zone
            // maps are optional and reach native code as null pointers when they are absent.
            src.Lock();
            void* feat = null;
            if (featureMap != null)
            {
                featureMap.Lock();
                feat = featureMap.MemoryPtr.ToPointer();
            }

            void* zone = null;
            if (zoneMap != null)
            {
                zoneMap.Lock();
                zone = zoneMap.MemoryPtr.ToPointer();
            }

            // secondaryFilter and matrixFilter are dereferenced for their native pointers, so
            // callers must pass real instances. Timing.unmTiming gives the native run somewhere to
            // record its timing. The image is described by ColumnsInUse, RowsInUse and Stride, not
            // by the full buffer size.
            retVal = filter->ApplyInPlace(src.ColumnsInUse, src.RowsInUse, src.Stride, src.MemoryPtr.ToPointer(), feat, zone, secondaryFilter.filter, matrixFilter.filter, this.Timing.unmTiming, stopAfterFirstValid);

            // Buffers are unlocked in reverse order of locking, with src last.
            if (featureMap != null)
                featureMap.Unlock();
            if (zoneMap != null)
                zoneMap.Unlock();
            src.Unlock();

            // Timing is synchronised only after every buffer is unlocked, once the native run has
            // written to unmTiming.
            this.Timing.SyncUnmanagedValues();

            System.GC.KeepAlive(this);

            // The native return value is passed through unchanged.
            return retVal;
        }

        /// <summary>
        /// Prepare image (erase top and bottom lines) and initialize "zones" to invalid state
        /// </summary>
        public void CheckDimensions(int aWidth, int aHeight)
        {
            filter->CheckDimensions(aWidth, aHeight);
            // Every forwarding member ends with GC.KeepAlive(this). This keeps the wrapper alive
            // until the native call returns, so its finalizer cannot delete the filter while
            // native code still uses the pointer.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Marks all pixel in the image with the given alpha value as defects.
        /// No further filtering is applied - this function can only be a prefilter.
        /// </summary>
        public void SetImageAlphaAsDefect(Native.ExclusiveNativeBuffer src, byte alpha)
        {
            src.Lock();
            // Unlike ApplyInPlace, no width, height or stride is passed here. The native call gets
            // only the buffer start, its TopLine, its CircularRowsMask and the alpha value to
            // match.
            filter->SetImageAlphaAsDefect(src.MemoryPtr.ToPointer(), src.TopLine, src.CircularRowsMask, alpha);
            src.Unlock();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the maximum image dimensions in pixels
        /// </summary>
        public int MaxImageWidth
        {
            get
            {
                // Read-only: the native filter reports its own size limits, and this class offers
                // no setter for them.
                int ret = filter->MaxImageWidth;
                GC.KeepAlive(this);
                return ret;
            }
        }
        public int MaxImageHeight
        {
            get
            {
                int ret = filter->MaxImageHeight;
                GC.KeepAlive(this);
                return ret;
            }
        }

        /// <summary>
        /// Parameters probably not needed by other applications
        /// </summary>
        public bool CoupledSizeFiltering
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Values cross the native boundary as a one-byte bool, as the U1 marshalling
                // attributes declare.
                bool ret = filter->CoupledSizeFiltering;
                GC.KeepAlive(this);
                return ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                filter->CoupledSizeFiltering = value;
                GC.KeepAlive(this);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns or sets flag if blob filtering is enabled.
        /// </summary>
        public bool BlobFilterEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Held only in the managed field. Unlike the size limits, this flag is not written
                // to the native filter by this class.
                return mBlobFilterEnabled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                mBlobFilterEnabled = value;
            }
        }

        public int MinBlobWidth
        {
            get
            {
                // Setters write straight into the native filter with no range or ordering checks
                // here. Keeping each minimum at or below its maximum is up to the caller.
                int ret = filter->MinBlobWidth;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinBlobWidth = value;
                GC.KeepAlive(this);
            }
        }

        public int MinBlobHeight
        {
            get
            {
                int ret = filter->MinBlobHeight;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinBlobHeight = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Exclusion and splash minimums follow the same pattern: plain native reads and writes
        /// with no validation in this layer.
        /// </summary>
        public int MinBlobExclusionWidth
        {
            get
            {
                int ret = filter->MinBlobExclusionWidth;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinBlobExclusionWidth = value;
                GC.KeepAlive(this);
            }
        }

        public int MinBlobExclusionHeight
        {
            get
            {
                int ret = filter->MinBlobExclusionHeight;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinBlobExclusionHeight = value;
                GC.KeepAlive(this);
            }
        }

        public int MinBlobSplashWidth
        {
            get
            {
                int ret = filter->MinBlobSplashWidth;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinBlobSplashWidth = value;
                GC.KeepAlive(this);
            }
        }

        public int MinBlobSplashHeight
        {
            get
            {
                int ret = filter->MinBlobSplashHeight;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinBlobSplashHeight = value;
                GC.KeepAlive(this);
            }
        }

        public int MaxBlobWidth
        {
            get
            {
                int ret = filter->MaxBlobWidth;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MaxBlobWidth = value;
                GC.KeepAlive(this);
            }
        }

        public int MaxBlobHeight
        {
            get
            {
                int ret = filter->MaxBlobHeight;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MaxBlobHeight = value;
                GC.KeepAlive(this);
            }
        }

        public int DefectFlags
        {
            get
            {
                // Read-only view of the native defect flags; callers cannot set it through this
                // wrapper.
                int ret = filter->DefectFlags;
                GC.KeepAlive(this);
                return ret;
            }
        }

        public bool HasDefects
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // A purely managed flag that callers set and read; no native call touches it.
                return mHasDefects;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                mHasDefects = value;
            }
        }

        #endregion

        #region Area Subfilter properties

        /// <summary>
        /// Returns or sets flag if subsequent area filtering is enabled.
        /// </summary>
        public bool AreaSubFilterEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Reads and writes the native flag directly, not the mAreaSubFilterEnabled field.
                bool ret = filter->AreaSubFilterEnabled;
                GC.KeepAlive(this);
                return ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                filter->AreaSubFilterEnabled = value;
                GC.KeepAlive(this);
            }
        }


        public int MinAreaWidth
        {
            get
            {
                // Area minimums and maximums go straight to the native filter, with no check that
                // a minimum stays below its maximum.
                int ret = filter->MinAreaWidth;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinAreaWidth = value;
                GC.KeepAlive(this);
            }
        }

        public int MinAreaHeight
        {
            get
            {
                int ret = filter->MinAreaHeight;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinAreaHeight = value;
                GC.KeepAlive(this);
            }
        }

        public int MinAreaHotPixels
        {
            get
            {
                int ret = filter->MinAreaHotPixels;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinAreaHotPixels = value;
                GC.KeepAlive(this);
            }
        }

        public int MinAreaDensityInPercent
        {
            get
            {
                int ret = filter->MinAreaDensityInPercent;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MinAreaDensityInPercent = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>The area and streak limits of one recipe (an HRDefectInspectionMode), as RepeatInspection.FillBlobFilter sets them.</summary>
        public void set_MinAreaWidth(int recipe, int value) { filter->SetRecipeLimit(filter->RecipeMinAreaWidth, recipe, value); GC.KeepAlive(this); }

        /// <summary>
        /// Each per-recipe setter passes the matching native recipe table, the recipe index and the
        /// value to SetRecipeLimit. This class offers no getters for these per-recipe limits.
        /// </summary>
        public void set_MinAreaHeight(int recipe, int value) { filter->SetRecipeLimit(filter->RecipeMinAreaHeight, recipe, value); GC.KeepAlive(this); }

        public void set_MinAreaDensityInPercent(int recipe, int value) { filter->SetRecipeLimit(filter->RecipeMinAreaDensityInPercent, recipe, value); GC.KeepAlive(this); }

        public void set_MinBlobStreakWidth(int recipe, int value) { filter->SetRecipeLimit(filter->RecipeMinBlobStreakWidth, recipe, value); GC.KeepAlive(this); }

        public void set_MinBlobStreakHeight(int recipe, int value) { filter->SetRecipeLimit(filter->RecipeMinBlobStreakHeight, recipe, value); GC.KeepAlive(this); }

        public int MaxAreaHotPixels
        {
            get
            {
                // Maximum hot-pixel count and density pair with the minimums above and are
                // likewise not cross-checked here.
                int ret = filter->MaxAreaHotPixels;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MaxAreaHotPixels = value;
                GC.KeepAlive(this);
            }
        }

        public int MaxAreaDensityInPercent
        {
            get
            {
                int ret = filter->MaxAreaDensityInPercent;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->MaxAreaDensityInPercent = value;
                GC.KeepAlive(this);
            }
        }

        #endregion

        #region Properties

        public System.IntPtr ObjectLablesImage
        {
            set
            {
                // Set-only. Only the raw address is handed to native code, so this wrapper does
                // not allocate, lock or free the memory it points to.
                filter->ObjectLabelsImage = value.ToPointer();
                GC.KeepAlive(this);
            }
        }

        public int NumberOfParallelThreads
        {
            set
            {
                // Write-only: the thread count goes to the native filter, and no getter exists
                // here to read it back.
                filter->NumberOfParallelThreads = value;
                GC.KeepAlive(this);
            }
        }

        public int DownsamplingHorizontal
        {
            get
            {
                // Downsampling factors are forwarded unchanged; zero or negative values are not
                // rejected in this layer.
                int ret = filter->DownsamplingHorizontal;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->DownsamplingHorizontal = value;
                GC.KeepAlive(this);
            }
        }

        public int DownsamplingVertical
        {
            get
            {
                int ret = filter->DownsamplingVertical;
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                filter->DownsamplingVertical = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets the blob count.
        /// </summary>
        public int GetBlobCount()
        {
            // The native filter supplies the count; the blob accessors below take blob numbers
            // based on it.
            int ret = filter->BlobCount;
            GC.KeepAlive(this);
            return ret;
        }

        ///<summary>
        /// Gets the blobs left, top, right, bottom boundary.
        ///</summary>
        ///<param name="blobNumber">The blob number (zero-based).</param>
        ///<param name="blobLeft">The blob left.</param>
        /// <param name="blobTop">The blob top.</param>
        /// <param name="blobRight">The blob right.</param>
        /// <param name="blobBottom">The blob bottom.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetBlobsBounds(int blobNumber, int* blobLeft, int* blobTop, int* blobRight, int* blobBottom)
        {
            bool bRetVal;

            // The caller's pointers are passed straight to native code, so each must point to a
            // writable int. The native bool result is returned as is.
            bRetVal = filter->GetBlobBounds(blobNumber, blobLeft, blobTop, blobRight, blobBottom);
            GC.KeepAlive(this);
            return bRetVal;

        }

        /// <summary>
        /// Gets the blobs pixel count (number of mask pixels inside).
        /// </summary>
        /// <param name="blobNumber">The blob number.</param>
        public int GetBlobsPixelCount(int blobNumber)
        {
            // The blob number is not checked here, and the native result is returned unchanged.
            int ret = filter->GetBlobPixelCount(blobNumber);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Gets the blobs dimension.
        /// </summary>
        /// <param name="blobNumber">The blob number.</param>
        /// <param name="blobWidth">Width of the blob.</param>
        /// <param name="blobHeight">Height of the blob.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetBlobsDimension(int blobNumber, int* blobWidth, int* blobHeight)
        {
            // Width and height are written through the caller's pointers; the native success flag
            // is returned.
            bool ret = filter->GetBlobDimension(blobNumber, blobWidth, blobHeight);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// The bounding box (right and bottom exclusive), pixel count and defect flags of blob
        /// <paramref name="blobNumber"/> (1 .. GetBlobCount()); false if there is no such blob.
        /// </summary>
        public bool GetBlobInfo(int blobNumber, ref System.Drawing.Rectangle rect, ref int defectPixels, ref uint defectFlags)
        {
            int left, top, right, bottom;
            // The bounds go into stack locals, so nothing needs pinning. The ref parameters are
            // written only when this call succeeds and are left untouched on false.
            bool ret = filter->GetBlobBounds(blobNumber, &left, &top, &right, &bottom);
            if (ret)
            {
                // Native right and bottom are inclusive, so +1 makes them exclusive. For example,
                // left 10, top 5, right 19, bottom 8 gives a Rectangle at (10,5) that is 10 wide
                // and 4 high.
                rect = System.Drawing.Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                defectPixels = filter->GetBlobPixelCount(blobNumber);
                // Pixel count and flags are fetched only after the bounds call has accepted the
                // blob number.
                defectFlags = filter->GetBlobFlags(blobNumber);
            }
            GC.KeepAlive(this);
            return ret;
        }
        #endregion

        public int WriteSingleDefectToMemoryStreamFromExclBuffer(IntPtr memoryStream, Native.ExclusiveNativeBuffer srcLive, ushort defectFlags, int blobNumber, [Optional, DefaultParameterValue(0)] int maxLivePixelsToStore, [Optional, DefaultParameterValue(null)] Native.ExclusiveNativeBuffer featureMap)
        {
            // srcLive is always locked and dereferenced, so it must not be null. The optional
            // featureMap becomes a null pointer when omitted.
            srcLive.Lock();

            void* feat = null;
            if (featureMap != null)
            {
                featureMap.Lock();
                feat = featureMap.MemoryPtr.ToPointer();
            }
            
            // memoryStream is a raw native address, not a .NET Stream. By default
            // maxLivePixelsToStore is 0 and featureMap is null, and the live buffer's Stride lets
            // native code walk its rows.
            int ret = filter->WriteSingleDefectToMemoryStream(memoryStream.ToPointer(), srcLive.MemoryPtr.ToPointer(), srcLive.Stride, defectFlags, blobNumber, maxLivePixelsToStore, feat);

            // Unlock in reverse order of locking, then return the native result unchanged.
            if (featureMap != null)
                featureMap.Unlock();
            srcLive.Unlock();

            GC.KeepAlive(this);
            return ret;
        }

    }

    #endregion
}
