/*
 * Describes a parameter's name and its allowed range of type T. ToString shows int ranges without
 * decimals, so 1000 and 5000 give "[1,000...5,000]" in an English culture, and double ranges with
 * two decimals. Any other T falls back to the type name.
 */
using System;

namespace JalbeNix.Vision.Settings
{
    public class ParameterInfo<T>
    {
        public ParameterInfo(T minimum, T maximum, string name)
        {
            Minimum = minimum;
            Maximum = maximum;
            Name = name;
        }

        public T Minimum { get; }
        public T Maximum { get; }
        public string Name { get; }

        public Type ParameterType => typeof(T);

        public override string ToString()
        {
            if (ParameterType == typeof(int))
            {
                return $"[{Minimum:N0}...{Maximum:N0}]";
            }
            if (ParameterType == typeof(double))
            {
                return $"[{Minimum:N2}...{Maximum:N2}]";
            }
            return base.ToString();
        }
    }
}
