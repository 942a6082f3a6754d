/*
 * Settings for one input pin: channel, enable flag, edge trigger and a function config rebuilt
 * from text whenever the function or its text changes. Function is excluded from XML and
 * FunctionConfig has no setter, so the function and its parameters travel as FunctionConfigText.
 */
using System;
using TubeContracts.Configuration;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using TubeContracts.Pattern;

namespace JalbeNix.DigitalInput
{
	public class PinConfig : NotifyPropertyChanged, IPinConfig
	{
		private bool m_Enabled;
		public bool Enabled
		{
			get { return m_Enabled; }
			set
			{
				if (value != m_Enabled)
				{
					m_Enabled = value;
					NotifyPropertyChange("Enabled");
				}
			}
		}

        /// <summary>
        /// Starts as a plain FunctionConfig for DefectClassification.
        /// </summary>
        private FunctionConfig m_FunctionConfig = JalbeNix.DigitalInput.FunctionConfig.FromText(Functions.DefectClassification.ToString());
		[XmlIgnore]
		public Functions Function
		{
			get { return m_FunctionConfig.Function; }
			// The new config is built from the bare function name, so any extra parameters reset;
			// switching to Distance gives distance 0. All three dependent properties are notified
			// because each reads the replaced object.
			set
			{
                if (value != Function)
                {
                    FunctionConfig oldconfig = m_FunctionConfig;
                    m_FunctionConfig = JalbeNix.DigitalInput.FunctionConfig.FromText(value.ToString());
                    oldconfig.AssignFromOther(m_FunctionConfig);
                    NotifyPropertyChange("Function");
                    NotifyPropertyChange("FunctionConfig");
                    NotifyPropertyChange("FunctionConfigText");
                }
			}
		}

        private int m_Channel;
        public int Channel
        {
            get { return m_Channel; }
            set
            {
                if (value != m_Channel)
                {
                    m_Channel = value;
                    NotifyPropertyChange("Channel");
                }
            }
        }

        public PinConfig()
        {
        }

        /// <summary>
        /// Sets the field directly, so no change notification is raised during construction.
        /// </summary>
        public PinConfig(int channel)
        {
            m_Channel = channel;
        }


        private Triggers m_Trigger;
        public Triggers Trigger
		{
			get { return m_Trigger; }
			set
			{
				if (value != m_Trigger)
				{
					m_Trigger = value;
					NotifyPropertyChange("Trigger");
				}
			}
		}

        public string FunctionConfigText 
        {
            get { return m_FunctionConfig.ToText(); }
            set
            {
                // The whole config object is replaced even when only a parameter changes, so
                // holders of the old FunctionConfig reference do not see the update. Function is
                // notified only when the parsed function differs.
                if (value != FunctionConfigText)
                {
                    Functions originalFunction = Function;
                    m_FunctionConfig = JalbeNix.DigitalInput.FunctionConfig.FromText(value);
                    if (Function != originalFunction)
                    {
                        NotifyPropertyChange("Function");
                    }
                    NotifyPropertyChange("FunctionConfig");
                    NotifyPropertyChange("FunctionConfigText");
                }
            }
        }

        public IFunctionConfig FunctionConfig { get { return m_FunctionConfig; } }

        public override bool Equals(object obj)
		{
			PinConfig other = obj as PinConfig;
			return
				other != null &&
				Channel == other.Channel &&
				Enabled == other.Enabled &&
				FunctionConfig.Equals(other.FunctionConfig) &&
				Trigger == other.Trigger;
		}

		/// <summary>
		/// Equals compares Channel, so equal pins always share a hash code.
		/// </summary>
		public override int GetHashCode()
		{
			return m_Channel;
		}
	}
}
