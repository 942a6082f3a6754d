/*
 * Keeps the gray, red, green and blue tolerance of an inspection as one mutable value object,
 * whose four setters share Set for change reporting and whose equality and hash compare all four
 * channels.
 */
using TubeContracts.DataClasses;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// Tolerance per channel (gray and RGB) of an inspection. A change of a channel is raised as
    /// PropertyChanged and as ChainedPropertyChanged, so the owning settings can report it.
    /// </summary>
    public class InspectionTolerance : ChainableDataClass
    {
        private double m_Gray;
        private double m_Red;
        private double m_Green;
        private double m_Blue;

        public double Gray { get => m_Gray; set => Set(ref m_Gray, value, nameof(Gray)); }
        public double Red { get => m_Red; set => Set(ref m_Red, value, nameof(Red)); }
        public double Green { get => m_Green; set => Set(ref m_Green, value, nameof(Green)); }
        public double Blue { get => m_Blue; set => Set(ref m_Blue, value, nameof(Blue)); }

        /// <summary>
        /// A value equal to the current one writes nothing and raises no event. A NaN always counts
        /// as a change, since NaN never equals itself.
        /// </summary>
        private void Set(ref double field, double value, string propertyName)
        {
            if (value != field)
            {
                field = value;
                NotifyPropertyChanged(propertyName);
                NotifyChainedPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// The same reference, including two nulls, is equal. Exactly one null is unequal.
        /// Otherwise all four channels must match.
        /// </summary>
        public static bool operator ==(InspectionTolerance a, InspectionTolerance b) =>
            ReferenceEquals(a, b) || (a is object && b is object && a.Gray == b.Gray && a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue);

        public static bool operator !=(InspectionTolerance a, InspectionTolerance b) => !(a == b);

        public override bool Equals(object obj) => obj is InspectionTolerance other && this == other;

        /// <summary>
        /// Built from the same four values as equality, so equal tolerances hash alike.
        /// </summary>
        public override int GetHashCode() => (Gray, Red, Green, Blue).GetHashCode();
    }
}
