using System;
using System.Linq;

namespace Brilato.Core
{
    /// <summary>
    /// Double buffering of repeat numbers. Toggle swaps which instance is active and which is the
    /// shadow, without copying any data.
    /// </summary>
    public class ReferenceRepeatNumberManager
    {
        bool m_useShadow = false;
        ReferenceRepeatNumbers m_master = new ReferenceRepeatNumbers();
        ReferenceRepeatNumbers m_shadow = new ReferenceRepeatNumbers() ;

        /// <summary>
        /// <para>Deprecated member: This member uses a confusing setup; the inverse is accessible 
        /// via member ReferenceRepeatNumbers
        /// </para>
        /// </summary>
        public ReferenceRepeatNumbers ShadowReferenceRepeatNumbers => m_useShadow ? m_master : m_shadow;

        /// <summary>
        /// Always the opposite instance of ShadowReferenceRepeatNumbers.
        /// </summary>
        public ReferenceRepeatNumbers ReferenceRepeatNumbers => m_useShadow ? m_shadow : m_master;

        public void Reset()
        {
            // Resets both buffers whichever one is active, so the toggle state is kept.
            m_master.Reset();
            m_shadow.Reset();
        }

        public void Toggle()
        {
            m_useShadow = ! m_useShadow;
        }

        /// <summary>
        /// <para>Public API entry call for various client applications.</para>
        /// 
        /// <para>You should be using DataGatherer.ActiveController.UpdaterRepeatNumbers.ShadowReferenceRepeatNumbers
        /// instead, unless there's a dire need to update between new shadow RepeatNumbers and relinquish
        /// any zone responsibility from shared FrameModule/ZoneCore ... DEPRECATED! This member
        /// uses a confusing setup; the inverse is accessible via member ReferenceRepeatNumbers</para> 
        /// </summary>
        public void Update()
        {
            // ! Dangerous operation! No more feedback loop validation is performed!
            ShadowReferenceRepeatNumbers.Update();            
        }
    }

    /// <summary>
    /// Records one emergency-stop interval and estimates the web length that went uninspected.
    /// </summary>
    public struct EmergencyError
    {
        public enum ErrorType
        {
            None,
            Active,
            CameraResetOrOverload
        }

        public ErrorType Type;
        public DateTime Start;
        public DateTime Stop;
        public double CurrentSpeed_MperS;
        /// <summary>
        /// True only for Active. CameraResetOrOverload does not count as active.
        /// </summary>
        public bool Active => Type == ErrorType.Active;

        /// <summary>
        /// Metres equal speed times seconds. Example: 2 m/s over 1.5 s gives 3 m. If Stop is still
        /// unset, Duration is negative.
        /// </summary>
        public double LostMeters => CurrentSpeed_MperS * Duration.TotalSeconds;
        public TimeSpan Duration => Stop.Subtract(Start);
    }
}
