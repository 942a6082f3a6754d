#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.QLink;
using TubeRecorder.DefectFile;
using TubeSpeedAlgorithms;
using AuxiliaryFunctions.Extensions;

namespace Brilato.Core
{
    /// <summary>
    /// Helper class that reads defect blobs and allows convenient
    /// access to the data they contain.
    /// </summary>
    public class BlobInfoExtractor
    {
        class BlobInfo
        {
            public Rectangle Rect;
            TubeContracts.Inspection.nqDefectBlobFlags m_defectFlags = default;

            public TubeContracts.Inspection.nqDefectBlobFlags DefectFlags
            {
                get { return m_defectFlags; }
                set
                {
                    bool isAnyFlagSet = value.HasFlag(nqDefectBlobFlags.eh_height)
                        || value.HasFlag(nqDefectBlobFlags.eh_holes)
                        || value.HasFlag(nqDefectBlobFlags.eh_thickness);
                    // With none of height, holes or thickness set, the blob is treated as a height
                    // defect, so every stored blob matches at least one category filter.
                    if (!isAnyFlagSet) { value = value | nqDefectBlobFlags.eh_height; }
                    m_defectFlags = value;
                }
            }
            public int NumberOfDefectPixels;

            /// <summary>
            /// Defect center point; in pixels [0..imagewidth), [0..imageheight)
            /// </summary>
            public Point Center => Rect.Center();

            /// <summary>
            /// Lane range defect affects
            /// </summary>
            public ValueTuple<int, int> GetLaneRange(IWebLane[] lanes)
            {
                // With no overlapping lane the result stays (int.MaxValue, int.MinValue), so no
                // lane index lies in that range.
                int minLane = int.MaxValue, maxLane = int.MinValue;

                for (int i = 0; i < lanes.Length; i++)
                {
                    int left = lanes[i].LeftCam;
                    int right = lanes[i].RightCam;
                    if (Rect.Left >= right) { continue; }
                    // Lanes are assumed ordered left to right; once a lane starts right of the
                    // blob, no later lane can overlap it.
                    if (Rect.Right < left) { break; }

                    // Covers the left edge inside the lane, the right edge inside it, or the blob
                    // spanning the whole lane.
                    if ((Rect.Left >= left && Rect.Left < right)
                        || (Rect.Right > left && Rect.Right <= right)
                        || (Rect.Left <= left && Rect.Right >= right))
                    {
                        var lane_idx = lanes[i].Index;
                        if (lane_idx < minLane) { minLane = lane_idx; }
                        if (lane_idx > maxLane) { maxLane = lanes[i].Index; }
                    }
                }
                return (minLane, maxLane);
            }
        }

        List<BlobInfo> m_infos = new List<BlobInfo>();

        IRepeatConfig m_config;
        Size m_zoomSize;
        IDefectViewEnhancementSettings m_dve = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.DefectViewEnhancement] as IDefectViewEnhancementSettings;
        IDefectViewSettings m_DefectViewSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.DefectView] as IDefectViewSettings;

        /// <summary>
        /// Creates an empty extractor for the given repeat configuration.
        /// </summary>
        private BlobInfoExtractor(IRepeatConfig config) => (m_config, m_zoomSize) = (config, new Size((int)(config.RepeatWidthPX / m_DefectViewSettings.DefectZoomFactor), (int)(config.RepeatHeightPX / m_DefectViewSettings.DefectZoomFactor)));
        private void Add(BlobInfo info)
        {
            // Enhancement runs before storing, so all later searches and containment tests use the
            // enhanced and cropped rectangle.
            EnhanceRectangle(ref info.Rect);
            m_infos.Add(info);
        }

        /// <summary>
        /// Creates a blob info from raw repeat data.
        /// Takes the cropping/offsetting of the enhanced defect extend into
        /// regard when configured. 
        /// </summary>
        public static unsafe BlobInfoExtractor ReadBlobInfos(DefectFileEntryData aEntryData, IRepeatConfig repeatConfig, out Rectangle? bounds)
        {
            var result = new BlobInfoExtractor(repeatConfig);
            var numberOfBlobs = aEntryData.NumberOfStoredBlobs;
            var blob = aEntryData.CurrentBlob;
            bounds = null;
            fixed (byte* pData = aEntryData.BlobsData)
            {
                for (uint i = 0; i < numberOfBlobs; i++)
                {
                    blob.SeekAndParseHeader(i);
                    // Bounds collect the raw blob rectangles before enhancement; they stay null
                    // when no blobs are stored.
                    if (bounds.IsNotNull()) { bounds = Rectangle.Union(bounds.Value, blob.Rect); }
                    else { bounds = blob.Rect; }

                    var info = new BlobInfo()
                    {
                        Rect = blob.Rect,
                        DefectFlags = (TubeContracts.Inspection.nqDefectBlobFlags)blob.DefectFlags,
                        NumberOfDefectPixels = blob.NumberOfDefectPixels,
                    };

                    result.Add(info);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a blob info from repeat data after analysis.
        /// This version takes the blob cropping/offset into regard.
        /// </summary>
        public static BlobInfoExtractor ReadBlobInfos(nqBlobFilter[] blobs, int aRegX, IRollTicket roll)
        {
            var result = new BlobInfoExtractor(roll.RepeatConfig);

            _ = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.DefectViewEnhancement];

            foreach (var filter in blobs)
            {
                var count = filter.GetBlobCount();
                // Blob indices here start at 1 and include the count.
                for (int i = 1; i <= count; i++)
                {
                    filter.GetBlobsBounds(i, out int xa, out int ya, out int xb, out int yb);

                    // Skips bounds that describe no blob (right below left or bottom below top).
                    if (xb < xa || yb < ya) { continue; }
                    // Blob bounds are inclusive pixel coordinates; adding 1 makes the rectangle
                    // cover the last pixel, e.g. xa=10, xb=12 gives width 3.
                    var rect = Rectangle.FromLTRB(xa, ya, xb + 1, yb + 1);
                    // Shifts the blob by the horizontal offset into repeat coordinates.
                    rect.Offset(aRegX, 0);

                    var info = new BlobInfo
                    {
                        Rect = rect,
                        DefectFlags = (nqDefectBlobFlags)filter.DefectFlags,
                        NumberOfDefectPixels = filter.GetBlobsPixelCount(i),
                    };
                    result.Add(info);
                }
            }
            return result;
        }

        /// <summary>
        /// Determines the best rectangle for a defect enlargement.
        /// 
        /// Returns in `box` the zoom-sized area containing the most defects,
        /// preferring the area over all defect kinds if it holds at least as
        /// many height defects as the best height-only area.
        /// </summary>
        /// <param name="lane">Lane index, or negative for all</param>
        /// <param name="box">Resulting bounds</param>
        public void GetDefectBox(int lane, out Rectangle box)
        {
            int heightCount = GetBestRect(lane, nqDefectBlobFlags.eh_height, out Rectangle boxheight);
            GetBestRect(lane, nqDefectBlobFlags.eh_all, out Rectangle boxmixed);

            // A blob counts only if it lies fully inside the box; partial overlap is ignored.
            var h_defects = GetBlobsOfLane(lane, nqDefectBlobFlags.eh_height).ToArray();
            int howManyofThem = 0;
            foreach (var blob in h_defects)
            {
                if (boxmixed.Contains(blob.Rect)) { howManyofThem++; }
            }

            // Ties go to the mixed box, since it shows at least the same height defects plus
            // possibly others.
            box = howManyofThem >= heightCount ? boxmixed : boxheight;
        }

        /// <summary>
        /// Gets the rectangle containing the most number of blobs, and is of the
        /// size we need to blow to our repeat unit size.
        /// </summary>
        private int GetBestRect(int lane, nqDefectBlobFlags filter, out Rectangle result)
        {
            var blobs = GetBlobsOfLane(lane, filter).ToArray();
            bool firstEnhancedRectMatterMost = false;
            // If the first enhanced rectangle belongs to this selection, only candidates that
            // contain it are considered.
            if (m_firstEnhancedRect.HasValue) {
                foreach (var blob in blobs) {
                    if (blob.Rect.Equals(m_firstEnhancedRect.Value)) { firstEnhancedRectMatterMost = true; break; }
                }
            }

            // Find the rectangle containing the most blobs. Takes O(n^3), n number of blobs
            int max = 0;
            Rectangle? bestcandidate = null;
            foreach (var candidate1 in blobs)
            {
                foreach (var candidate2 in blobs)
                {
                    // Candidates start at the left edge of one blob and the top edge of another.
                    var candidate = new Rectangle(candidate1.Rect.Left, candidate2.Rect.Top, m_zoomSize.Width, m_zoomSize.Height);

                    if (firstEnhancedRectMatterMost && !candidate.Contains(m_firstEnhancedRect.Value)) { continue; }

                    int count = 0;
                    foreach (var blob in blobs)
                    {
                        if (candidate.Contains(blob.Rect)) { count++; }
                    }
                    // Strictly greater keeps the first candidate on ties.
                    if (count > max)
                    {
                        max = count;
                        bestcandidate = candidate;
                    }
                }
            }
            // No blobs, or no candidate containing the required rectangle, gives an empty box and
            // a count of zero.
            if (!bestcandidate.HasValue) { result = default; return 0; }

            // Center the zoom area on the bounds of the blobs inside the best candidate
            // and keep it within the repeat.
            Rectangle? boundblobs = null;
            foreach (var blob in blobs)
            {
                if (bestcandidate.Value.Contains(blob.Rect)) {
                    if (boundblobs.IsNotNull()) { boundblobs = boundblobs.Value.Union(blob.Rect); }
                    else { boundblobs = blob.Rect; }
                }
            }
            // At least one blob lies inside the best candidate because its count is above zero, so
            // the union has a value.
            result = boundblobs.Value;
            // Grows by half the spare space on each side; e.g. bounds 200 wide in a 1000 window
            // grow by 400 per side. Bounds larger than the window shrink it.
            result.Inflate((m_zoomSize.Width - boundblobs.Value.Width) / 2, (m_zoomSize.Height - boundblobs.Value.Height) / 2);
            if (result.X < 0) { result.X = 0; }
            if (result.Y < 0) { result.Y = 0; }
            // Clamps the right and bottom only after the left and top, so the window may end
            // smaller than the zoom size at the repeat border.
            if (result.Right > m_config.RepeatWidthPX) { result.Width = m_config.RepeatWidthPX - result.X; }
            if (result.Bottom > m_config.RepeatHeightPX) { result.Height = m_config.RepeatHeightPX - result.Y; }
            return max;
        }

        private IEnumerable<BlobInfo> GetBlobsOfLane(int index, nqDefectBlobFlags filter)
        {
            foreach (var info in m_infos)
            {
                // A negative index returns every blob, ignoring the flag filter as well as lanes.
                if (index < 0) { yield return info; continue; }
                if ((info.DefectFlags & filter) == 0) { continue; }

                var (from, to) = info.GetLaneRange(m_config.WebLanes);
                if (index < from) { continue; }
                if (index > to) { continue; }

                yield return info;
            }
        }


        Rectangle? m_firstEnhancedRect = default;
        private void EnhanceRectangle(ref Rectangle rect)
        {
            // Null settings or an unchanged rectangle leave the blob as it is and never set the
            // first enhanced rectangle.
            var changed = m_dve?.GetEnhancedRect(ref rect) == true;
            if (!changed) { return; }
            
            CropRectangle(ref rect);

            // Only the first enhanced blob is remembered, in the order blobs were added.
            if (m_firstEnhancedRect.IsNull()) { m_firstEnhancedRect = rect; }
        }
        private void CropRectangle(ref Rectangle rect)
        {
            // Moving the left edge to 0 shrinks the width by the part that lay outside.
            if (rect.X < 0) { rect.Width += rect.X; rect.X = 0; }
            if (rect.Right > m_config.RepeatWidthPX) { rect.Width = m_config.RepeatWidthPX - rect.X; }

            if (rect.Y < 0) { rect.Height += rect.Y; rect.Y = 0; }
            if (rect.Bottom > m_config.RepeatHeightPX) { rect.Height = m_config.RepeatHeightPX - rect.Y; }
        }
    }
}
