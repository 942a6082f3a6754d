/*
 * Generic base for two-way value converters. It exposes one shared instance per concrete type TI
 * through a static field, which is created when the closed generic type is first used.
 */
using System;

namespace Brilato.Core.Converter
{
    public abstract class ConverterBase<TI, TS, T>
        where TI : new()
    {
        private static readonly TI instance = new TI();
        public static TI Instance => instance;

        public abstract T Convert(TS value);

        public abstract TS ConvertBack(T value);

        /// <summary>
        /// Truncates toward zero and adds one when the result is even. For example, 4.7 becomes 4
        /// and then 5, while 7.9 becomes 7.
        /// </summary>
        public int NearestOdd(double number)
        {
            var num = (int) number;

            if (num % 2 == 0)
            {
                num++;
            }

            return num;
        }
    }
}
