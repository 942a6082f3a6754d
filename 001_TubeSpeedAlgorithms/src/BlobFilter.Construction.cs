namespace TubeSpeedAlgorithms
{
    unsafe public partial class nqBlobFilterTiming
    {
        public nqBlobFilterTiming()
        {
            unmTiming = nqUnmBlobFilterTiming.New();
        }

        /// <summary>Hands the ticks the native filter recorded to the measures, then zeroes them.</summary>
        public void SyncUnmanagedValues()
        {
            if (unmTiming == null)
                return;
            Add(m_ProcessFilter_Total, ref unmTiming->ProcessFilterTotal);
            Add(m_ProcessFilter_PostProcess, ref unmTiming->ProcessFilterPostProcess);
            Add(m_ProcessImage_Total, ref unmTiming->ProcessImageTotal);
            Add(m_ProcessImage_BuildObjectsMap, ref unmTiming->ProcessImageBuildObjectsMap);
            Add(m_ProcessImage_ResetObjectsInfo, ref unmTiming->ProcessImageResetObjectsInfo);
            Add(m_ProcessImage_CollectObjectsInfo, ref unmTiming->ProcessImageCollectObjectsInfo);
            Add(m_ProcessImage_ProcessBlobs, ref unmTiming->ProcessImageProcessBlobs);
            Add(m_ProcessImage_Sort, ref unmTiming->ProcessImageSort);
        }

        private static void Add(PerformanceMonitoring.IMeasure measure, ref long ticks)
        {
            if (ticks != 0)
                measure?.AddMeasure(ticks);
            ticks = 0;
        }
    }

    unsafe public partial class nqBlobFilter
    {
        public nqBlobFilter()
        {
            filter = BlobsFiltering.New();
            Timing = new nqBlobFilterTiming();
        }
    }
}
