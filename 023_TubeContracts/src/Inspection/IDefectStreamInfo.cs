/*
 * Describes a defect stream: GetDefectivePixels yields each pixel point with its blob flags,
 * alongside per-image masks and pixel counts, defect areas, written and ignored blob tallies,
 * size, start position and an IByteRingBuffer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Inspection.Buffers;

namespace TubeContracts.Inspection;

public interface IDefectStreamInfo
{
    IEnumerable<(Point point, nqDefectBlobFlags Flags)> GetDefectivePixels();
    DefectMask DefectiveImages { get; }

    DefectPixelCounts DefectivePixelsPerImage { get; }

    List<DefectArea> DefectAreas { get; }

    int WrittenBlobs { get; }

    int IgnoredBlobs { get; }

    long Size { get; }

    long StartPos { get; }

    IByteRingBuffer DataBuffer { get; }
}
