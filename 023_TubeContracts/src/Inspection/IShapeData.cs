/*
 * Shape base: its own Id and the Id of its parent.
 */
namespace TubeContracts.Inspection.Features.Measurement
{
    public interface IShapeData
    {
        int Id { get; set; }

        int ParentId { get; set; }
    }
}
