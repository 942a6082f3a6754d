/*
 * Pen kinds are three sizes and Accepted, numbered 0 to 3 in declaration order.
 */
using TubeContracts.Localization;
using TubeContracts.Resources;

namespace TubeContracts.Configuration
{
    public enum PenType
    {
        Small,
        Medium,
        Large,
        Accepted
    }
}
