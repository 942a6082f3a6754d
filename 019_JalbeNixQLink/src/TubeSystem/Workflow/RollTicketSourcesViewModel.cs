/*
 * View model for the list of roll ticket sources. It fills Infos from the source service at
 * construction and then mirrors that service's Added and Removed events, so the list changes only
 * through the service. A single add/edit view model is registered with the MVVM service and shown
 * as a child view for adding. Dispose undoes the event subscriptions and the registration.
 */
using JalbeNix.QLink.RollManagement;
using JalbeNix.QLink.UI.Settings;
using JalbeNix.ServiceRegistry;
using System.Collections.ObjectModel;
using System.Windows.Input;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeWpfControls.Commands;

namespace TubeSystem.Workflow
{
    public class RollTicketSourcesViewModel : NotifyPropertyChanged, IViewModelBase, IHideChildWindows
    {
        /// <summary>
        /// The direct cast throws if the registry entry has another type, but a missing entry gives
        /// null, which the constructor checks.
        /// </summary>
        private IQLinkRollTicketSourceService m_SourceInfoService = (IQLinkRollTicketSourceService)ServiceExtensions.Services[ServiceType.QLinkRollTicketSourceService];
        /// <summary>
        /// One instance serves both add and edit, so it is prepared before each showing.
        /// </summary>
        private AddRollTicketSourceViewModel m_AddSourceVM = new AddRollTicketSourceViewModel();
        private IMVVMService m_MVVMService = ServiceExtensions.Services[ServiceType.MVVM] as IMVVMService;

        public RollTicketSourcesViewModel()
        {
            AddCommand = new ActionCommand(p => Add());
            // Its can-execute always returns false, so the edit command stays disabled.
            EditCommand = new RelayCommand<IRollTicketSourceInfo>(Remove, p => false);
            RemoveCommand = new RelayCommand<IRollTicketSourceInfo>(Remove, CanRemove);

            // Without the source service the list stays empty and no events or views are
            // registered.
            if(m_SourceInfoService == null)
            {
                return;
            }
            foreach (var info in m_SourceInfoService.GetAllSourceInfos())
            {
                Infos.Add(info);
            }

            m_SourceInfoService.Added += SourceInfoService_Added;
            m_SourceInfoService.Removed += SourceInfoService_Removed;
            m_MVVMService.RegisterViewableContentWithConcreteVM<AddRollTicketSourceView>(m_AddSourceVM);
        }

        private void SourceInfoService_Removed(IRollTicketSourceInfo info)
        {
            // Removal relies on the service passing an item equal to one already in the list; an
            // unmatched item is simply not removed.
            Infos.Remove(info);
        }

        private void SourceInfoService_Added(IRollTicketSourceInfo info)
        {
            Infos.Add(info);
        }

        public ActionCommand AddCommand { get; private set; }
        private void Add()
        {
            // Resets the shared view model for a new entry before the view is shown.
            m_AddSourceVM.PrepareAddNew();
            m_MVVMService.ShowView(m_AddSourceVM, true, true, true);
        }

        public RelayCommand<IRollTicketSourceInfo> EditCommand { get; private set;}
        private void Edit(IRollTicketSourceInfo info)
        {
            m_AddSourceVM.PrepareEdit(info);
            m_MVVMService.ShowView(m_AddSourceVM, true, true, true);
        }

        public void HideChildWindows()
        {
            // The child's own windows are hidden first, then its view.
            m_AddSourceVM.HideChildWindows();
            m_MVVMService.HideView(m_AddSourceVM);
        }

        public RelayCommand<IRollTicketSourceInfo> RemoveCommand { get; private set; }
        private bool CanRemove(IRollTicketSourceInfo info)
        {
            return info != null;
        }
        /// <summary>
        /// Only asks the service to remove; Infos changes when the service raises Removed.
        /// </summary>
        private void Remove(IRollTicketSourceInfo info)
        {
            if(info != null)
            {
                m_SourceInfoService.Remove(info);
            }
        }

        /// <summary>
        /// No OK or Cancel command is offered for this view.
        /// </summary>
        public ICommand Ok => null;
        public ICommand Cancel => null;
        /// <summary>
        /// Starts with an empty handler so the event is never null.
        /// </summary>
        public event System.Action RequestClose = () => { };
        public ObservableCollection<IRollTicketSourceInfo> Infos { get; private set; } = new ObservableCollection<IRollTicketSourceInfo>();
        public string Title => "Roll Ticket Sources";
        public bool Topmost => false;


        /// <summary>
        /// Unsubscribes the service events and unregisters the shared add/edit view model,
        /// balancing the constructor.
        /// </summary>
        public void Dispose()
        {
            m_SourceInfoService.Added -= SourceInfoService_Added;
            m_SourceInfoService.Removed -= SourceInfoService_Removed;
            m_AddSourceVM.HideChildWindows();
            m_MVVMService.UnregisterViewModel(m_AddSourceVM);
        }
    }
}
