/*
 * Records where the reference image sits: its repeat number, the repeat count since the last
 * program reset and an absolute line number. Update sets all three together from its argument,
 * shared production data and the two injected services. Reset zeroes them.
 */
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.Structs;

namespace Brilato.Core
{
    public class ReferenceRepeatNumbers : IReferenceRepeatNumbers
    {

        IReferenceImageService m_ReferenceImageService;
        IStatisticsService m_StatisticsService;

        public ReferenceRepeatNumbers(IReferenceImageService serv, IStatisticsService stat)
        {
            m_ReferenceImageService = serv;
            m_StatisticsService = stat;
        }


        public int RepeatNumberOfReferenceImageSinceLastProgramReset { get; private set; }

        public int RepeatNumberOfReferenceImage { get; private set; }

        public long LineNumberOfReferenceImage { get; private set; }

        public void Reset()
        {
            RepeatNumberOfReferenceImage = 0;
            RepeatNumberOfReferenceImageSinceLastProgramReset = 0;
            LineNumberOfReferenceImage = 0;
        }

        public void Update(int repeatNumber, sRegistration reg)
        {
            // This count comes from the shared production-data singleton, not from the caller.
            RepeatNumberOfReferenceImageSinceLastProgramReset = tsProductionData.Instance.NumberOfRepeatsSinceLastProgramReset;
            RepeatNumberOfReferenceImage = repeatNumber;
            LineNumberOfReferenceImage = m_StatisticsService.ProcessedLines + m_ReferenceImageService.CameraRepeatY + reg.RegY;
        }
    }


}
