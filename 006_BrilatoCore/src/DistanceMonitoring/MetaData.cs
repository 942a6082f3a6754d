/*
 * Holds a single inspection measurement and its optional partner result, tagged with a repeat
 * number and zone. Sorting uses Repeat in descending order, and the text form shows a second line
 * when the partner is in use.
 */
using System;
using TubeContracts.Inspection;

namespace Brilato.Core.DistanceMonitoring
{
    public class MetaData : IComparable, IMetaData
    {
        public int Repeat { get; set; }
        public int ZoneID { get; set; }
        public IIconBasedMeasurementResult Result { get; set; }
        public IIconBasedMeasurementResult PartnerResult { get; set; }

        /// <summary>
        /// Compares the other record's Repeat against this one, so a sort puts higher repeats first
        /// (for example 7 before 3); anything that is not a MetaData counts as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            MetaData otherData = obj as MetaData;
            if (otherData != null)
            {
                return otherData.Repeat.CompareTo(Repeat);
            }
            return 0;
        }

        public override string ToString()
        {
            string s = GetString(Result);
            if (PartnerResult.InUse)
            {
                s += "\n" + GetString(PartnerResult);
            }
            return s;
        }

        private string GetString(IIconBasedMeasurementResult result)
        {
            return string.Format("Repeat: {0}; Zone: {1}; {2}", Repeat, ZoneID, result);
        }
    }
}
