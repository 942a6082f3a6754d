using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JalbeNix.ServiceRegistry;
using NLog;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeRecorder.DefectFile;
using TubeSystem.Objects;
using TubeSystem.Objects.Bookmarks;

namespace TubeRecorder
{
    /// <summary>
    /// Records the roll that is loaded: the defect entries into rollmap.tdf, and the roll map
    /// (DefectsData: lane defects, waste, lane on/off, bookmarks) into rollmap.tdi. Follows the
    /// storage service: a roll that is saved is closed, a roll that is loaded is opened in its
    /// folder.
    /// </summary>
    public class DefectFileService : IInitializableService, IClearable
    {
        public const string DefectFileName = "rollmap.tdf";
        public const string RollMapFileName = "rollmap.tdi";

        /// <summary>Lanes the roll map keeps: one bit of a lane mask each.</summary>
        public const int MaxLanes = 32;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly object m_Lock = new object();
        private nqDefectFile m_DefectFile;
        private IStorageService m_StorageService;
        private InspectionDefectType m_CurrentDefectType;

        public DefectFileService()
        {
            ServiceExtensions.Register(this);
        }

        public ServiceType ServiceType => ServiceType.DefectFile;

        public bool Initialized => m_StorageService != null;

        public void Initialize()
        {
            if (Initialized)
                return;
            m_StorageService = ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
            if (m_StorageService != null)
            {
                m_StorageService.RollSave += storage => Close();
                m_StorageService.RollLoad += storage =>
                {
                    var directory = storage?.Info?.Directory;
                    if (!string.IsNullOrEmpty(directory))
                        Open(directory);
                };
            }
        }

        /// <summary>The roll map of the open roll (empty while none is open).</summary>
        public DefectsData DefectsData { get; private set; } = new DefectsData(MaxLanes);

        public bool IsFileOpen => m_DefectFile != null;

        public bool HasReferenceImage => m_DefectFile?.HasReference ?? false;

        public string Directory { get; private set; }

        /// <summary>Starts (or continues) the defect file and the roll map of a roll in its folder.</summary>
        public void Open(string rollDirectory)
        {
            lock (m_Lock)
            {
                Close();
                Directory = rollDirectory;
                m_DefectFile = new nqDefectFile(rollDirectory, DefectFileName, nqDefectFile.nqDefectFileMode.ReadWrite);
                DefectsData = ReadDefectsData(rollDirectory) ?? new DefectsData(MaxLanes);
                log.Info("Recording roll map in {0}", rollDirectory);
            }
        }

        /// <summary>
        /// Empties the roll map (the order service does it at a new roll, once everything has
        /// switched to the new ticket); its viewers see it cleared by its clear counter.
        /// </summary>
        public void Clear()
        {
            lock (m_Lock)
            {
                DefectsData.Clear();
            }
        }

        /// <summary>Writes everything recorded so far and closes the files.</summary>
        public void Close()
        {
            lock (m_Lock)
            {
                if (m_DefectFile == null)
                    return;
                Flush();
                m_DefectFile.Dispose();
                m_DefectFile = null;
            }
        }

        /// <summary>Writes the defect file's header and the roll map to the disk.</summary>
        public void Flush()
        {
            lock (m_Lock)
            {
                if (m_DefectFile == null)
                    return;
                m_DefectFile.Flush();
                WriteDefectsData(Directory, DefectsData);
            }
        }

        /// <summary>
        /// The reference image entry as the repeat pipeline writes it: the image bytes row after
        /// row, columnsInUse x bytes per pixel each (as AsReferenceImageToBuffer reads them back),
        /// the registration precision as the entry's quality. Where the reference was taken
        /// (referenceLine, referenceRepeatNumber) has no place in the entry.
        /// </summary>
        public void AddReferenceEntry(ulong line, ulong repeatNumber, double registrationPrecision, IExclusiveNativeBuffer reference,
            ulong referenceLine, ulong referenceRepeatNumber, uint columnsInUse)
        {
            var rowLength = (int)columnsInUse * reference.BytesPerPixel;
            var image = new byte[rowLength * reference.RowsInUse];
            for (int y = 0; y < reference.RowsInUse; y++)
                Marshal.Copy(reference.MemoryPtr + (int)(((reference.TopLine + y) & reference.CircularRowsMask) * reference.Stride), image, y * rowLength, rowLength);
            AddReferenceEntry(line, repeatNumber, columnsInUse, (uint)reference.RowsInUse, image, registrationPrecision);
        }

        /// <summary>The reference image entry of the roll.</summary>
        public void AddReferenceEntry(ulong line, ulong repeatNumber, uint columnsInUse, uint rowsInUse, byte[] image, double regQuality = 0)
        {
            Write(new DefectFileEntryData
            {
                EntryType = nqDefectFileEntryType.dfeReference,
                CurrentEntryNumber = line,
                CurrentRepeatNumber = repeatNumber,
                AssociatedReferenceColumnsInUse = columnsInUse,
                AssociatedReferenceRowsInUse = rowsInUse,
                RegQuality = regQuality,
                ImageData = image ?? Array.Empty<byte>(),
            });
            DefectsData.Bookmarks.AddNewReferenceBookmark(repeatNumber);
        }

        /// <summary>
        /// The defect entry as RollMapWriter writes it: laserYenc (the registration precision with
        /// the not-registered flags) is the entry's quality; the blob records are the bytes the
        /// inspection wrote into the blob ring buffer. The snapshot, sizes, result and matrix add
        /// nothing to the entry.
        /// </summary>
        public void AddInspectionEntry(ulong line, ulong repeatNumber, int notInspectedRepeats, int regX, int regY, double laserYenc,
            IExclusiveNativeSnapshotBuffer snapshot, ILaneDefectSizeClassification defectSizes, IEnumerable<DefectAreaHeader> defectAreas,
            InspectionDefectType defectType, IDefectStreamInfo blobData, JalbeNix.ServiceRegistry.IInspectionResult inspectionResult, ILaneImageDefectMatrix defectMatrix)
        {
            var blobs = new byte[blobData?.Size ?? 0];
            if (blobs.Length > 0)
                blobData.DataBuffer.Read(blobData.StartPos, blobs, 0, blobs.Length);
            AddInspectionEntry(line, repeatNumber, notInspectedRepeats, regX, regY, defectAreas.ToArray(), defectType, blobs,
                blobData?.WrittenBlobs ?? 0, laserYenc);
        }

        /// <summary>The defects of an inspected repeat: their areas and blob records.</summary>
        public void AddInspectionEntry(ulong line, ulong repeatNumber, int notInspectedRepeats, int regX, int regY,
            DefectAreaHeader[] defectAreas, InspectionDefectType defectType, byte[] blobData, int numberOfStoredBlobs, double regQuality = 0)
        {
            Write(new DefectFileEntryData
            {
                EntryType = nqDefectFileEntryType.dfeDefect,
                CurrentEntryNumber = line,
                CurrentRepeatNumber = repeatNumber,
                NotInspectedRepeats = notInspectedRepeats,
                RegX = regX,
                RegY = regY,
                RegQuality = regQuality,
                DefectAreas = defectAreas ?? Array.Empty<DefectAreaHeader>(),
                InspectionDefectType = defectType,
                BlobsData = blobData ?? Array.Empty<byte>(),
                NumberOfStoredBlobs = numberOfStoredBlobs,
            });
            DefectsData.Position = repeatNumber;
            DefectsData.Maximum = Math.Max(DefectsData.Maximum, repeatNumber);
            m_CurrentDefectType = defectType;
        }

        /// <summary>
        /// A lane (0-based) of the repeat at the live position: its defect (when it has a size) with
        /// the defect type of the last inspection entry, and a waste mark unless the defect is only
        /// documented (auto waste off).
        /// </summary>
        public void AddInspectionDefect(int lane, WasteState wasteState, LaneDefectSize defectSize, ILaneImageDefectMatrix defectMatrix, bool documentationOnly = false)
        {
            if (defectSize != LaneDefectSize.None)
                DefectsData.AddInspectionDefectOnCurrentPosition(lane, m_CurrentDefectType, 1u << lane);
            if (!documentationOnly)
                DefectsData.AddLaneWasteOnCurrentPosition(lane);
        }

        /// <summary>Marks the web as waste at the live position when the state says web waste.</summary>
        public void AddWebWaste(WasteState webWasteState)
        {
            if ((webWasteState & WasteState.IsWebWaste) != 0)
                AddWebWaste();
        }

        /// <summary>The defects not tied to a lane, as track events on the lanes the features found them in.</summary>
        public void AddFeatureDefectsOnCurrentPosition(InspectionDefectType defectType, ILaneImageDefectMatrix defectMatrix)
        {
            if (!(defectMatrix is LaneImageDefectMatrix matrix))
                return;
            uint laneMask = 0;
            foreach (var mask in matrix.Barcode.Masks.Values.Concat(matrix.DeltaE.Masks.Values)
                         .Concat(matrix.Measurement.Masks.Values).Concat(matrix.NumberRecognition.Masks.Values))
                laneMask |= mask.LaneMask;
            for (int lane = 0; lane < DefectsData.Lanes; lane++)
                if ((laneMask & (1u << lane)) != 0)
                    DefectsData.AddTrackEventOnCurrentPosition(lane, defectType & InspectionDefectType.NotLane, laneMask);
        }

        /// <summary>The lanes (one bit each) that are waste at a repeat position.</summary>
        public uint GetWasteMask(double position)
        {
            uint mask = 0;
            for (int lane = 0; lane < DefectsData.Lanes; lane++)
                if (DefectsData.LaneWaste[lane].IsWaste(position) != null)
                    mask |= 1u << lane;
            return mask;
        }

        /// <summary>The live position goes to the highest one recorded (machine stopped).</summary>
        public void UpdateAllToMaximum() => DefectsData.Position = DefectsData.Maximum;

        /// <summary>A defect on a lane (0-based) at the live position of the roll map.</summary>
        public void AddInspectionDefect(int lane, InspectionDefectType defectType)
        {
            DefectsData.AddInspectionDefectOnCurrentPosition(lane, defectType, 1u << lane);
        }

        public void AddWebWaste() => DefectsData.AddWebWasteOnCurrentPosition();

        /// <summary>Marks where a lane's inspection was turned on or off.</summary>
        public void AddLaneInspectionBookmark(int lane, bool enabled) => DefectsData.SetLaneEnabled(lane, enabled);

        public void LivePositionIncrementToMaximum() => DefectsData.IncrementCurrentPositionAndMaximum();

        public void AddBookmark(ICustomizableBookmark bookmark) => DefectsData.CustomBookmarks.Add(bookmark);

        public ICustomizableBookmark[] GetBookmarks(int repeatIndex) => DefectsData.CustomBookmarks.GetRepeatRange(repeatIndex, repeatIndex);

        public void RemoveBookmark(ICustomizableBookmark bookmark) => DefectsData.CustomBookmarks.Remove(bookmark.RepeatNumber, bookmark.Type);

        /// <summary>The roll map written in the roll folder, or null if there is none.</summary>
        public static DefectsData ReadDefectsData(string rollDirectory)
        {
            var path = Path.Combine(rollDirectory, RollMapFileName);
            if (!File.Exists(path))
                return null;
            using (var reader = new BinaryReader(File.OpenRead(path)))
                return nqRegisterKnownBinaryTubeScanTypes.Instance.BinaryRead(reader);
        }

        private static void WriteDefectsData(string rollDirectory, DefectsData defectsData)
        {
            var path = Path.Combine(rollDirectory, RollMapFileName);
            using (var writer = new BinaryWriter(File.Create(path + ".new")))
                nqRegisterKnownBinaryTubeScanTypes.Instance.BinaryWrite(writer, defectsData);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(path + ".new", path);
        }

        private void Write(DefectFileEntryData entry)
        {
            lock (m_Lock)
            {
                if (m_DefectFile == null)
                    throw new InvalidOperationException("No roll is open for recording.");
                m_DefectFile.WriteEntry(entry);
            }
        }
    }
}
