/*
 * Supplies sample data: Mock.DataContext returns a view model whose Repeats property builds one
 * hundred Repeat items.
 */
using TubeContracts.Pattern;

namespace JalbeNix.DefectQueue.Graphical.ViewModel
{
    public static class Mock
    {
        public static object DataContext
        {
            get
            {
                return new RepeatsViewModel();
            }
        }
    }

    public class RepeatsViewModel : NotifyPropertyChanged
    {
        public Repeat[] Repeats
        {
            get
            {
                // Each read builds a fresh array, so two reads never return the same instances.
                var repeats = new Repeat[100];
                // Integer division gives 981 / 100 = 9, so the second argument runs 0, 9, 18, up
                // to 891.
                var distance = 981/ repeats.Length;
                for (int i = 0; i < repeats.Length; i++)
                {
                    // Indices 0, 20, 40, 60 and 80 become defects.
                    repeats[i] = new Repeat(i, i * distance)
                    {
                        IsDefect = i % 20 == 0,
                        IsSelected = i == 50,
                        Rewound = i == 13,
                        IsVisible = true
                    };
                }
                return repeats;
            }
        }
    }
}
