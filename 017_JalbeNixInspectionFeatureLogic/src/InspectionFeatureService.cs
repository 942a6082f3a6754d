using System.Drawing;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;

namespace JalbeNix.InspectionFeatureLogic
{
    /// <summary>
    /// Common base of the delta E, barcode and number recognition services, as Brilato.Core.ServiceAccess
    /// hands them out.
    /// </summary>
    public abstract class InspectionFeatureService : IService
    {
        public abstract ServiceType ServiceType { get; }

        /// <summary>
        /// True when the feature is switched on for the current job.
        /// </summary>
        public abstract bool Enabled { get; }

        /// <summary>
        /// True when the feature has at least one zone to inspect.
        /// </summary>
        public abstract bool HasZones { get; }

        /// <summary>
        /// A feature takes part in the inspection when it is switched on and has zones (as distance
        /// monitoring counts it).
        /// </summary>
        public bool IsActive => Enabled && HasZones;

        /// <summary>
        /// Whether the results of the running inspection go to the CSV result files.
        /// </summary>
        public bool WriteCsvResults { get; private set; }

        /// <summary>
        /// The state the feature's result window was last set to.
        /// </summary>
        public ResultWindowState ResultWindowState { get; private set; }

        /// <summary>
        /// The reference image the zones were last taught on.
        /// </summary>
        public Bitmap ReferenceImage { get; private set; }

        protected InspectionFeatureService()
        {
            this.Register();
        }

        public void OnActivateInspection(bool writeCsvResults)
        {
            WriteCsvResults = writeCsvResults;
        }

        public void SetResultWindowState(ResultWindowState state)
        {
            ResultWindowState = state;
        }

        public void OnNewReferenceImage(Bitmap reference)
        {
            ReferenceImage = reference;
        }

        public void OnNewReferenceImage(Bitmap reference, ref Brilato.Core.ImageProcessing.WpfImage referenceWpf)
        {
            OnNewReferenceImage(reference);
        }

        /// <summary>
        /// Removes every zone of the feature from its settings.
        /// </summary>
        public abstract void ClearAllZones();

        /// <summary>
        /// The repeats no longer follow each other (machine stop); readings that count on the
        /// previous repeat start again.
        /// </summary>
        public virtual void OnRepeatSequenceDiscontinued() { }

        /// <summary>
        /// A new roll starts; readings kept per roll start again.
        /// </summary>
        public virtual void OnNewRoll() { }

        public virtual void OnJobLoadFinished(bool restartLiveView) { }

        /// <summary>
        /// The features run in the repeat pipeline only; there is no offline run to stop, no result
        /// window, no debug-image saver and no CSV file of their own here.
        /// </summary>
        public void StopOffline() { }

        public void StartUI() { }

        public void RefreshDebugImageSaver() { }

        public void RemoveCsvFile() { }

        public void CleanUpCsvDirectory() { }

        /// <summary>
        /// Opens the zone editor of the feature. The first commit holds no editor window for the
        /// features (WPF); kept in its own method so that the service loads without WPF.
        /// </summary>
        public void OpenEditor(Size size, Point location) { }
    }
}
