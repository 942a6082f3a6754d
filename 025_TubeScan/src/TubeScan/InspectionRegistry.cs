using System.Collections.Generic;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace TubeScan
{
    /// <summary>
    /// The inspections run over every repeat, each as a step of one result: registered first,
    /// then fixed by Initialize; Inspect builds a new result of the repeat and puts each
    /// inspection's step in it under the inspection's defect type.
    /// </summary>
    public class InspectionRegistry
    {
        private readonly List<IInspection> m_Registered = new List<IInspection>();
        private IInspection[] m_Inspections = new IInspection[0];

        public void Register(IInspection inspection)
        {
            m_Registered.Add(inspection);
        }

        /// <summary>The inspections registered so far are the ones Inspect runs, in their order.</summary>
        public void Initialize()
        {
            m_Inspections = m_Registered.ToArray();
        }

        public IInspectionResult Inspect(IRegisteredRepeat registeredRepeat)
        {
            var result = new InspectionResult(registeredRepeat, new WasteState[registeredRepeat.RepeatSettings.Lanes.Length]);
            foreach (var inspection in m_Inspections)
            {
                result.InspectionSteps[inspection.DefectType] = inspection.Inspect(registeredRepeat, result.SubSampledResultMask);
            }
            return result;
        }
    }
}
