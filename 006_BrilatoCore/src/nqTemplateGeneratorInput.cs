/*
 * Holds two flags, both false by default, that select which template sets get calculated.
 */
using System.Collections.Concurrent;

namespace Brilato.Core
{
    public class nqTemplateGeneratorInput
    {
        public bool CalculateMinMaxTemplates = false;
        public bool CalculateInspectionZonesTemplates = false;
    }
}
