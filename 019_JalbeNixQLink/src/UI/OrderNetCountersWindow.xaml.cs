/*
 * A draggable tool window that shows the IDs of the current order and its current position.
 * Storage order load and save events pass through OrderChange to refill both fields, while
 * position changes update only the article field. Closing only hides the window so it can be shown
 * again, and Dispose detaches the storage handlers.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Utils;
using Brilato.Core.Services;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TubeContracts.IO;
using TubeSystem.Workflow.NetCounters;
using TubeWpfControls.Extensions;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// Логика взаимодействия для OrderNetCountersWindow.xaml
    /// </summary>
    public partial class OrderNetCountersWindow : Window, IDisposable
    {
        private IStorageService m_storageService = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Storage] as IStorageService;

        public OrderNetCountersWindow()
        {
            InitializeComponent();
            // In the designer, no event subscriptions are made.
            if (this.InVisualStudio())
            {
                return;
            }

            Order.PositionChanged += (Invoker<IOrder>)new Action<IOrder>(Order_PositionChanged);//таблица счетчиков текущей сущности
            // Load and save share one handler, since both carry the order in OrderStorageEventArgs
            // and only need the IDs rewritten.
            m_storageService.OrderLoad += (Invoker<IStorage>)new Action<IStorage>(OrderChange);//Загрузка нового заказа (привязка обработчиков событий заказа)
            m_storageService.OrderSave += (Invoker<IStorage>)new Action<IStorage>(OrderChange);// сохранение текущего заказа
        }

        /// <summary>
        /// Таблица счетчиков текущей сущности
        /// </summary>
        /// <param name="order"></param>
        private void Order_PositionChanged(IOrder order)
        {
            // Without a current position, the previous article ID stays on screen.
            if(order.CurrentPosition!=null)
            {
                this.ArticleID.Text = order.CurrentPosition.ArticleID; //меняется ID
            }
        }

        /// <summary>
        /// Загрузка нового заказа (привязка обработчиков событий заказа)
        /// </summary>
        /// <param name="obj"></param>
        private void OrderChange(IStorage obj)
        {
            // The cast expects every OrderLoad and OrderSave raise to carry OrderStorageEventArgs
            // in Info.
            IOrder order = ((OrderStorageEventArgs)obj.Info).Order;
            this.OrderID.Text = order.OrderID; //меняется ID

            if (order.CurrentPosition != null)
            {
                this.ArticleID.Text = order.CurrentPosition.ArticleID; //меняется ID
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the window and its event subscriptions alive, and hiding
            // leaves it ready to be shown again.
            e.Cancel = true;
            base.Hide();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
        public void ResetOrderData(string newJobName)
        {
            // Writes the given name straight into the article field, bypassing the order.
            ArticleID.Text = newJobName;
        }

        public void Dispose()
        {
            m_storageService.OrderLoad -= (Invoker<IStorage>)new Action<IStorage>(OrderChange);
            m_storageService.OrderSave -= (Invoker<IStorage>)new Action<IStorage>(OrderChange);
        }

        /// <summary>
        /// Контрол можно перетаскивать
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Calls SetBottomPos only while a modal dialog is running on this thread.
            if(ComponentDispatcher.IsThreadModal)
            {
                this.SetBottomPos();
            }
        }
    }
}
