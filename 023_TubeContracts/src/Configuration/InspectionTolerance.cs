namespace TubeContracts.Configuration
{
    /// <summary>
    /// Tolerance per channel (gray and RGB) of an inspection.
    /// </summary>
    public class InspectionTolerance
    {
        public double Gray { get; set; }
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
    }
}
