/*
 * Builds a fixed list of sample camera errors for running without hardware. A static constructor
 * creates one entry per name of a private enum and assigns each an error type and severity from a
 * running counter. Each property setter raises PropertyChanged only on a real change, so bound
 * grids update when a count is bumped.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Enums;

namespace JalbeNix.CameraStatus.SampleData
{
    class SampleErrors : ICameraError
    {
        /// <summary>
        /// Filled once by the static constructor before the type is first used, with entries in
        /// enum declaration order.
        /// </summary>
        public static List<SampleErrors> DebugSampleData = new List<SampleErrors>();

        private enum DebugSampleError
        {
            Info = 0, Warning, Error, StatusInfo, StatusWarning, StatusError,
            Info1, Warning1, Error1, StatusInfo1, StatusWarning1, StatusError1,
            Info2, Warning2, Error2, StatusInfo2, StatusWarning2, StatusError2,
            Info3, Warning3, Error3, StatusInfo3, StatusWarning3, StatusError3,
            Info4, Warning4, Error4, StatusInfo4, StatusWarning4, StatusError4,
            Info5, Warning5, Error5, StatusInfo5, StatusWarning5, StatusError5,
            Info6, Warning6, Error6, StatusInfo6, StatusWarning6, StatusError6
        }

        private string m_id;
        private CameraErrorType m_type;
        private int m_count;
        private CameraErrorSeverity m_severity;

        static SampleErrors()
        {
            var count = 0;
            var names = System.Enum.GetNames(typeof(DebugSampleError));

            foreach (var name in names)
            {
                // count is incremented once when the first type test matches and twice when it
                // does not, and the severity test sees the advanced value. Entry one starts at 0,
                // gets FrameGrabber, leaves count at 1 and gets Normal. Entry two runs both tests,
                // leaves count at 3 and gets Status and Normal. Entry three gets FrameGrabber,
                // leaves count at 4, and 4 % 4 gives Warning.
                var error = new SampleErrors
                {
                    ErrorCode = name,
                    ErrorType = count++ % 3 == 0 ? CameraErrorType.FrameGrabber : count++ % 3 == 1 ? CameraErrorType.Camera : CameraErrorType.Status,
                    Count = 0,
                    Severity = count % 5 == 0 ? CameraErrorSeverity.Error : count % 4 == 0 ? CameraErrorSeverity.Warning : CameraErrorSeverity.Normal
                };
                DebugSampleData.Add(error);
            }
        }

        #region Notify changes for grid updates
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the event
        /// for itself.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Interface implementations

        public string ErrorCode
        {
            get { return m_id; }
            set
            {
                if (value != m_id)
                {
                    m_id = value;
                    OnPropertyChanged();
                }
            }
        }

        public CameraErrorType ErrorType
        {
            get { return m_type; }
            set
            {
                if (value != m_type)
                {
                    m_type = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Count
        {
            get { return m_count; }
            set
            {
                if (value != m_count)
                {
                    m_count = value;
                    OnPropertyChanged();
                }
            }
        }

        public CameraErrorSeverity Severity
        {
            get { return m_severity; }
            set
            {
                if (value != m_severity)
                {
                    m_severity = value;
                    OnPropertyChanged();
                }
            }
        }

        #endregion
    }
}
