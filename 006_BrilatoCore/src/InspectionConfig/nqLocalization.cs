/*
 * Defines a StringDictionary subclass that adds no members.
 */
using System.Collections.Specialized;

namespace Brilato.Core.InspectionConfig
{
    public class nqLocalization : StringDictionary
    {
    }
}
