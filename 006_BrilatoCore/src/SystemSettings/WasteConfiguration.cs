/*
 * Holds auto-waste settings: activation count, sample distance, sample storage, the auto-waste
 * direction mode and a minimum web speed in m/min. The two integer counts pass through
 * AuxMath.LimitValue with a lower bound of 1. A legacy boolean mode property is accepted only to
 * translate into the enum selection.
 */
using System;
using System.ComponentModel;
using AuxiliaryFunctions;
using TubeContracts.Configuration;

namespace Brilato.Core.SystemSettings
{
    [Obsolete("Use JalbeNix.RollMap.Settings.AutoWasteSettings instead.")]
    public class WasteConfiguration
    {
        private int activationCount = 5;
        private int sampleDistance = 50;
        private bool _StoreSamples = true;
        private int _MinFastWebModeSpeed_m_per_min = 100;
        private AutoWasteMode _AutoWasteModeSelection = TubeContracts.Configuration.AutoWasteMode.BothDirections;

        [DefaultValue(5)]
        public int ActivationCount
        {
            get
            {
                return this.activationCount;
            }
            set
            {
                // Passed through AuxMath.LimitValue with bounds 1 and int.MaxValue.
                this.activationCount = AuxMath.LimitValue(value, 1, int.MaxValue);
            }
        }

        [DefaultValue(50)]
        public int SampleDistance
        {
            get
            {
                return this.sampleDistance;
            }
            set
            {
                // Uses the same limiting bounds as ActivationCount.
                this.sampleDistance = AuxMath.LimitValue(value, 1, int.MaxValue);
            }
        }

        [DefaultValue(true)]
        public bool StoreSamples
        {
            get { return _StoreSamples; }
            set { _StoreSamples = value; }
        }

        /// <summary>
        /// Only ever holds null, so AutoWasteMode always reads back as null.
        /// </summary>
        private bool? _AutoWasteMode = null;

        [DefaultValue((string)null)]
        public bool? AutoWasteMode
        {
            get
            {
                return _AutoWasteMode;
            }
            set
            {
                // True maps to BothDirections and false to NoAutoWaste. A null assignment leaves
                // the selection unchanged.
                if (value.HasValue)
                {
                    AutoWasteSelection = value.Value ? TubeContracts.Configuration.AutoWasteMode.BothDirections : TubeContracts.Configuration.AutoWasteMode.NoAutoWaste;  //compatibility to old CfgDefect.cfg file
                    _AutoWasteMode = null;
                }
            }
        }

        /// <summary>
        /// Any selection other than NoAutoWaste counts as enabled, including the default
        /// BothDirections.
        /// </summary>
        public bool AutoWasteEnabled { get { return AutoWasteSelection != TubeContracts.Configuration.AutoWasteMode.NoAutoWaste; } }

        public AutoWasteMode AutoWasteSelection
        {
            get { return _AutoWasteModeSelection; }
            set { _AutoWasteModeSelection = value; }
        }

        /// <summary>
        /// Unlike the counts, this value is stored without any limit.
        /// </summary>
        public int MinFastWebModeSpeed_m_per_min {
            get { return _MinFastWebModeSpeed_m_per_min; }
            set { _MinFastWebModeSpeed_m_per_min = value; }
        } 
    }
}
