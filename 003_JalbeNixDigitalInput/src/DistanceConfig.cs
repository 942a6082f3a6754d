/*
 * Function config with one extra numeric field, a distance in millimetres. It is read from the
 * second semicolon-separated entry and written back the same way, using invariant culture in both
 * directions.
 */
using System;
using System.Globalization;
using TubeContracts.Configuration;
using System.Xml.Serialization;
using AuxiliaryFunctions;

namespace JalbeNix.DigitalInput
{
    public class DistanceConfig : FunctionConfig, IDistanceConfig
    {
        private double m_DistanceMM;

        /// <summary>
        /// The distance comes from the entry just after the base parameters, index 1; a missing or
        /// unparsable entry leaves it 0. Example: "Distance;12.5" gives 12.5, and ToText returns
        /// "Distance;12.5" again.
        /// </summary>
        public DistanceConfig(string[] text)
            : base(text)
        {
            if (text.Length >= RequiredParameters)
            {
                double distanceMM;
				double.TryParse(text[base.RequiredParameters], NumberStyles.Float, CultureInfo.InvariantCulture, out distanceMM);
                m_DistanceMM = distanceMM;
            }
        }

        public override string ToText()
        {
				return Join
				(
                    base.ToText(),
                    DistanceMM.ToString(CultureInfo.InvariantCulture)
                );
        }

        public override int RequiredParameters
        {
            get { return base.RequiredParameters + 1; }
        }

        public double DistanceMM
        {
            get { return m_DistanceMM; }
            set { SetProperty(ref m_DistanceMM, value, "DistanceMM"); }
        }

        public override bool Equals(object obj)
        {
            DistanceConfig other = obj as DistanceConfig;
            return
                other != null &&
                other.DistanceMM == DistanceMM &&
                base.Equals(obj);
        }

        /// <summary>
        /// All instances share one hash code, so objects that Equals matches always hash alike.
        /// </summary>
        public override int GetHashCode()
		{
			return "DistanceConfig".GetHashCode();
        }
    }
}
