/*
 * Shows the roll counters of the current order in a data grid and keeps the grid up to date.
 * Storage job load and save events, and a two-second background timer that acts only while the
 * control is visible, all lead to ActualizeView. ActualizeView rebinds the grid when its item
 * count no longer matches the counters, then refreshes it. Order load events replace CurrentOrder.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Utils;
using Brilato.Core.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TubeContracts.IO;
using TubeSystem.Workflow.NetCounters;
using TubeWpfControls.Extensions;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// Логика взаимодействия для OrderNetCountersControl.xaml
    /// </summary>
    public partial class OrderNetCountersControl : UserControl
    {
        /// <summary>
        /// Looked up from the service registry for each instance and may be null, in which case the
        /// constructor wires no storage events.
        /// </summary>
        private IStorageService m_storageService = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Storage] as IStorageService;

        /// <summary>
        /// Текущий заказ. Содержит данные контроля и данные для работы счетчиков метража
        /// </summary>
        public IOrder CurrentOrder
        {
            get { return (IOrder)GetValue(CurrentOrderProperty); }
            set { SetValue(CurrentOrderProperty, value); }
        }
        /// <summary>
        /// The default is read from OrderService.Current once, when the type's static fields
        /// initialize. Later changes to the current order reach this property only through
        /// StorageService_OrderLoad or an explicit set.
        /// </summary>
        public static readonly DependencyProperty CurrentOrderProperty = DependencyProperty.Register("CurrentOrder", typeof(IOrder), typeof(OrderNetCountersControl), new PropertyMetadata(OrderService.Current));


        private DispatcherTimer UpdateViewTimer;
        private void initUpdateViewTimer()
        {
            // Background priority lets layout and input run ahead of the tick, and the tick runs
            // on the dispatcher of the thread that creates the control.
            UpdateViewTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, UpdateViewTimer_Tick, Dispatcher.CurrentDispatcher);
        }
        private void UpdateViewTimer_Tick(object sender, EventArgs e)
        {
            // While the control is hidden, ticks do no grid work.
            if (IsVisible)
            {
                ActualizeView();
            }
        }
        private void StartTimer()
        {
            if (!UpdateViewTimer.IsEnabled)
            {
                UpdateViewTimer.IsEnabled = true;
            }
        }
        private void StopTimer()
        {
            if (UpdateViewTimer.IsEnabled)
            {
                UpdateViewTimer.IsEnabled = false;
            }
        }
        public OrderNetCountersControl()
        {
            // Set before InitializeComponent so bindings declared in the XAML resolve against this
            // control, including CurrentOrder.
            DataContext = this;
            InitializeComponent();
            // In the designer, neither the timer nor the storage events are wired, so
            // UpdateViewTimer stays null there.
            if (this.InVisualStudio())
            {
                return;
            }
            initUpdateViewTimer();
            if (m_storageService == null)
            {
                return;
            }
            //сохранение заказа и связанные регистрации
            m_storageService.JobLoad += (Invoker<IStorage>)new Action<IStorage>(StorageService_ArticleChanged);
            m_storageService.JobSave += (Invoker<IStorage>)new Action<IStorage>(StorageService_ArticleChanged);
            //загрузка заказа
            m_storageService.OrderLoad += (Invoker<IStorage>)new Action<IStorage>(StorageService_OrderLoad);
        }

        /// <summary>
        /// Заказ загружен
        /// </summary>
        /// <param name="obj"></param>
        private void StorageService_OrderLoad(IStorage obj)
        {
            this.CurrentOrder = ((OrderStorageEventArgs)obj.Info).Order;
        }
        /// <summary>
        /// Изменилась текущая сущность контроля
        /// </summary>
        /// <param name="obj"></param>
        private void StorageService_ArticleChanged(IStorage obj)
        {
            this.ActualizeView();
        }

        internal void ActualizeView()
        {
            var counters = OrderService.Current.RollCounters.ToArray();

            // The grid is expected to hold one item more than there are counters. For example,
            // with 3 counters, a grid holding 3 or 5 items makes the ItemsSource binding re-read
            // its source, while 4 items go straight to the refresh.
            if (DataGridNetCounter.Items.Count != counters.Length + 1)
            {
                var be = DataGridNetCounter.GetBindingExpression(ItemsControl.ItemsSourceProperty);
                be.UpdateTarget();
            }
            // Re-evaluates the existing view so changed values in rows already shown appear.
            DataGridNetCounter.Items.Refresh();
        }

        /// <summary>
        /// Resolved from the registry on every access, unlike m_storageService.
        /// </summary>
        private static OrderService OrderService => ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Order] as OrderService;
    }
}
