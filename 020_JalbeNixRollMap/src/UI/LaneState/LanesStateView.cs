/*
 * WPF control that shows one row per lane of the current roll ticket. CurrentRollTicket is set by
 * the order service's RollChanged event or by SetRollTicket. Its setter moves the
 * LanesStateChanged subscription from the old ticket to the new one and rebuilds Lanes. Cycling a
 * lane's state calls ChangeLaneState on the ticket, and any LanesStateChanged from the ticket
 * rebuilds the whole list from its LaneStates. The rebuild goes through Dispatcher.Invoke, so it
 * can be triggered from any thread. LaneStateToImageConverter picks the icon for each state.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using TubeContracts.Infrastructure;
using TubeContracts.Pattern;
using TubeContracts.QLink;
using TubeSystem.Objects.Orders;
using IRollTicket = TubeContracts.QLink.IRollTicket;
using TubeSystem.Workflow;
using TubeWpfControls;

namespace JalbeNix.RollMap.UI.LaneState
{
    /// <summary>
    /// Interaction logic for LaneStateView.xaml
    /// </summary>
    public partial class LanesStateView : NotifyingUserControl
    {
        /// <summary>
        /// LaneHeight defaults to 16 and Offset defaults to 0.
        /// </summary>
        public static readonly DependencyProperty LaneHeightProperty = DependencyProperty.Register("LaneHeight", typeof(double), typeof(LanesStateView), new PropertyMetadata(16.0));
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register("Offset", typeof(double), typeof(LanesStateView), new PropertyMetadata(0.0));
        /// <summary>
        /// The ticket starts as RollTicket.Empty rather than null.
        /// </summary>
        IRollTicket m_CurrentRollTicket = RollTicket.Empty;
        ObservableCollection<LaneStateViewModel> m_Lanes = new ObservableCollection<LaneStateViewModel>();

        public LanesStateView()
        {
            // The DataContext is set to the control itself, so the XAML binds directly to Lanes,
            // LaneHeight and Offset.
            DataContext = this;
            InitializeComponent();
            IOrderService oService = (IOrderService)JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.OrderControl];
            if (oService != null)
            {
                oService.RollChanged += new RollChangedDelegate((@new, old, isInProduction) => OnRollChanged(@new, old, isInProduction));
            }
        }

        public IRollTicket CurrentRollTicket
        {
            get
            {
                return m_CurrentRollTicket;
            }
            set
            {
                if (value != m_CurrentRollTicket)
                {
                    // The old ticket is unsubscribed first, so its later lane events no longer
                    // rebuild this control's rows.
                    if (m_CurrentRollTicket != null)
                    {
                        m_CurrentRollTicket.LanesStateChanged -= OnRollTicketLaneStateChanged;
                    }
                    m_CurrentRollTicket = value;
                    // An empty ticket is not subscribed, but the lanes are still rebuilt from it
                    // on the next line.
                    if (m_CurrentRollTicket != null && m_CurrentRollTicket.IsEmpty == false)
                    {
                        m_CurrentRollTicket.LanesStateChanged += OnRollTicketLaneStateChanged;
                    }
                    SetupLaneStateViewModels(value);
                    NotifyPropertyChanged("CurrentRollTicket");
                }
            }
        }

        private void OnRollTicketLaneStateChanged(int idx, LaneProcessingState old, LaneProcessingState @new)
        {
            // The event arguments are ignored. Every lane view model is discarded and recreated
            // from the ticket.
            SetupLaneStateViewModels(m_CurrentRollTicket);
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
                    NotifyPropertyChanged();
                }
            }
        }

        public double LaneHeight
        {
            get
            {
                return (double)GetValue(LaneHeightProperty);
            }
            set
            {
                SetValue(LaneHeightProperty, value);
            }
        }

        public double Offset
        {
            get
            {
                return (double)GetValue(OffsetProperty);
            }
            set
            {
                SetValue(OffsetProperty, value);
            }
        }

        public void SetRollTicket(IRollTicket rollTicket)
        {
            CurrentRollTicket = rollTicket;
        }


        private void OnRollChanged(IRollTicket @new, IRollTicket old, bool isInProduction)
        {
            CurrentRollTicket = @new;
        }

        private void SetupLaneStateViewModels(IRollTicket @new)
        {
            var action = new Action(() =>
            {
                // Discarded lane models are unsubscribed, so they can no longer write states to
                // the ticket.
                foreach (var laneViewModel in Lanes)
                {
                    laneViewModel.StateChanged -= Lanes_StateChanged;
                }
                Lanes.Clear();
                if (@new == null)
                {
                    return;
                }
                // The smaller of the two counts is used so indexing LaneStates stays in range. For
                // example, LaneCount 6 with 4 states gives 4 rows.
                var laneCount = Math.Min(@new.RepeatConfig.LaneCount, @new.LaneStates.Length);
                for (int i = 0; i < laneCount; i++)
                {
                    var laneStateVm = new LaneStateViewModel(i, @new.LaneStates[i]);
                    laneStateVm.StateChanged += Lanes_StateChanged;
                    Lanes.Add(laneStateVm);
                }
            });

            // Invoke runs the rebuild synchronously on the control's dispatcher thread, and the
            // caller waits for it to finish.
            Dispatcher.Invoke(action);
        }

        private void Lanes_StateChanged(LaneStateViewModel laneState)
        {
            // If the ticket then raises LanesStateChanged, OnRollTicketLaneStateChanged rebuilds
            // all rows from the ticket.
            CurrentRollTicket.ChangeLaneState(laneState.Lane, laneState.State);
        }
    }

    /// <summary>
    /// Maps Processing to ImagePending and Waste to ImageWaste. IgnoreOverride, any other state and
    /// any value that is not a LaneProcessingState get ImageFinished.
    /// </summary>
    public class LaneStateToImageConverter : System.Windows.Data.IValueConverter
    {
        public BitmapSource ImagePending { get; set; }
        public BitmapSource ImageWaste { get; set; }
        public BitmapSource ImageFinished { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is LaneProcessingState)
            {
                switch ((LaneProcessingState)value)
                {
                    case LaneProcessingState.Processing:
                        return ImagePending;
                    case LaneProcessingState.Waste:
                        return ImageWaste;
                    case LaneProcessingState.IgnoreOverride:
                    default:
                        return ImageFinished;
                }
            }
            return ImageFinished;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }
}
