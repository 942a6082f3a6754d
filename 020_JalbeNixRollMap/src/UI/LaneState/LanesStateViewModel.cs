/*
 * Non-visual counterpart of the lanes view. It keeps lane view models for the current roll ticket,
 * which comes from the order service's RollChanged event or from SetRollTicket; each time, the
 * list is rebuilt. A lane state change is written straight into the ticket's LaneStates array. The
 * ticket's own lane events are not followed, so other edits to the ticket show only after the next
 * rebuild. The rebuild runs on the calling thread.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using TubeContracts.Infrastructure;
using TubeContracts.Pattern;
using TubeContracts.QLink;
using TubeSystem.Objects.Orders;
using IRollTicket = TubeContracts.QLink.IRollTicket;
using TubeSystem.Workflow;

namespace JalbeNix.RollMap.UI.LaneState
{
    class LanesStateViewModel : NotifyPropertyChanged
    {
        IRollTicket m_CurrentRoll;
        ObservableCollection<LaneStateViewModel> m_Lanes = new ObservableCollection<LaneStateViewModel>();
        /// <summary>
        /// The default height is 30, which is separate from the view's dependency property default
        /// of 16.
        /// </summary>
        double m_LaneHeight = 30;

        public LanesStateViewModel()
        {
            IOrderService oService = (IOrderService)JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.OrderControl];
            if(oService != null)
            {
                oService.RollChanged += new RollChangedDelegate((@new, old, isInProduction) => OnRollChanged(@new, old, isInProduction));
            }
        }

        public ObservableCollection<LaneStateViewModel> Lanes
        {
            get
            {
                return m_Lanes;
            }
            set
            {
                if (value != m_Lanes)
                {
                    m_Lanes = value;
                    NotifyPropertyChange();
                }
            }
        }

        public double LaneHeight
        {
            get
            {
                return m_LaneHeight;
            }
            set
            {
                if (value != m_LaneHeight)
                {
                    m_LaneHeight = value;
                    NotifyPropertyChange();
                }
            }
        }

        public void SetRollTicket(IRollTicket rollTicket)
        {
            m_CurrentRoll = rollTicket;
            SetupLaneStateViewModels(rollTicket);
        }

        private void OnRollChanged(IRollTicket @new, IRollTicket old, bool isInProduction)
        {
            m_CurrentRoll = @new;
            SetupLaneStateViewModels(@new);
        }

        /// <summary>
        /// The ticket must not be null, because RepeatConfig and LaneStates are read from it
        /// directly.
        /// </summary>
        private void SetupLaneStateViewModels(IRollTicket @new)
        {
            foreach (var laneViewModel in Lanes)
            {
                laneViewModel.StateChanged -= Lanes_StateChanged;
            }
            Lanes.Clear();
            // For example, LaneCount 3 with 5 states builds 3 lane models.
            var laneCount = Math.Min(@new.RepeatConfig.LaneCount, @new.LaneStates.Length);
            for (int i = 0; i < laneCount; i++)
            {
                var laneStateVm = new LaneStateViewModel(i, @new.LaneStates[i]);
                laneStateVm.StateChanged += Lanes_StateChanged;
                Lanes.Add(laneStateVm);
            }
        }

        private void Lanes_StateChanged(LaneStateViewModel laneState)
        {
            // Lane is the loop index from the rebuild, and the Min bound keeps it inside
            // LaneStates.
            m_CurrentRoll.LaneStates[laneState.Lane] = laneState.State;
        }
    }
}
