/*
 * Combines two equally laid out images pixel by pixel inside the task's region. ArithmeticalTask
 * walks source, second source and target together and writes Operate of each pixel pair, per byte
 * for gray images and per low three channels for 32-bit color. Each subclass supplies one Operate,
 * and most of them add Bias and clamp to 0–255. The remaining classes write a single value into a
 * target pixel in different ways, including a blend of new and existing channels by a transparency
 * share.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Brilato.Core.ImageProcessing
{
    public abstract class ArithmeticalTask : ImageTask
    {
        /// <summary>
        /// Added to the raw result before clamping in Subtract, Add, Multiply, Divide, Or, And,
        /// Jaltelio and OrNot; AbsOfDifference, AbsOfDifference128 and Complement ignore it.
        /// </summary>
        public byte Bias { get; set; }
        public abstract byte Operate(byte input1, byte input2);
        /// <summary>
        /// Second operand. It is stepped with the same stride or width as the source, so it needs
        /// the same layout.
        /// </summary>
        public IntPtr SourceImagePointer2 { get; set; }

        public unsafe override void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            bool isGrayImage = stride - width < 4; 
            ExecutionInfo info = GetExecutionInfo(width, height);
            Rectangle roi = info.Roi;

            if (isGrayImage)
            {
                // All three pointers get the same start from info, so each target pixel combines
                // the inputs at the same position.
                var ptrSource = info.GetStartPointer((byte*)sourceImagePointer, stride);
                var ptrSource2 = info.GetStartPointer((byte*)SourceImagePointer2, stride);
                var ptrTarget = info.GetStartPointer((byte*)targetImagePointer, stride);

                for (int j = roi.Top; j < roi.Bottom; j++)
                {                   
                    var pS = ptrSource;
                    var pS2 = ptrSource2;
                    var pT = ptrTarget;
                    
                    for (int i = roi.Left; i < roi.Right; i++)
                    {
                        *pT = Operate(*pS, *pS2);
                        
                        pS++;
                        pS2++;
                        pT++;
                    }

                    // Rows advance from the row start by stride rather than from the inner
                    // pointers, which skips row padding.
                    ptrSource += stride;
                    ptrSource2 += stride;
                    ptrTarget += stride;
                }
            }
            else
            {
                // Color rows are counted in 32-bit pixels, so width is the row length.
                var ptrSource = info.GetStartPointer((uint*)sourceImagePointer, width);
                var ptrSource2 = info.GetStartPointer((uint*)SourceImagePointer2, width);
                var ptrTarget = info.GetStartPointer((uint*)targetImagePointer, width);

                for (int j = roi.Top; j < roi.Bottom; j++)
                {                  
                    var pS = ptrSource;
                    var pS2 = ptrSource2;
                    var pT = ptrTarget;


                    // Each output pixel gets a full top byte, and then its three low bytes are
                    // combined channel by channel, each through Operate.
                    for (int i = roi.Left; i < roi.Right; i++)
                    {                   
                        *pT = 0xFF000000;
                        *pT |= (uint)Operate((byte)(*pS >> 0), (byte)(*pS2 >> 0)) << 0;
                        *pT |= (uint)Operate((byte)(*pS >> 8), (byte)(*pS2 >> 8)) << 8;
                        *pT |= (uint)Operate((byte)(*pS >> 16), (byte)(*pS2 >> 16)) << 16;
                        pS++;
                        pS2++;
                        pT++;
                    }

                    ptrSource += width;
                    ptrSource2 += width;
                    ptrTarget += width;
                }
            }
        }
    }

    public class Subtract : ArithmeticalTask
    {
        public Subtract()
        {
            Bias = 127;
        }

        public override byte Operate(byte minuend, byte subtrahend)
        {
            // Bias 127 puts equal inputs at mid gray: 100 − 150 + 127 gives 77, and 200 − 0 + 127
            // = 327 is clamped to 255.
            return (byte)Math.Max(0, Math.Min(255, Bias + minuend - subtrahend));
        }
    }

    public class AbsOfDifference : ArithmeticalTask
    {
        public override byte Operate(byte minuend, byte subtrahend)
        {
            // |a − b| is already within 0–255, so no clamping is needed.
            return (byte)Math.Abs(minuend - subtrahend);
        }
    }

    public class AbsOfDifference128 : ArithmeticalTask
    {
        public override byte Operate(byte minuend, byte subtrahend)
        {
            // Shifts the signed difference by 128 and clamps it: 10 − 200 + 128 = −62 gives 0.
            var value = minuend - subtrahend + 128;
            return (byte) (value > 255 ? 255 : (value < 0 ? 0 : value));
        }
    }

    public class Add : ArithmeticalTask
    {
        public override byte Operate(byte summand, byte addend)
        {
            // With Bias 0, 200 + 100 gives 300, which is clamped to 255.
            return (byte)Math.Max(0, Math.Min(255, Bias + summand + addend));
        }
    }

    public class Multiply : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte input2)
        {
            // The product can reach 65025, so any product above 255 − Bias saturates: 16 × 16 =
            // 256 gives 255.
            return (byte)Math.Max(0, Math.Min(255, Bias + input1 * input2));
        }
    }

    public class Divide : ArithmeticalTask
    {
        public override byte Operate(byte numerator, byte divider)
        {
            // Integer division. A divider of 0 saturates the result to 255.
            if (divider == 0)
                return 255;
            // Example: 200 / 3 gives 66 before Bias is added.
            return (byte)Math.Max(0, Math.Min(255, Bias + numerator / divider));
        }
    }

    public class Or : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte input2)
        {
            return (byte)Math.Max(0, Math.Min(255, Bias + (input1 | input2)));
        }
    }

    public class And : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte input2)
        {
            return (byte)Math.Max(0, Math.Min(255, Bias + (input1 & input2)));
        }
    }

    public class Jaltelio : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte subtrahend)
        {
            return (byte)Math.Max(0, Math.Min(255, Bias + (input1 ^ subtrahend)));
        }
    }

    public class OrNot : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte subtrahend)
        {
            // The cast keeps the low 8 bits of the inverted int, so 0x0F becomes 0xF0.
            var negSubtrahend = (byte)(~subtrahend);
            return (byte)Math.Max(0, Math.Min(255, Bias + (input1 | negSubtrahend)));
        }
    }

    public class Complement : ArithmeticalTask
    {
        public override byte Operate(byte input, byte unused)
        {
            // Bitwise inverse of the first input only: 0 gives 255 and 200 gives 55.
            return (byte)(~input);
        }
    }

    public class AssignEqualsByte : IAssignOperator<byte>
    {
        public unsafe void Assign(byte value, void* target)
        {
            *(byte*)target = value;
        }
    }

    public class AssignOrByte : IAssignOperator<byte>
    {
        /// <summary>
        /// Merges bits into the existing byte, so bits that are already set are never cleared.
        /// </summary>
        public unsafe void Assign(byte value, void* target)
        {
            *(byte*)target |= value;
        }
    }

    public class AssignEqualsUint : IAssignOperator<uint>
    {
        public unsafe void Assign(uint value, void* target)
        {
            *(int*)target = (int)value;
        }

    }

    public class AssignEqualsUintKeepBlue : IAssignOperator<uint>
    {
        public unsafe void Assign(uint value, void* target)
        {
            // Keeps the target's lowest byte (its first byte in memory on a little-endian machine)
            // and writes the upper three bytes of value. Example: target 0x11223344 and value
            // 0xAABBCCDD give 0xAABBCC44.
            byte buffer = (*(byte*)target);
            *(int*)target = ((int)(value >> 8)) << 8;
            *(int*)target |= buffer;
        }

    }

    public class AssignOrUint : IAssignOperator<uint>
    {
        public unsafe void Assign(uint value, void* target)
        {
            *(uint*)target |= value;
        }
    }

    public abstract class AssignWithTransparency<T> : IAssignOperator<T>
    {
        private double transparency = 0.5;
        protected double Opaqueness { get; private set; } = 0.5;
        /// <summary>
        /// The setter keeps Opaqueness equal to 1 − Transparency; both start at 0.5, so they
        /// already match before any set.
        /// </summary>
        public double Transparency { get => transparency; set { transparency = value; Opaqueness = 1 - value; } }

        public abstract unsafe void Assign(T value, void* target);

    }

    public class AssignWithTransparencyUint : AssignWithTransparency<uint>
    {
        public unsafe override void Assign(uint value, void* target)
        {
            // Alpha is taken from value unchanged; only the three low channels are blended with
            // the pixel already in the target.
            uint previousValue = *(uint*)target;

            byte a = (byte)(value >> 24);
            byte r = (byte)(value >> 16);
            byte g = (byte)(value >> 8);
            byte b = (byte)(value >> 0);

            byte rNew = ImageTask.CalculateOverlayPixel(r, (byte)(previousValue >> 16), Opaqueness, Transparency);
            byte gNew = ImageTask.CalculateOverlayPixel(g, (byte)(previousValue >> 8), Opaqueness, Transparency);
            byte bNew = ImageTask.CalculateOverlayPixel(b, (byte)(previousValue >> 0), Opaqueness, Transparency);

            *(uint*)target = ((uint)a << 24) + (uint)(rNew << 16) + (uint)(gNew << 8) + bNew;
        }
    }
}
