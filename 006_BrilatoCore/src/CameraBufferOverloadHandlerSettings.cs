/*
 * Holds the camera buffer overload handler values as change-notifying properties stored under the
 * CoreCameraBufferOverloadHandler settings key. Each setter stores the new value and calls
 * NotifyPropertyChange, inherited from the NotifyPropertyChanged base, only when the value differs
 * from the current one. No setter limits or validates its input, so every int or double is kept as
 * given.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;

namespace Brilato.Core
{
    /// <summary>
    /// Encompasses all user-relevant, overload handler specific settings to manage overloading and cool-down periods.
    /// </summary>
    [StoreIn(StoreIn.CoreSettings)]
    public class CameraBufferOverloadHandlerSettings : NotifyPropertyChanged, ISettings, INotifyPropertyChanged, IOverloadHandlerSettings
    {
        /// <summary>
        /// There is no initializer, so this starts at 0 until a value is assigned; zero and
        /// negative values are stored unchanged.
        /// </summary>
        private int m_CheckOverloadStatusEverySoManyStripes;
        private bool m_DriverSkipOverloadFramesEnabled = true;
        /// <summary>
        /// Written as a fraction, 0.2, rather than as 20, while the field below counts requests in
        /// use, 2 by default; the two use different units and are not compared with each other
        /// here.
        /// </summary>
        private double m_MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages = 0.2;
        private int m_MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain = 2;

        #region ISettings

        /// <summary>
        /// Determines under which settings key the settings should be stored.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CoreCameraBufferOverloadHandler };

        #endregion

        #region IOverloadHandlerSettings
        /// <summary>
		/// <inheritdoc cref="IOverloadHandlerSettings.DriverSkipOverloadFramesEnabled"/>
		/// </summary>
        public bool DriverSkipOverloadFramesEnabled
        {
            get { return m_DriverSkipOverloadFramesEnabled; }
            set
            {
                // The value is compared first, so re-assigning the current value raises no change
                // notification; the other setters here follow the same rule.
                if (value != m_DriverSkipOverloadFramesEnabled)
                {
                    m_DriverSkipOverloadFramesEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
		/// <inheritdoc cref="IOverloadHandlerSettings.CheckOverloadStatusEverySoManyStripes"/>
		/// </summary>
        public int CheckOverloadStatusEverySoManyStripes
        {
            get
            {
                return m_CheckOverloadStatusEverySoManyStripes;
            }
            set
            {
                if (value != m_CheckOverloadStatusEverySoManyStripes)
                {
                    m_CheckOverloadStatusEverySoManyStripes = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IOverloadHandlerSettings.MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages"/>
        /// </summary>
        public double MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages
        {
            get { return m_MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages; }
            set
            {
                // Compared with exact double equality, so a value that differs only by rounding
                // still counts as a change and raises a notification.
                if (value != m_MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages)
                {
                    m_MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IOverloadHandlerSettings.MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain"/>
        /// </summary>
        public int MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain
        {
            get { return m_MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain; }
            set
            {
                // Any int is accepted here, including values above or below the check interval,
                // because no setter ties the overload settings to one another.
                if (value != m_MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain)
                {
                    m_MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain = value;
                    NotifyPropertyChange();
                }
            }
        }
        #endregion
    }
}
