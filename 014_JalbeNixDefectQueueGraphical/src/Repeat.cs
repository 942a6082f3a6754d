using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalbeNix.DefectQueue
{
    /// <summary>
    /// One element of the defect queue strip. Index is its place on the strip (0 nearest the
    /// camera, higher indexes are older repeats), Position its offset along the strip. Between
    /// BeginTransaction and CommitTransaction changes are collected and announced together.
    /// </summary>
    public class Repeat : IRepeat, INotifyPropertyChanged
    {
        private readonly HashSet<string> m_Changed = new HashSet<string>();
        private bool m_InTransaction;
        private int m_ID = -1;
        private bool m_IsDefect;
        private bool m_IsSelected;
        private bool m_Rewound;
        private bool m_IsVisible;
        private bool m_Skipped;
        private long m_DistanceToTarget;
        private double m_Position;
        private double m_DefectHeight;

        public Repeat(int index, double position)
        {
            Index = index;
            m_Position = position;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int Index { get; }

        public int ID { get => m_ID; set => Set(ref m_ID, value); }

        public bool IsDefect { get => m_IsDefect; set => Set(ref m_IsDefect, value); }

        public bool IsSelected { get => m_IsSelected; set => Set(ref m_IsSelected, value); }

        public bool Rewound { get => m_Rewound; set => Set(ref m_Rewound, value); }

        public bool IsVisible { get => m_IsVisible; set => Set(ref m_IsVisible, value); }

        public long DistanceToTarget { get => m_DistanceToTarget; set => Set(ref m_DistanceToTarget, value); }

        public double Position { get => m_Position; private set => Set(ref m_Position, value); }

        /// <summary>
        /// The operator has skipped (accepted) this defect.
        /// </summary>
        public bool Skipped { get => m_Skipped; private set => Set(ref m_Skipped, value); }

        /// <summary>
        /// Drawn height of the defect mark: the full control height, half of it when skipped.
        /// </summary>
        public double DefectHeight { get => m_DefectHeight; private set => Set(ref m_DefectHeight, value); }

        public void Skip(bool skipped, int controlHeight)
        {
            Skipped = skipped;
            DefectHeight = skipped ? controlHeight / 2d : controlHeight;
        }

        public void UpdateCoordinates(double position)
        {
            Position = position;
        }

        public void BeginTransaction()
        {
            m_InTransaction = true;
        }

        public void CommitTransaction()
        {
            m_InTransaction = false;
            var changed = new string[m_Changed.Count];
            m_Changed.CopyTo(changed);
            m_Changed.Clear();
            foreach (string name in changed)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            if (m_InTransaction)
            {
                m_Changed.Add(name);
            }
            else
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
