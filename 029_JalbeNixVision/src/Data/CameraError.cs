/*
 * Holds one camera error entry: its code, type, occurrence count and severity. It raises
 * PropertyChanged only for a property whose value actually changes, so anything bound to it
 * refreshes when, for example, Count is incremented.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Enums;

namespace JalbeNix.Vision.Data
{
    internal class CameraError : ICameraError, INotifyPropertyChanged
    {
        private string m_id;
        private CameraErrorType m_type;
        private int m_count;
        private CameraErrorSeverity m_severity;

        public string ErrorCode
        {
            get { return m_id; }
            set
            {
                // Assigning the current value returns here without raising the event, so setting
                // Count to the number it already holds is silent.
                if (value == m_id) return;
                m_id = value;
                OnPropertyChanged();
            }
        }

        public CameraErrorType ErrorType
        {
            get { return m_type; }
            set
            {
                if (value == m_type) return;
                m_type = value;
                OnPropertyChanged();
            }
        }

        public int Count
        {
            get { return m_count; }
            set
            {
                if (value == m_count) return;
                m_count = value;
                OnPropertyChanged();
            }
        }

        public CameraErrorSeverity Severity
        {
            get { return m_severity; }
            set
            {
                if (value == m_severity) return;
                m_severity = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member, so a call from the Count setter reports
        /// "Count" without passing the name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
