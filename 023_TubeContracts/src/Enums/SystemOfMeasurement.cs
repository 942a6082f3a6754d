/*
 * Unit system choice; Metric is 0 and so the default value.
 */
namespace TubeContracts.Enums;

public enum SystemOfMeasurement
{
    Metric = 0,
    Imperial = 1,
}
