/*
 * Keeps a pixel width and height as a mutable value object. The setters notify only on a real
 * change, equality and hashing use both dimensions, and ToGdiSize converts it to
 * System.Drawing.Size.
 */
namespace TubeContracts.DataClasses
{
    /// <summary>
    /// Width and height in pixels, as stored in the settings files. A change of either is raised
    /// as PropertyChanged and as ChainedPropertyChanged, so the owning settings can report it.
    /// </summary>
    public class Size : ChainableDataClass
    {
        private int m_Width;
        private int m_Height;

        /// <summary>
        /// Both dimensions start at 0.
        /// </summary>
        public Size()
        {
        }

        /// <summary>
        /// Fields are written directly, so building a size raises no change events.
        /// </summary>
        public Size(int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        public static Size GetSize(int width, int height) => new Size(width, height);

        /// <summary>A square size.</summary>
        public static Size GetSize(int size) => new Size(size, size);

        public int Width
        {
            get => m_Width;
            set
            {
                // Assigning the current width again does nothing.
                if (value != m_Width)
                {
                    m_Width = value;
                    NotifyPropertyChanged();
                    NotifyChainedPropertyChanged();
                }
            }
        }

        public int Height
        {
            get => m_Height;
            set
            {
                // Assigning the current height again does nothing.
                if (value != m_Height)
                {
                    m_Height = value;
                    NotifyPropertyChanged();
                    NotifyChainedPropertyChanged();
                }
            }
        }

        public System.Drawing.Size ToGdiSize()
        {
            return new System.Drawing.Size(Width, Height);
        }

        public static bool operator ==(Size a, Size b) => ReferenceEquals(a, b) || (a is object && b is object && a.Width == b.Width && a.Height == b.Height);

        public static bool operator !=(Size a, Size b) => !(a == b);

        public override bool Equals(object obj) => obj is Size other && this == other;

        /// <summary>
        /// Width is scaled before the XOR, so swapped sizes differ: 3x5 gives 1191 ^ 5 = 1186,
        /// while 5x3 gives 1985 ^ 3 = 1986.
        /// </summary>
        public override int GetHashCode() => Width * 397 ^ Height;
    }
}
