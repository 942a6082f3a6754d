/*
 * Holds a named cylinder length as a bindable object that raises PropertyChanged only when a value
 * actually changes. The real length is the entered length plus the tracking offset. It can be
 * filled from an nqCylinderSetting, which marks it valid, or reset to an empty, invalid state.
 */
using AuxiliaryFunctions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brilato.Core
{
	public class CylinderSetting: ICylinderSetting
    {
        private string m_Name = string.Empty;
        private double m_UserEnteredLengthMM;
        private double m_TrackingLengthOffsetMM;
        private bool m_IsValid;

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Example: an entered length of 1200 and an offset of -3.5 give 1196.5.
        /// </summary>
        public double RealLengthMM => UserEnteredLengthMM + TrackingLengthOffsetMM;

        public string Name
        {
            get => m_Name;
            set
            {
                if (value != m_Name)
                {
                    m_Name = value;
                    NotifyPropertyChange();
                }
            }
        }

        public double UserEnteredLengthMM
        {
            get => m_UserEnteredLengthMM;
            set
            {
                // Because doubles are compared with !=, NaN never equals the stored value, so
                // assigning NaN raises the events every time.
                if (value != m_UserEnteredLengthMM)
                {
                    m_UserEnteredLengthMM = value;
                    // RealLengthMM depends on this value, so its change is announced as well.
                    NotifyPropertyChange();
                    NotifyPropertyChange("RealLengthMM");
                }
            }
        }
	
        public double TrackingLengthOffsetMM
        {
            get => m_TrackingLengthOffsetMM;
            set
            {
                if (value != m_TrackingLengthOffsetMM)
                {
                    m_TrackingLengthOffsetMM = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange("RealLengthMM");
                }
            }
        }
	
        public bool IsValid
        {
            get => m_IsValid;

            set
            {
                if (value != m_IsValid)
                {
                    m_IsValid = value;
                    NotifyPropertyChange();
                }
            }
        }

        private void NotifyPropertyChange([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void Assign(object source) => Reflection.AssignFromOther(source, this);

        public void AssignNQ(nqCylinderSetting other)
        {
            // A null source resets the setting instead of copying, which leaves it invalid.
            if (other == null)
            {
                Reset();
                return;
            }
            Name = other.Name;
            UserEnteredLengthMM = other.UserEnteredLength_mm;
            TrackingLengthOffsetMM = other.LengthOffset_mm;
            IsValid = true;
        }
        public void Reset()
        {
            // Each assignment raises its own change event when it alters a value, so listeners may
            // see several events in turn.
            IsValid = false;
            UserEnteredLengthMM = 0;
            Name = string.Empty;
            TrackingLengthOffsetMM = 0;
        }
    }
}
