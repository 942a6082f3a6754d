/*
 * Picks the defect output strategy from the IO control settings. The settings object is looked up
 * once when the context is built, but DefectControlMethod is reread on every CurrentStrategy get.
 * There is no preset stage. Force6Lanes doubles the signal duration so both lane halves get time
 * on the outputs.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;

namespace Brilato.Core.SignalOutput
{
    public class DefectFoundContext : ISignalOutputContext
    {
        private IIOControlSettings settings = ((ServiceExtensions.Services[ServiceType.Settings] as ISettingsService)?[SettingsType.IOControl]) as IIOControlSettings;


        public ISignalOutputStrategy CurrentPresetStrategy => null;

        public ISignalOutputStrategy CurrentStrategy
        {
            get
            {
                switch (settings.DefectControlMethod)
                {
                    case DefectSignalOutputMethod.Dynamic4Lanes:
                        return DefectFound4LanesIOStrategy.Instance;
                    case DefectSignalOutputMethod.Force6Lanes:
                        return DefectFound6LanesIOStrategy.Instance;
                    default:
                        return DefectFoundRegularIOStrategy.Instance;
                }
            }
        }

        /// <summary>
        /// Doubling lets the queue switch halves midway: 5 stripes become 10, and
        /// nqSignalQueue.Process calls SwitchIO when 5 remain.
        /// </summary>
        public int GetActualSignalDurationInStripes(int inputSignalDurationInStripes)
        {
            if(settings.DefectControlMethod != DefectSignalOutputMethod.Force6Lanes)
            {
                return inputSignalDurationInStripes;
            }
            return inputSignalDurationInStripes * 2; //default for 6 lane FSmode
        }
    }
}
