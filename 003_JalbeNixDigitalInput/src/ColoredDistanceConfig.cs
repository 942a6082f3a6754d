/*
 * Distance-based function config that also carries a display color, which it takes from the flag
 * type passed in at construction rather than from the parsed text. Its equality check adds the
 * color to the distance and function checks of its bases.
 */
using System.Windows.Media;
using TubeContracts.Configuration;
using System.Xml.Serialization;
using System;

namespace JalbeNix.DigitalInput
{
    public class ColoredDistanceConfig : DistanceConfig, IColoredDistanceConfig
    {
        private Color m_Color = Colors.Red;

        /// <summary>
        /// Color stays at the Red default unless text has at least RequiredParameters entries. This
        /// class does not override RequiredParameters, so that count is two. For example,
        /// "KeyColor;3" gives Green, while "KeyColor" alone stays Red.
        /// </summary>
        public ColoredDistanceConfig(DigitalFlagType flagtype, string[] text)
            : base(text)
        {
            if (text.Length >= RequiredParameters)
            {
                switch (flagtype)
                {
                    case DigitalFlagType.IdColor:
                         Color = Colors.Red;
                         break;
                    case DigitalFlagType.KeyColor:
                        Color = Colors.Green;
                        break;
                    case DigitalFlagType.CertainColor:
                        Color = Colors.Yellow;
                        break;
                }
            }
        }

        
		public Color Color
        {
            get { return m_Color; }
            set
            {
                if (value != m_Color)
                {
                    m_Color = value;
                    NotifyPropertyChange("Color");
                }
            }
        }

        public override bool Equals(object obj)
        {
            ColoredDistanceConfig other = obj as ColoredDistanceConfig;
            return 
                other != null && 
                other.Color == Color && 
                base.Equals(obj);
        }

        /// <summary>
        /// Every instance hashes alike, so objects that Equals matches always share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return "ColoredDistanceConfig".GetHashCode();
        }
    }
}
