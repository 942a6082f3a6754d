using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;

namespace Brilato.Core
{
    /// <summary>
    /// A class that implements all relevant events to figure out if the user has made any
    /// changes to the setup used during a production run.
    /// </summary>
    public class ModifiedSubscriber : IDisposable
    {
        bool m_Modified = false;

        /// <summary>
        /// Notify about an updated job modification status.
        /// </summary>
        public event Action<bool> JobModifiedChanged = (a) => { };

        /// <summary>
        /// Determine if the user has made any changes to the production setup.
        /// Also reflects the modification state of the settings.
        /// </summary>
        public bool Modified { get => m_Modified || JalbeNix.ServiceRegistry.ServiceExtensions.Settings.IsModified; set { if (m_Modified != value) { m_Modified = value; JobModifiedChanged(m_Modified); } } }
        IStorageService m_StorageService = JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Storage] as IStorageService;

        /// <summary>
        /// Create a new subscriber object tagged to follow most modification events.
        /// </summary>
        public ModifiedSubscriber()
        {
            SystemProvider.Instance.LoadNewJobFinishedEvent += OnLoadFinishedEvent;
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings.PropertyChanged += OnSettingsChanged;
            SystemProvider.Instance.DiscardReferenceImageEvent += OnModification;
            SystemProvider.Instance.UpdateSettingsWindowEvent += OnModification;
            SystemProvider.Instance.DiscardReferenceImageSequenceEvent += OnModification;
            tsProductionData.RepeatChange += OnRepeatChange;
            m_StorageService.JobNameChanged += OnJobNameChanged;
            m_StorageService.JobLoad += OnJobSaveLoad;
            m_StorageService.JobSave += OnJobSaveLoad;
        }

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only reacts to the settings' own modified flag, so the combined Modified state is
            // re-announced to listeners.
            if (e.PropertyName == "IsModified")
            {
                // Sends the combined value from Modified to listeners.
                JobModifiedChanged(Modified);
            }
        }

        private void OnRepeatChange(bool settingsChanged)
        {
            // Only a repeat change that alters settings marks the job as modified.
            if (settingsChanged) { Modified = true; }
        }
        private void OnLoadFinishedEvent(bool doRestartLiveView)
        {
            Modified = false;
        }
        private void OnModification()
        {
            Modified = true;
        }
        /// <summary>
        /// Loading or saving a job makes the current setup match stored state, so it is no longer
        /// modified.
        /// </summary>
        private void OnJobSaveLoad(IStorage store)
        {
            Modified = false;
        }
        private void OnJobNameChanged(IStorage old, IStorage @new)
        {
            // A name change while no job is loaded clears the flag.
            if (!m_StorageService.JobIsLoaded) { Modified = false; }
        }


        /// <summary>
        /// Unregister event handlers.
        /// </summary>
        public void Dispose()
        {
            // Must mirror the constructor's subscriptions; the static and service events would
            // otherwise keep this object alive.
            SystemProvider.Instance.LoadNewJobFinishedEvent -= OnLoadFinishedEvent;
            JalbeNix.ServiceRegistry.ServiceExtensions.Settings.PropertyChanged -= OnSettingsChanged;
            SystemProvider.Instance.DiscardReferenceImageEvent -= OnModification;
            SystemProvider.Instance.UpdateSettingsWindowEvent -= OnModification;
            SystemProvider.Instance.DiscardReferenceImageSequenceEvent -= OnModification;
            tsProductionData.RepeatChange -= OnRepeatChange;
            m_StorageService.JobNameChanged -= OnJobNameChanged;
            m_StorageService.JobLoad -= OnJobSaveLoad;
            m_StorageService.JobSave -= OnJobSaveLoad;
        }
    }
}
