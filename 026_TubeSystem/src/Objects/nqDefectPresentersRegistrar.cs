namespace TubeSystem.Objects
{
   
    /// <summary>
    /// Relates the defects data (DefectsData) to the presenter (nqIDefectsPresenter) displaying it.
    /// </summary>
    public class nqDefectPresentersRegistrar
    {
        #region public functions

        /// <summary>
        /// Forwards an update of the defects data to the registered presenter.
        /// </summary>
        /// <param name="aDefectsData"></param>
        /// <param name="aNotifyAction"></param>
        public void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
        {
            // Updates are dropped quietly while no presenter is registered.
            if (this.Presenter == null) return;

            Presenter.NotifyUpdate(aDefectsData, aNotifyAction);
        }

        public nqIDefectsPresenter Presenter
        {
            get;
            set;
        }

        #endregion
    }

}
