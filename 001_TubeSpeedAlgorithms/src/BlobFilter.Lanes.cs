namespace TubeSpeedAlgorithms
{
    unsafe public partial class nqBlobFilter
    {
        /// <summary>
        /// Applies this filter to the defect mask of the fine inspection and counts the blobs
        /// that passed per lane. The zone map holds one int a cell (the inspection zones: 0 where
        /// nothing is inspected); blobs starting there are erased. A passed blob counts for the
        /// lane of its centre column: lanesColumn2IndexMask gives lane Index + 1 per column, 0 in
        /// the lane intersection margins, which count for no lane.
        /// </summary>
        /// <returns>The defect pixels of the blobs that passed.</returns>
        public int ApplyInPlace(Native.ExclusiveNativeBuffer src, Native.ExclusiveNativeBuffer featureMap, Native.ExclusiveNativeBuffer zoneMap,
            bool stopAfterFirstValid, byte[] lanesColumn2IndexMask, int[] laneBlobCount)
        {
            int columns = src.ColumnsInUse, rows = src.RowsInUse;
            var zones = new byte[(long)src.Stride * rows];
            for (int y = 0; y < rows; y++)
            {
                int* zoneRow = (int*)zoneMap.Row(y);
                for (int x = 0; x < columns; x++)
                    zones[(long)y * src.Stride + x] = (byte)(zoneRow[x] != 0 ? 255 : 0);
            }

            int volume;
            src.Lock();
            featureMap?.Lock();
            fixed (byte* zone = zones)
            {
                volume = filter->ApplyInPlace(columns, rows, src.Stride, src.MemoryPtr.ToPointer(),
                    featureMap != null ? featureMap.MemoryPtr.ToPointer() : null, zone, null, null, Timing.unmTiming, stopAfterFirstValid);
            }
            featureMap?.Unlock();
            src.Unlock();
            Timing.SyncUnmanagedValues();

            for (int blob = 1; blob <= filter->BlobCount; blob++)
            {
                int left, top, right, bottom;
                filter->GetBlobBounds(blob, &left, &top, &right, &bottom);
                int lane = lanesColumn2IndexMask[(left + right) / 2];
                if (lane > 0)
                    laneBlobCount[lane - 1]++;
            }
            System.GC.KeepAlive(this);
            return volume;
        }
    }
}
