using System.Windows.Controls;
using TubeSystem.Workflow;
using TubeWpfControls;
using System.Windows;
using TubeWpfControls.Extensions;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using System.ComponentModel;
using TubeContracts.Configuration;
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
