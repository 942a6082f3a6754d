using System;
using System.IO;
using System.Runtime.InteropServices;
using Native;

namespace TubeRecorder.DefectFile
{
    /// <summary>
    /// The defect file of a roll (rollmap.tdf): a DefectFileHeaderStruct, then the entries one
    /// after the other. A writer appends entries and keeps the header's counts up to date on
    /// Flush; readers walk the entries from the start while the file may still grow.
    /// </summary>
    public class nqDefectFile : IDisposable
    {
        public enum nqDefectFileMode
        {
            ReadOnly,
            ReadWrite,
        }

        public const uint CurrentFileVersion = 3;

        private readonly FileStream m_Stream;
        private readonly BinaryReader m_Reader;
        private readonly BinaryWriter m_Writer;
        private DefectFileHeaderStruct m_Header;
        private long m_ReadPosition;

        /// <summary>Opens an existing defect file for reading.</summary>
        public nqDefectFile(string directory, string fileName) : this(directory, fileName, nqDefectFileMode.ReadOnly)
        {
        }

        /// <summary>
        /// For ReadWrite, continues the file of the roll after its last flush, or starts a new one.
        /// </summary>
        public nqDefectFile(string directory, string fileName, nqDefectFileMode mode)
        {
            FilePath = Path.Combine(directory, fileName);
            Mode = mode;
            if (mode == nqDefectFileMode.ReadWrite)
            {
                Directory.CreateDirectory(directory);
                m_Stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                m_Writer = new BinaryWriter(m_Stream);
                if (m_Stream.Length >= HeaderSize)
                {
                    // entries written after the last flush are not counted in the header: they go
                    m_Header = ReadHeader(m_Stream);
                    m_Stream.SetLength(Math.Max(HeaderSize, m_Header.FileSize));
                    m_Stream.Seek(0, SeekOrigin.End);
                }
                else
                {
                    m_Header = new DefectFileHeaderStruct
                    {
                        FileHeaderSize = HeaderSize,
                        FileVersion = CurrentFileVersion,
                        EntryInfoSize = DefectFileEntryData.InfoSize,
                        UtcTicks = DateTime.UtcNow.Ticks,
                        MaxDefectAreaSize = (uint)Marshal.SizeOf<DefectAreaHeader>(),
                    };
                }
                Flush();
            }
            else
            {
                m_Stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                m_Header = ReadHeader(m_Stream);
            }
            m_Reader = new BinaryReader(m_Stream);
            m_ReadPosition = HeaderSize;
        }

        /// <summary>A second reader of the same file, with its own read position.</summary>
        public nqDefectFile(nqDefectFile other) : this(Path.GetDirectoryName(other.FilePath), Path.GetFileName(other.FilePath), nqDefectFileMode.ReadOnly)
        {
        }

        public static int HeaderSize => Marshal.SizeOf<DefectFileHeaderStruct>();

        public string FilePath { get; }

        public nqDefectFileMode Mode { get; }

        public DefectFileHeaderStruct Header => m_Header;

        public int MaxColumns => (int)m_Header.ReferenceEntryMaxColumns;

        public int MaxRows => (int)m_Header.ReferenceEntryMaxRows;

        public bool HasReference => m_Header.ReferenceEntries > 0;

        /// <summary>The entry read last by ReadHeadersAndNext.</summary>
        public DefectFileEntryData CurrentEntry { get; private set; }

        /// <summary>The header of the defect file at the path.</summary>
        public static DefectFileHeaderStruct ReadHeader(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return ReadHeader(stream);
        }

        private static DefectFileHeaderStruct ReadHeader(Stream stream)
        {
            var bytes = new byte[HeaderSize];
            stream.Position = 0;
            if (stream.Read(bytes, 0, bytes.Length) != bytes.Length)
                throw new InvalidDataException("The defect file has no header.");
            var header = DefectFileEntryData.FromBytes<DefectFileHeaderStruct>(bytes);
            if (header.FileHeaderSize != HeaderSize)
                throw new InvalidDataException("This is no defect file of this version.");
            return header;
        }

        /// <summary>Back to the first entry.</summary>
        public void Rewind()
        {
            m_ReadPosition = m_Header.FileHeaderSize;
            CurrentEntry = null;
        }

        /// <summary>Reads the next entry into CurrentEntry; false at the end (or where the writer is).</summary>
        public bool ReadHeadersAndNext()
        {
            lock (m_Stream)
            {
                if (m_ReadPosition + DefectFileEntryData.InfoSize > m_Stream.Length)
                    return false;
                var writePosition = m_Stream.Position;
                try
                {
                    m_Stream.Position = m_ReadPosition;
                    CurrentEntry = DefectFileEntryData.Read(m_Reader);
                    m_ReadPosition = m_Stream.Position;
                    return true;
                }
                catch (EndOfStreamException)
                {
                    return false;
                }
                finally
                {
                    if (Mode == nqDefectFileMode.ReadWrite)
                        m_Stream.Position = writePosition;
                }
            }
        }

        /// <summary>The first reference entry into CurrentEntry; false if there is none.</summary>
        public bool ReadFirstReference() => ReadEntry(entry => entry.IsReference, false);

        /// <summary>The last reference entry written so far into CurrentEntry; false if there is none.</summary>
        public bool ReadLastReference() => ReadEntry(entry => entry.IsReference, true);

        /// <summary>
        /// The reference the defect entry of the repeat was recorded against (the last reference
        /// entry before it) into CurrentEntry; false if there is no such defect entry or no
        /// reference before it.
        /// </summary>
        public bool ReadReferenceEntry(int aDefectEntryIndex)
        {
            FindDefectEntry(aDefectEntryIndex, out _, out var reference);
            CurrentEntry = reference;
            return reference != null;
        }

        /// <summary>
        /// The defect entry of the repeat (the index the roll map gives a defect) into
        /// CurrentEntry, its defect pixels onto the image (which holds its reference), and its
        /// defect areas; false if the file has no defect entry of the repeat. The entry is shown
        /// in the frame of its reference: it takes the reference's size.
        /// </summary>
        public bool ReadDefectEntry(int aDefectEntryIndex, ExclusiveNativeBuffer aDefectImage, out DefectAreaHeader[] aDefectAreas)
        {
            aDefectAreas = Array.Empty<DefectAreaHeader>();
            FindDefectEntry(aDefectEntryIndex, out var defect, out var reference);
            CurrentEntry = defect;
            if (defect == null)
                return false;
            if (reference != null)
            {
                defect.AssociatedReferenceColumnsInUse = reference.AssociatedReferenceColumnsInUse;
                defect.AssociatedReferenceRowsInUse = reference.AssociatedReferenceRowsInUse;
            }
            aDefectAreas = defect.DefectAreas;
            Brilato.Core.nqExclusiveNativeBufferFileExtension.AsDefectImageToBuffer(defect, aDefectImage);
            return true;
        }

        /// <summary>
        /// Walks the entries from the start up to the defect entry of the repeat; the reference
        /// is the last reference entry before it. Both null if the repeat has no defect entry.
        /// </summary>
        private void FindDefectEntry(int aDefectEntryIndex, out DefectFileEntryData defect, out DefectFileEntryData reference)
        {
            defect = reference = null;
            Rewind();
            while (ReadHeadersAndNext())
            {
                if (CurrentEntry.IsReference)
                {
                    reference = CurrentEntry;
                }
                else if (CurrentEntry.CurrentRepeatNumber == (ulong)aDefectEntryIndex)
                {
                    defect = CurrentEntry;
                    return;
                }
            }
            reference = null;
        }

        /// <summary>Walks the entries from the start; CurrentEntry is the first (or last) that matches.</summary>
        private bool ReadEntry(Func<DefectFileEntryData, bool> match, bool last)
        {
            DefectFileEntryData found = null;
            Rewind();
            while (ReadHeadersAndNext())
            {
                if (match(CurrentEntry))
                {
                    found = CurrentEntry;
                    if (!last)
                        break;
                }
            }
            CurrentEntry = found;
            return found != null;
        }

        /// <summary>Appends the entry and counts it in the header.</summary>
        public void WriteEntry(DefectFileEntryData entry)
        {
            if (Mode != nqDefectFileMode.ReadWrite)
                throw new InvalidOperationException("The defect file is open for reading only.");
            lock (m_Stream)
            {
                m_Stream.Seek(0, SeekOrigin.End);
                entry.Write(m_Writer);
                m_Header.TotalEntries++;
                if (entry.IsReference)
                {
                    m_Header.ReferenceEntries++;
                    m_Header.ReferenceEntryMaxColumns = Math.Max(m_Header.ReferenceEntryMaxColumns, entry.AssociatedReferenceColumnsInUse);
                    m_Header.ReferenceEntryMaxRows = Math.Max(m_Header.ReferenceEntryMaxRows, entry.AssociatedReferenceRowsInUse);
                    m_Header.MaxReferenceSize = Math.Max(m_Header.MaxReferenceSize, (uint)entry.ImageData.Length);
                }
                else
                {
                    m_Header.DefectEntries++;
                    m_Header.MaxBlobSize = Math.Max(m_Header.MaxBlobSize, (uint)entry.BlobsData.Length);
                }
                m_Header.RepeatCount = Math.Max(m_Header.RepeatCount, (int)entry.CurrentRepeatNumber + 1);
                m_Header.NotInspectedCount += entry.NotInspectedRepeats;
            }
        }

        /// <summary>Writes the header with the counts so far and puts everything on the disk.</summary>
        public void Flush()
        {
            if (Mode != nqDefectFileMode.ReadWrite)
                return;
            lock (m_Stream)
            {
                m_Header.FileSize = m_Stream.Length;
                WriteHeader();
                m_Stream.Flush(true);
            }
        }

        private void WriteHeader()
        {
            var position = m_Stream.Position;
            m_Stream.Position = 0;
            m_Writer.Write(DefectFileEntryData.ToBytes(m_Header));
            m_Writer.Flush();
            m_Stream.Position = Math.Max(position, HeaderSize);
        }

        public void Dispose()
        {
            Flush();
            m_Stream.Dispose();
        }
    }
}
