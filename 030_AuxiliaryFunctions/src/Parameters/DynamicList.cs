using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AuxiliaryFunctions.Parameters
{
    /// <summary>
    /// A list of values kept in a settings string ("1;2;3"). Reading past the end gives the
    /// default value; writing past the end grows the list.
    /// </summary>
    public abstract class DynamicList<T>
    {
        private const char Separator = ';';
        private readonly List<T> m_Values;

        protected DynamicList(string text, Func<string, T> parse)
        {
            m_Values = (text ?? string.Empty).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).Select(s => parse(s.Trim())).ToList();
        }

        public T this[int index]
        {
            get { return index >= 0 && index < m_Values.Count ? m_Values[index] : default(T); }
            set
            {
                while (m_Values.Count <= index)
                    m_Values.Add(default(T));
                m_Values[index] = value;
            }
        }

        /// <summary>The first count values (default values past the end).</summary>
        public T[] AsArray(int count)
        {
            return Enumerable.Range(0, count).Select(i => this[i]).ToArray();
        }

        public override string ToString()
        {
            return string.Join(Separator.ToString(), m_Values.Select(v => System.Convert.ToString(v, CultureInfo.InvariantCulture)));
        }
    }

    public class DynamicDoubles : DynamicList<double>
    {
        public DynamicDoubles(string text) : base(text, s => double.Parse(s, CultureInfo.InvariantCulture)) { }
    }

    public class DynamicIntegers : DynamicList<int>
    {
        public DynamicIntegers(string text) : base(text, s => int.Parse(s, CultureInfo.InvariantCulture)) { }
    }
}
