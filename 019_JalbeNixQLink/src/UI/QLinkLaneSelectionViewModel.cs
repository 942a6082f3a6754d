/*
 * QLinkSelectionLane holds one lane of a roll: its processing state, the number shown to the
 * customer, the internal index, and a Load flag limited by CanLoad. The view model builds one lane
 * per entry up to the roll's RepeatConfig.LaneCount, taking states from LaneStates by internal
 * index. Customer numbers run 1 to n, or n down to 1 when the roll map settings mirror lane
 * numbers. The Ok command raises Confirmed with the view model itself.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors.Core;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeContracts.QLink;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// Implemented as wrapper class due to bindings and other classes dealing with count and index
    /// </summary>
    public class QLinkSelectionLane : NotifyPropertyChanged
    {
        public QLinkSelectionLane(LaneProcessingState state, int customerLane, int internalLane)
        {
            State = state;
            Customer = customerLane;
            Internal = internalLane;

            // Only Ready lanes start selected. Going through the setter applies CanLoad.
            Load = state == LaneProcessingState.Ready;
        }

        private bool m_Load;

        public bool Load
        {
            get
            {
                return m_Load;
            }
            set
            {
                // Asking to load a lane that cannot load stores false but still raises the change.
                // For a Waste lane with AllowLoadingWasteLanes off, setting true leaves Load
                // false.
                if (value != m_Load)
                {
                    m_Load = value && CanLoad;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// A lane that is not Waste can always load, and settings are read only for Waste lanes.
        /// </summary>
        public bool CanLoad { get => State != LaneProcessingState.Waste || RollManagementSettings.AllowLoadingWasteLanes; }

        public int Customer { get; }

        public LaneProcessingState State { get; }

        public int Internal { get; }

        private static IRollManagementSettings RollManagementSettings
        {
            get => ServiceExtensions.Settings[SettingsType.RollManagement] as IRollManagementSettings;
        }
    }

    /// <summary>
    /// View model for QLink lane selection, displays available lanes to select
    /// for a given roll.
    /// </summary>
    public class QLinkLaneSelectionViewModel : NotifyPropertyChanged, IViewModelBase
    {
        public event Action RequestClose = delegate { };

        #region events
        /// <summary>
        /// Raised by the Ok command. The empty delegate keeps it non-null.
        /// </summary>
        public event Action<QLinkLaneSelectionViewModel> Confirmed = delegate { };
        #endregion events

        public QLinkLaneSelectionViewModel(IRollTicket roll)
        {
            Roll = roll;

            bool mirror = RollMapSettings.MirrorLaneNumbers;

            var laneCount = Roll.RepeatConfig.LaneCount;
            for (int i = 0; i < laneCount; i++)
            {
                // With 4 lanes mirrored, index 0 becomes customer lane 4 and index 3 becomes lane
                // 1. Unmirrored, they become 1 and 4. LaneStates needs at least LaneCount entries.
                int index = mirror ? laneCount - i : (i + 1);
                Lanes.Add(new QLinkSelectionLane(roll.LaneStates[i], index, i));
            }

            Ok = new ActionCommand(x => Confirm());
        }


        public IRollTicket Roll { get; }

        public ObservableCollection<QLinkSelectionLane> Lanes { get; } = new ObservableCollection<QLinkSelectionLane>();

        #region commands
        public ICommand Ok { get; private set; }

        public ICommand Cancel => null;

        public string Title => "Lane Selection";

        public bool Topmost => true;
        #endregion commands

        public void HideChildWindows()
        {
        }

        private void Confirm()
        {
            Confirmed(this);
        }

        private static IRollMapSettings RollMapSettings
        {
            get => ServiceExtensions.Settings[SettingsType.RollMap] as IRollMapSettings;
        }
    }
}
