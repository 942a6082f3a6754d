using System.Windows.Controls;
using TubeSystem.Workflow;
using TubeWpfControls;
using TubeWpfControls.Shell;
using System.Windows;
using TubeWpfControls.Extensions;
using TubeWpfControls.Modes;
using JalbeNix.QLink.UI.Shell;
using JalbeNix.QLink.Orders.NetCounters.Common;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Objects.Rolls;
using TubeSystem.Workflow.Rolls;
using TubeSystem.Workflow.Orders;
using System.ComponentModel;
using TubeSystem.Events;
using TubeContracts.Configuration;
using JalbeNix.QLink.Networking;
using TubeRecorder.Services;
using TubeRecorder;
using TubeContracts;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// Interface for controllers that can provide roll data to become the roll map
    /// </summary>
    public interface IRollTicketProvider:INotifyPropertyChanged
    {
        /// <summary>
        /// the <see cref="RollTicket"/> to display on the roll map
        /// </summary>
        TubeSystem.Objects.Orders.RollTicket CurrentRoll { get; }
    }
  
}
