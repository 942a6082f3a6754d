/*
 * Backs the add/edit dialog for roll ticket sources. m_Edited decides the mode: null means add,
 * and otherwise it holds the source being edited and supplies the title. PrepareAddNew or
 * PrepareEdit fill the bound fields before the dialog is shown. Confirm builds a new
 * RollTicketSourceInfo from those fields and passes it to the service's Add or Edit. The dialog
 * closes only when that call returns true.
 */
using System;
using System.Windows.Input;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeSystem.Workflow;
using TubeWpfControls.Commands;

namespace JalbeNix.QLink.UI.Settings
{
    /// <summary>
    /// The dialog that adds a roll ticket source (or edits one): name, path, kind and whether it is
    /// the local press. Ok hands it to the source service, which checks it, and closes when it was taken.
    /// </summary>
    public class AddRollTicketSourceViewModel : NotifyPropertyChanged, IViewModelBase, IHideChildWindows
    {
        /// <summary>
        /// Null while adding. When editing it holds the original, which Edit receives together with
        /// the new values.
        /// </summary>
        private IRollTicketSourceInfo m_Edited;
        private string m_Name = string.Empty;
        private string m_Path = string.Empty;
        private SourceKind m_SourceKind;
        private bool m_IsLocalPress;

        public AddRollTicketSourceViewModel()
        {
            Ok = new ActionCommand(p => Confirm());
            // Cancel closes without calling the service, so an edited source is left unchanged.
            Cancel = new ActionCommand(p => RequestClose());
        }

        /// <summary>
        /// Looked up in the registry on each access rather than held.
        /// </summary>
        private IQLinkRollTicketSourceService SourceService => ServiceExtensions.Services[ServiceType.QLinkRollTicketSourceService] as IQLinkRollTicketSourceService;

        public string Title => m_Edited == null ? "Connect to QLinkNAS / Fileserver" : m_Edited.Name;
        public bool Topmost => true;
        public event Action RequestClose = () => { };
        public ICommand Ok { get; }
        public ICommand Cancel { get; }

        public string Name
        {
            get => m_Name;
            set { m_Name = value; NotifyPropertyChange(); }
        }

        public string Path
        {
            get => m_Path;
            set { m_Path = value; NotifyPropertyChange(); }
        }

        public SourceKind SourceKind
        {
            get => m_SourceKind;
            set { m_SourceKind = value; NotifyPropertyChange(); }
        }

        public bool IsLocalPress
        {
            get => m_IsLocalPress;
            set { m_IsLocalPress = value; NotifyPropertyChange(); }
        }

        public void PrepareAddNew()
        {
            m_Edited = null;
            Name = string.Empty;
            Path = string.Empty;
            SourceKind = default(SourceKind);
            IsLocalPress = false;
        }

        public void PrepareEdit(IRollTicketSourceInfo info)
        {
            m_Edited = info;
            Name = info.Name;
            // The dialog's Path field shows and sets the source's UNCPath.
            Path = info.UNCPath;
            SourceKind = info.SourceKind;
            IsLocalPress = info.IsLocalPress;
        }

        /// <summary>
        /// The dialog opens no windows of its own.
        /// </summary>
        public void HideChildWindows()
        {
        }

        private void Confirm()
        {
            var info = new RollTicketSourceInfo(Name, Path, SourceKind, IsLocalPress);
            // When the service rejects the source, the dialog stays open with the entered values
            // so they can be corrected.
            if (m_Edited == null ? SourceService.Add(info) : SourceService.Edit(m_Edited, info))
                RequestClose();
        }
    }
}
