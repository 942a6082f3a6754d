using System.Windows.Media;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// What a digital input pin does when it triggers.
    /// </summary>
    public enum Functions
    {
        DefectClassification,
        Distance,
        IdColor,
        KeyColor,
        CertainColor
    }

    public enum Triggers
    {
        RisingEdge,
        FallingEdge,
        BothEdges
    }

    /// <summary>
    /// A pin function with its parameters, stored as text.
    /// </summary>
    public interface IFunctionConfig
    {
        Functions Function { get; }

        /// <summary>Number of text fields the function needs.</summary>
        int RequiredParameters { get; }

        string ToText();
    }

    public interface IDistanceConfig : IFunctionConfig
    {
        double DistanceMM { get; set; }
    }

    public interface IColoredDistanceConfig : IDistanceConfig
    {
        Color Color { get; set; }
    }
}
