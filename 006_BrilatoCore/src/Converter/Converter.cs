using System;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.Converter
{
    /// <summary>
    /// some simple converter classes derived from ITubeConverter.
    /// the purpose of these classes is to:
    /// a) to wrap our homemade math functions if someone likes to overwrite them with her own implementation.
    /// b) to easily replace the class by another technologie i.e. Intrinsics by dynamically load the class from an assambly.
    /// </summary>
    public abstract class Converter<I, S, T> : IConverter where I : new()
    {
        // ReSharper disable StaticFieldInGenericType
        protected static I instance;
        // ReSharper restore StaticFieldInGenericType

        static Converter()
        {
            // Runs once per closed generic type, so every Converter<I, S, T> combination holds its
            // own single instance.
            instance = new I();
        }

        public static I Instance => instance;

        public abstract T Convert(S value);

        public abstract S ConvertBack(T value);

        /// <summary>
        /// Truncates toward zero, then raises even values by one: 4.7 gives 5, 6.2 gives 7, 5.9
        /// gives 5, and -2.5 gives -1.
        /// </summary>
        public static int NearestOdd(double number)
        {
            int k = (int)number;
            if (k % 2 == 0)
                k++;
            return k;
        }
    }
}
