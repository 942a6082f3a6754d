namespace TubeRecorder
{
    /// <summary>
    /// Image information defined by Camera driver
    /// </summary>
    public class DefectsDataInfo
    {
        // Live original image buffer
        public Native.ExclusiveNativeSnapshootBuffer LiveImage;
        // Defects data
        // Start index within the DefectData buffer of first rectangle record
        public long DefectsDataIndex;
        // The size of defect data rectangle portion within defect data buffer
        public long DefectsDataSize;
        /// <summary>
        /// The three counts are kept per image and describe blob records held in DefectData.
        /// </summary>
        public long TotalBlobCount;    // Defect blobs total count
        public long IgnoredBlobCount;   // Defect blobs ignored count
        public long StoredBlobCount;    // Defect blobs stored count
        // circular buffer containing defect blob data
        public ByteRingBuffer DefectData;
    }
}
