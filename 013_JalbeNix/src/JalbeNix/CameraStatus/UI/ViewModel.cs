/*
 * Shared view model for the status window. It holds the entry list of the selected camera and
 * splits it by severity into error, warning and info collections, which are rebuilt on every read.
 * UpdateStatus derives two sets of flags from those splits: one for categories with any nonzero
 * count and one for categories with any entry. Each flag setter raises PropertyChanged only on
 * change, and Reset zeroes all counts before recomputing the flags.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalbeNix.CameraStatus.UI
{
    class ViewModel : INotifyPropertyChanged
    {
        private static ViewModel instance;

        private bool m_hasErrors;
        private bool m_hasWarnings;
        private bool m_hasInformations;

        private bool m_hasErrorEntries;
        private bool m_hasWarningEntries;
        private bool m_hasInformationEntries;
        /// <summary>
        /// Created on first access. The window and every other caller share this one object, so
        /// AllEntries set by one is seen by all.
        /// </summary>
        public static ViewModel Instance => instance ?? (instance = new ViewModel());

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Must be set before Reset or UpdateStatus. While it is null the category getters return
        /// null and both methods throw.
        /// </summary>
        public IEnumerable<ICameraError> AllEntries { get; set; }

        public ObservableCollection<ICameraError> Errors
        {
            get
            {
                if (AllEntries != null)
                {
                    // A new collection is built on each read, so later changes to which entries
                    // AllEntries holds do not reach a collection already handed out.
                    return new ObservableCollection<ICameraError>(AllEntries.Where(x => x.Severity == Vision.Enums.CameraErrorSeverity.Error));
                }
                return null;
            }
        }

        public ObservableCollection<ICameraError> Warnings
        {
            get
            {
                if (AllEntries != null)
                {
                    return new ObservableCollection<ICameraError>(AllEntries.Where(x => x.Severity == Vision.Enums.CameraErrorSeverity.Warning));
                }
                return null;
            }
        }

        public ObservableCollection<ICameraError> Informations
        {
            get
            {
                if (AllEntries != null)
                {
                    // Entries with Normal severity form the info category.
                    return new ObservableCollection<ICameraError>(AllEntries.Where(x => x.Severity == Vision.Enums.CameraErrorSeverity.Normal));
                }
                return null;
            }
        }

        private static ICameraStatusSettings CameraStatusSettings => ServiceExtensions.Settings[SettingsType.CameraStatus] as ICameraStatusSettings;

        /// <summary>
        /// NumberOfCameras defaults to 1, and the window sets it only when more than one serial
        /// exists, so this is false for a single camera or sample data.
        /// </summary>
        public bool IsMultiCam => NumberOfCameras > 1;

        public int NumberOfCameras { get; set; } = 1;

        public bool HasErrors
        {
            get { return m_hasErrors; }
            set
            {
                if (value == m_hasErrors)
                    return;
                m_hasErrors = value;
                OnPropertyChanged();
            }
        }

        public bool HasWarnings
        {
            get { return m_hasWarnings; }
            set
            {
                if (value == m_hasWarnings)
                    return;
                m_hasWarnings = value;
                OnPropertyChanged();
            }
        }

        public bool HasInformations
        {
            get { return m_hasInformations; }
            set
            {
                if (value == m_hasInformations)
                    return;
                m_hasInformations = value;
                OnPropertyChanged();
            }
        }

        public bool HasErrorEntries
        {
            get { return m_hasErrorEntries; }
            set
            {
                if (value == m_hasErrorEntries)
                    return;
                m_hasErrorEntries = value;
                OnPropertyChanged();
            }
        }

        public bool HasWarningEntries
        {
            get { return m_hasWarningEntries; }
            set
            {
                if (value == m_hasWarningEntries)
                    return;
                m_hasWarningEntries = value;
                OnPropertyChanged();
            }
        }

        public bool HasInformationEntries
        {
            get { return m_hasInformationEntries; }
            set
            {
                if (value == m_hasInformationEntries)
                    return;
                m_hasInformationEntries = value;
                OnPropertyChanged();
            }
        }

        public bool ResetButtonIsVisible
        {
            get
            {
                // Reads and writes the settings object directly, so no copy is kept here. A
                // missing settings entry makes the access throw.
                return CameraStatusSettings.ResetButtonIsVisible;
            }
            set
            {
                if (value == CameraStatusSettings.ResetButtonIsVisible)
                    return;
                CameraStatusSettings.ResetButtonIsVisible = value;
                OnPropertyChanged();
            }
        }

        public void Reset()
        {
            foreach (var error in AllEntries)
            {
                error.Count = 0;
            }
            UpdateStatus();
        }

        public void UpdateStatus()
        {
            // HasErrors needs a nonzero count, while HasErrorEntries needs only an entry. Error
            // counts [0, 2] give true and true, [0, 0] give false and true, and an empty category
            // gives false and false.
            HasErrors = Errors.Count(x => x.Count > 0) > 0;
            HasWarnings = Warnings.Count(x => x.Count > 0) > 0;
            HasInformations = Informations.Count(x => x.Count > 0) > 0;

            HasErrorEntries = Errors.Count() > 0;
            HasWarningEntries = Warnings.Count() > 0;
            HasInformationEntries = Informations.Count() > 0;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
