/*
 * Exposes one read-only CanHide flag that implementing types report for themselves.
 */
namespace JalbeNix.InspectionFeatureLogic.UI
{
    public interface ICanHide
    {
        bool CanHide { get; }
    }
}
