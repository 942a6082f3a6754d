using System.Collections.Generic;

namespace TubeContracts.Inspection.Features.DeltaE
{
    /// <summary>
    /// The Delta-E measurement zones of the job.
    /// </summary>
    public interface IDeltaEZoneSettings
    {
        List<IDeltaEZoneData> Zones { get; set; }
    }
}
