/*
 * Reports a template run: whether it failed, which template sets are ready, and test values.
 */
namespace Brilato.Core
{
    public class nqTemplateGeneratorResult
    {
        public bool Failed = false;
        public bool NewMinMaxReady = false;
        public bool NewInspectionZonesReady = false;
        public int[] testValues;
    }
}
