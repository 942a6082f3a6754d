/*
 * View model for reordering the defect category filters. It exposes the settings' own
 * AvailableFilter list, so each move changes the stored settings in place. The move commands take
 * the selected index, and CanMoveUp and CanMoveDown admit only indexes that have a neighbour in
 * that direction. Ok and Cancel return no command, and the window title is fixed.
 */
using JalbeNix.RollMap.UI.Settings.Filter;
using System;
using System.Linq;
using System.Windows.Input;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure.Observables.Collection;
using TubeContracts.Inspection;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeWpfControls.Commands;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.RollMap.UI.Settings.Filter
{
    public class DefectCategoryFilterViewModel : NotifyPropertyChanged, IViewModelBase
    {
        /// <summary>
        /// The settings are resolved when the instance is created. The constructor subscribes to
        /// their PropertyChanged event, so they must already be registered.
        /// </summary>
        private IDefectCategoryFilterSettings m_DefectCategoryFilterSettings = (JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.DefectCategoryFilter] as IDefectCategoryFilterSettings);

        public event Action RequestClose = () => { };

        public DefectCategoryFilterViewModel()
        {
            MoveUpCommand = new RelayCommand<int>((p) => MoveUp(p), p => CanMoveUp(p));
            MoveDownCommand = new RelayCommand<int>((p) => MoveDown(p), p => CanMoveDown(p));

            m_DefectCategoryFilterSettings.PropertyChanged += OnDefectCategoryFilterSettingsChanged;
        }

        private void OnDefectCategoryFilterSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        public NotifyingCollection<IDefectCategoryFilterItem> AvailableFilter
        {
            get
            {
                return m_DefectCategoryFilterSettings.AvailableFilter;
            }
        }

        public ICommand MoveUpCommand { get; private set; }

        public ICommand MoveDownCommand { get; private set; }

        public System.Windows.Input.ICommand Ok
        {
            get
            {
                return null;
            }
        }

        public System.Windows.Input.ICommand Cancel
        {
            get
            {
                return null;
            }
        }

        public string Title
        {
            get
            {
                return "Defect Category Filter";
            }
        }

        public bool Topmost
        {
            get { return false; }
        }

        public void HideChildWindows()
        {
            
        }

        /// <summary>
        /// This swaps an item with the one above it. Trace for index 2 in [A,B,C,D]: removing at 2
        /// gives [A,B,D], removing at 1 gives [A,D], inserting B at 1 gives [A,B,D], and inserting
        /// C at 1 gives [A,C,B,D]. Each step is a separate collection change.
        /// </summary>
        private void MoveUp(int selectedIndex)
        {
            var value = AvailableFilter[selectedIndex];
            var value2 = AvailableFilter[selectedIndex - 1];

            AvailableFilter.RemoveAt(selectedIndex);
            AvailableFilter.RemoveAt(selectedIndex - 1);

            AvailableFilter.Insert(selectedIndex - 1, value2);
            AvailableFilter.Insert(selectedIndex - 1, value);
        }

        /// <summary>
        /// This swaps an item with the one below it. Trace for index 1 in [A,B,C,D]: removing at 1
        /// twice gives [A,D], inserting B at 1 gives [A,B,D], and inserting C at 1 gives [A,C,B,D].
        /// </summary>
        private void MoveDown(int selectedIndex)
        {
            var value = AvailableFilter[selectedIndex];
            var value2 = AvailableFilter[selectedIndex + 1];

            AvailableFilter.RemoveAt(selectedIndex);
            AvailableFilter.RemoveAt(selectedIndex);

            AvailableFilter.Insert(selectedIndex, value);
            AvailableFilter.Insert(selectedIndex, value2);
        }

        private bool CanMoveDown(int selectedIndex)
        {
            // Valid indexes run from 0 to Count minus 2. For example, with 8 items that is 0 to 6;
            // -1, meaning no selection, fails.
            return (selectedIndex >= 0) && (selectedIndex < AvailableFilter.Count - 1);
        }

        private bool CanMoveUp(int selectedIndex)
        {
            // Valid indexes run from 1 to Count minus 1, because the first item has nothing above
            // it.
            return (selectedIndex >= 1) && (selectedIndex < AvailableFilter.Count);
        }
    }
}
