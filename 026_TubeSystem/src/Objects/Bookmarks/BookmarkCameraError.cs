/*
 * Bookmark for a camera error that carries the error's data and the repeat height, shows them as
 * text, and stores them after the base bookmark's data as a size-prefixed record. BinaryWrite puts
 * the total size first, and BinaryRead uses it to skip any trailing bytes it does not read, so
 * records written with more fields can still be loaded.
 */
using System;
using System.IO;
using System.Text;

namespace TubeSystem.Objects.Bookmarks {
    public class BookmarkCameraError : BookmarkCustom {
        public BookmarkCameraError(int repeatNumber) : base(CustomizableBookmarkType.CameraError, repeatNumber) { }
        public TubeContracts.Hardware.EmergencyError ErrorData { get; set; }
        public double RepeatHeight_mm { get; set; }

        /// <summary>
        /// Fixed bytes of the record are size, reserved, type, start, stop, speed, repeat height
        /// and message length, 4+4+4+8+8+8+8+4 = 48. The message bytes come on top of this.
        /// </summary>
        private const int Version0Size = 4 + 4 + 4 + 8 + 8 + 8 + 8 + 4;

        public override string ToString() {
            // Speed is stored in m/s and shown per minute. Lost repeats convert meters to
            // millimeters, so 2.5 m lost with a 250 mm repeat shows 10.0 repeats. With
            // RepeatHeight_mm at zero, the double division gives infinity or NaN instead of
            // throwing.
            string text = base.ToString() +
                String.Format(": Duration: {0}ms, Speed: {1:0.00}m/min, Lost: {2:0.00}m equals {3:0.0} repeats, ErrorMessage: '{4}'",
                              (int)ErrorData.Stop.Subtract(ErrorData.Start).TotalMilliseconds,
                              ErrorData.CurrentSpeed_MperS * 60.0,
                              ErrorData.LostMeters,
                              1000.0 * ErrorData.LostMeters / RepeatHeight_mm,
                              ErrorData.ErrorMessage);
            return text;
        }

        public override void BinaryRead(BinaryReader reader) {
            base.BinaryRead(reader);
            // Taken after the base data, so lengthRead counts the size field itself, just as
            // Version0Size does.
            var posBeforeRead = reader.BaseStream.Position;

            TubeContracts.Hardware.EmergencyError ed;
            var sizeStoredInStream = reader.ReadInt32();
            var reserved = reader.ReadInt32();
            ed.Type = (TubeContracts.Hardware.EmergencyError.ErrorType)reader.ReadInt32();
            ed.Start = DateTime.FromBinary(reader.ReadInt64());
            ed.Stop = DateTime.FromBinary(reader.ReadInt64());
            ed.CurrentSpeed_MperS = reader.ReadDouble();
            this.RepeatHeight_mm = reader.ReadDouble();
            var errorMessageBytesLength = reader.ReadInt32();
            ed.ErrorMessage = Encoding.UTF8.GetString(reader.ReadBytes(errorMessageBytesLength));
            this.ErrorData = ed;
            var posAfterRead = reader.BaseStream.Position;
            var lengthRead = (int)(posAfterRead - posBeforeRead);
            // Seek pass "unknown" data (that should be structure versions > 1)
            if (lengthRead < sizeStoredInStream) {
                reader.BaseStream.Seek(sizeStoredInStream - lengthRead, SeekOrigin.Current);
            }
        }
        public override void BinaryWrite(BinaryWriter writer) {
            base.BinaryWrite(writer);
            var reserved = 0;
            var errorMessageBytes = Encoding.UTF8.GetBytes(this.ErrorData.ErrorMessage);
            // The size is 48 plus the UTF-8 byte length of the message, for example 51 for three
            // ASCII characters.
            writer.Write(Version0Size + errorMessageBytes.Length);
            writer.Write(reserved);
            writer.Write((int)ErrorData.Type);
            writer.Write(ErrorData.Start.ToBinary());
            writer.Write(ErrorData.Stop.ToBinary());
            writer.Write(ErrorData.CurrentSpeed_MperS);
            writer.Write(RepeatHeight_mm);
            writer.Write(errorMessageBytes.Length);
            writer.Write(errorMessageBytes);
        }
    }
}
