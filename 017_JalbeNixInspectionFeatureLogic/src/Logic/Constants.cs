/*
 * Declares a single public integer constant, fixed at compile time, for other code to reference.
 */
namespace JalbeNix.InspectionFeatureLogic.Logic
{
    public class Constants
    {
        public const int DetectionLogicErrorMask = 64767;
    }
}
