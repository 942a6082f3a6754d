/*
 * Gives a custom flag bookmark a color and a repeat position, and keeps a frozen pen that matches
 * the color for drawing. Red shares one static frozen pen, while any other color gets its own pen
 * built with the base pen's thickness. The binary form adds a self-sized block after the base
 * data, and reading skips any bytes that block declares beyond the fields it knows.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using TubeContracts.Enums.Extensions;

namespace TubeSystem.Objects.Bookmarks
{
    public class BookmarkColoredFlag : BookmarkCustom
    {
        /// <summary>
        /// Byte count of the extension block: two Int32 header fields (8), four color bytes (4) and
        /// the double Pos (8), which gives 20.
        /// </summary>
        private const int Version0Size = 20;
        private static readonly Pen s_DefPen;

        private Color m_Color = Colors.Red;
        /// <summary>
        /// The static constructor has already run when this initializer executes, so a new flag
        /// starts with the shared red pen and no per-instance allocation.
        /// </summary>
        private Pen m_Pen = s_DefPen;

        public BookmarkColoredFlag(int repeatNumber) : base(CustomizableBookmarkType.Flag, repeatNumber) 
        {    
        }

        public Color Color
        {
            get => m_Color;
            set
            {
                if (m_Color != value)
                {
                    m_Color = value;
                    if(m_Color != Colors.Red)
                    {
                        // Pens for non-red colors take their thickness from the base pen, so they
                        // draw at the same width as other bookmarks.
                        m_Pen = new Pen( new SolidColorBrush(m_Color) ,base.Pen.Thickness );
                    }
                    else
                    {
                        m_Pen = s_DefPen;
                    }
                    // Freezing makes the pen immutable, so the shared red pen can be reused by
                    // every instance without one of them changing it.
                    m_Pen.Freeze();
                }
            }
        }

        public override Pen Pen => m_Pen;

        public double Pos { get; set; }
        static BookmarkColoredFlag()
        {
            s_DefPen = new Pen( new SolidColorBrush(Colors.Red), s_DefaultPen.Thickness);
            s_DefPen.Freeze();
        }

        public override string ToString() => $"{GetColorName(Color)} {Type.GetDescription()} at Repeat {Pos:0.00} at {CreationDate.ToShortTimeString()} ({CreationDate.ToShortDateString()})";

        private static string GetColorName(Color col)
        {
            // Searches the public static properties of Colors for a close match, so a named color
            // such as Red prints by name, and any other value falls back to its #AARRGGBB text.
            var match = typeof(Colors).GetProperties().FirstOrDefault(p => Color.AreClose((Color)p.GetValue(null), col));
            return match is null ? col.ToString() : match.Name;
        }

        public override void BinaryRead(BinaryReader reader)
        {
                base.BinaryRead(reader);
                // The extension block is read only when the base-read Version is above zero.
                if (Version > 0)
                {
                    var pos = reader.BaseStream.Position;
                    var size = reader.ReadInt32();
                    var reserved = reader.ReadInt32();
                    var r = reader.ReadByte();
                    var g = reader.ReadByte();
                    var b = reader.ReadByte();
                    var a = reader.ReadByte();
                    Pos = reader.ReadDouble();
                    Color = Color.FromArgb(a, r, g, b);
                    var read = (int)(reader.BaseStream.Position - pos);
                    // When the stored size is larger than the bytes consumed here, the rest is
                    // skipped so the stream ends up at the next record, for example size 28 with
                    // 20 bytes read skips 8.
                    if(read < size)
                    {
                        reader.BaseStream.Seek(size - read, SeekOrigin.Current);
                    }
                }
        }

        public override void BinaryWrite(BinaryWriter writer)
        {
            base.BinaryWrite(writer);
            var n = 0;
            // The written layout must match BinaryRead's order: size, reserved zero, then R, G, B,
            // A, then Pos.
            writer.Write(Version0Size);
            writer.Write(n);
            writer.Write(Color.R);
            writer.Write(Color.G);
            writer.Write(Color.B);
            writer.Write(Color.A);
            writer.Write(Pos);
        }
    }
}
