/*
 * Code-behind for the camera status window, which shows error, warning and info grids for one
 * camera at a time. On construction it either loads the sample errors when App.RunningAsExe is
 * set, or collects device serials from the frame grabber service. It then selects a camera, points
 * the shared view model at that camera's error list, and starts a one-second timer that rebuilds
 * the grid sources and recomputes the status flags. Closing only hides the window, and becoming
 * visible switches the selection to the camera the service reports as worst.
 */
using JalbeNix.Vision.Contracts;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JalbeNix.CameraStatus.UI;
using JalbeNix.CameraStatus.SampleData;
using System;
using System.Windows.Threading;
using System.Linq;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Enums;

namespace JalbeNix.CameraStatus.UI
{
    public partial class CameraStatusWindow : Window
    {
        private readonly ViewModel m_viewModel = ViewModel.Instance;
        private DispatcherTimer m_watchDog;

        /// <summary>
        /// Stays false in sample mode, since serials are collected only from real devices.
        /// </summary>
        private bool HasCamera => m_serials.Count > 0;

        private readonly List<string> m_serials = new List<string>();

        private static IDeviceLoader CameraService => ServiceExtensions.Services[ServiceType.FrameGrabberService] as IDeviceLoader;

        public CameraStatusWindow()
        {
            InitializeComponent();
            InitializeControls();
        }

        public void ResetErrors()
        {
            m_viewModel.Reset();
            // Also clears the level that CameraStatusService.ErrorLevel reports, not just the
            // counts.
            CameraService.ErrorLevel = CameraStatusErrorLevel.Normal;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The view model raises its property names through CallerMemberName, so nameof
                // matches them. Any change of the flag, including back to false, checks the
                // toggle.
                case nameof(m_viewModel.HasErrors):
                    toggleButtonErrorCollapse.IsChecked = true;
                    break;

                case nameof(m_viewModel.HasWarnings):
                    toggleButtonWarningCollapse.IsChecked = true;
                    break;
            }
        }

        private void OnButtonResetClick(object sender, RoutedEventArgs e)
        {
            ResetErrors();
        }

        private void OnButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            try
            {
                if (global::CameraStatus.App.RunningAsExe)
                {
                    // In sample mode each tick bumps one count in a randomly picked category. If
                    // that category is empty, the indexing throws and the catch below drops the
                    // whole tick, including the refresh.
                    var all = new List<IEnumerable<ICameraError>>
                    {
                        m_viewModel.Errors,
                        m_viewModel.Warnings,
                        m_viewModel.Informations
                    };

                    var random = new Random();
                    if (random.Next(100) % 1 != 0)
                        return;
                    var index = random.Next(3);
                    var list = all[index].ToList();
                    index = random.Next(list.Count);
                    list[index].Count += 1;
                }

                // The grid sources are replaced rather than updated, because the view model builds
                // new filtered collections on every read.
                RefreshGridData();
                m_viewModel.UpdateStatus();
            }
            catch (Exception)
            {
            }
        }

        private void OnComboBoxCameraSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectCamera(comboBoxCamera.SelectedIndex);
        }

        private void SelectCamera(int index = 0)
        {
            if (!HasCamera || index < 0) return;

            // The combo box items were added in m_serials order, so the selected index maps
            // directly to a serial.
            UpdateViewModel(m_serials[index]);
        }

        private void UpdateViewModel(string serial)
        {
            // Grid is bound to dictionary list corresponding to selected camera serial.
            ViewModel.Instance.AllEntries = CameraService.AllCameraErrors[serial];
            ViewModel.Instance.UpdateStatus();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Don't let window get closed. Just hide it.
            e.Cancel = true;
            Hide();
        }

        private void InitializeControls()
        {
            // In debug mode display some false data for testing purposes.
            if (global::CameraStatus.App.RunningAsExe)
            {
                // Debug mode using SampleErrors.DebugSampleData.
                m_viewModel.AllEntries = SampleErrors.DebugSampleData;
            }
            else
            {
                // Retrieve a list of serial numbers for the connected Acquisition devices.
                foreach (var device in CameraService.Devices)
                {
                    m_serials.Add(device.SerialNumber);
                }

                // Multi camera machine. Add dropdown that can switch between cameras
                if (m_serials.Count > 1)
                {
                    comboBoxCamera.Visibility = Visibility.Visible;
                    m_serials.ForEach(x => comboBoxCamera.Items.Add(x));
                    m_viewModel.NumberOfCameras = m_serials.Count;
                    // Setting the index fires the selection handler, which loads the first camera
                    // before the SelectCamera call below.
                    comboBoxCamera.SelectedIndex = 0;
                }

                SelectCamera();

                // With no device, the timer, DataContext and change handler are never set up, so
                // the window stays empty.
                if (!HasCamera)
                    return;
            }

            RefreshGridData();

            m_viewModel.PropertyChanged += OnViewModelPropertyChanged;

            DataContext = m_viewModel;

            // Force refresh of UI elements from time to time.
            m_watchDog = new DispatcherTimer();
            m_watchDog.Tick += OnTimerTick;
            m_watchDog.Interval = TimeSpan.FromMilliseconds(1000);
            m_watchDog.Start();
        }

        private void RefreshGridData()
        {
            // Use ItemSource to bind the collection to the grid view.
            dataGridErrors.ItemsSource = m_viewModel.Errors;
            dataGridWarnings.ItemsSource = m_viewModel.Warnings;
            dataGridInfo.ItemsSource = m_viewModel.Informations;
        }

        private void OnWindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && m_serials != null && m_serials.Count > 0)
            {
                // If the worst camera's serial is not in the list, IndexOf yields -1, and
                // SelectCamera ignores that.
                comboBoxCamera.SelectedIndex = CameraService.WorstCamera == null ? 0 : m_serials.IndexOf(CameraService.WorstCamera);
            }
        }
    }
}
