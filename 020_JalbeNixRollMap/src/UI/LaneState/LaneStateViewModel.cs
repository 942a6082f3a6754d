/*
 * Bindable view model for one lane's processing state. CommandNextState cycles the state from
 * Processing to Waste, then to IgnoreOverride, then back to Processing. After each step it raises
 * the State property change and StateChanged with itself, which the owning lane lists use to write
 * the new state back to the roll ticket.
 */
using System;
using TubeContracts.Pattern;
using TubeContracts.QLink;
using Microsoft.Xaml.Behaviors.Core;

namespace JalbeNix.RollMap.UI.LaneState
{
    public class LaneStateViewModel : NotifyPropertyChanged
    {
        public LaneStateViewModel(int lane, LaneProcessingState state = LaneProcessingState.IgnoreOverride)
        {
            Lane = lane;
            State = state;
            CommandNextState = new ActionCommand(new Action(ChangeState));
        }

        public event Action<LaneStateViewModel> StateChanged = (LaneStateViewModel b) => { };

        public ActionCommand CommandNextState { get; }

        public int Lane { get; }

        public LaneProcessingState State { get; private set; }

        private void ChangeState()
        {
            // A state outside these three cases is left unchanged, but both notifications are
            // still raised.
            switch (State)
            {
                case LaneProcessingState.Processing:
                    State = LaneProcessingState.Waste;
                    break;
                case LaneProcessingState.Waste:
                    State = LaneProcessingState.IgnoreOverride;
                    break;
                case LaneProcessingState.IgnoreOverride:
                    State = LaneProcessingState.Processing;
                    break;
            }
            NotifyPropertyChange("State");
            StateChanged(this);
        }
    }
}
