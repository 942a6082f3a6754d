/*
 * Base zone data that raises PropertyChanged only when a property really changes value. Each
 * setter compares against the stored field first, so assigning an equal value is silent.
 * ZoneRectangle is not stored: it is built from X, Y, Width and Height, and setting it writes
 * through those four properties. The database connection is held strongly for a normal zone and
 * weakly for a default zone. In both cases the zone subscribes to the connection's changes and
 * re-raises them under the name DatabaseConnection.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

using System.Xml.Serialization;
using TubeContracts.Enums;


namespace TubeContracts.Inspection
{
    public abstract class VariableDataZoneData : IVariableDataZoneData
    {
        /// <summary>
        /// The event starts with an empty delegate, so raising it needs no null check. Any handlers
        /// added later run after it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Geometry starts at 0, so a new zone's ZoneRectangle is an empty rectangle at the origin.
        /// </summary>
        private double m_x = 0;
        private double m_y = 0;
        private double m_width = 0;
        private double m_height = 0;
        private string m_zoneDataString;
        private bool m_isForegroundDarkOnBright = true;
        private int m_rotationDegrees = 0;
        private VariableDataEvaluationLogic m_evaluationLogic;
        private bool m_IsDefault;
        /// <summary>
        /// The steps default to +1 and -1. The decrement step is stored with its sign.
        /// </summary>
        private int m_incrementStep = 1;
        private int m_decrementStep = -1;

        /// <summary>
        /// Only one of these two fields is used, chosen by m_IsDefault: m_Database for a normal
        /// zone, and the weak reference for a default zone.
        /// </summary>
        private IDatabaseZoneSetting m_Database = null;
        /// <summary>
        /// The weak reference starts with a null target, so TryGetTarget returns false until a
        /// connection is set.
        /// </summary>
        private WeakReference<IDatabaseZoneSetting> m_DatabaseRef = new WeakReference<IDatabaseZoneSetting>(null);

        /// <summary>
        /// The default alphabet is the 26 upper-case letters followed by the 10 digits.
        /// </summary>
        private string m_Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// isDefault is fixed for the object's life. IsDefault has no setter, and m_IsDefault is
        /// assigned only here.
        /// </summary>
        public VariableDataZoneData(bool isDefault)
        {
            m_IsDefault = isDefault;
        }

        public bool IsDefault
        {
            get { return m_IsDefault; }
        }

        public double X
        {
            get { return m_x; }
            set
            {
                // Every setter in this class compares before storing. For doubles, NaN never
                // equals itself, so assigning NaN raises the event every time.
                if (m_x != value)
                {
                    m_x = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public double Y
        {
            get { return m_y; }
            set
            {
                if (m_y != value)
                {
                    m_y = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public double Width
        {
            get { return m_width; }
            set
            {
                if (m_width != value)
                {
                    m_width = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public double Height
        {
            get { return m_height; }
            set
            {
                if (m_height != value)
                {
                    m_height = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ZoneDataString
        {
            get { return m_zoneDataString; }
            set
            {
                // String != compares contents, so setting an equal string, or null over null,
                // raises nothing.
                if (m_zoneDataString != value)
                {
                    m_zoneDataString = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsForegroundDarkOnBright
        {
            get { return m_isForegroundDarkOnBright; }
            set
            {
                if (m_isForegroundDarkOnBright != value)
                {
                    m_isForegroundDarkOnBright = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int RotationDegrees
        {
            get { return m_rotationDegrees; }
            set
            {
                if (m_rotationDegrees != value)
                {
                    m_rotationDegrees = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public VariableDataEvaluationLogic EvaluationLogic
        {
            get { return m_evaluationLogic; }
            set
            {
                if (m_evaluationLogic != value)
                {
                    m_evaluationLogic = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public IDatabaseZoneSetting DatabaseConnection
        {
            get 
            {
                // A default zone returns the weakly held connection. It returns null if none was
                // set or the connection has been collected.
                if (m_IsDefault)
                {
                    IDatabaseZoneSetting temp;
                    if (m_DatabaseRef.TryGetTarget(out temp))
                        return temp;
                    return null;
                }
                return m_Database; 
            }
            set
            {
                // Compared against the current value, which in default mode comes from the weak
                // reference.
                if (value != DatabaseConnection)
                {
                    if (m_IsDefault)
                    {
                        IDatabaseZoneSetting temp;
                        // The old connection is detached first so it stops re-raising into this
                        // zone. If it was already collected, there is nothing to detach.
                        if (m_DatabaseRef.TryGetTarget(out temp) && temp != null)
                            temp.PropertyChanged -= OnDatabaseConnectionChanged;

                        // The zone does not keep this connection alive. However, the handler added
                        // next lets the connection keep a reference to this zone.
                        m_DatabaseRef.SetTarget(value);

                        if (value != null)
                        {
                            value.PropertyChanged += OnDatabaseConnectionChanged;
                        }
                    }
                    else
                    {
                        // Unsubscribing the previous connection prevents it from keeping this zone
                        // alive and from raising stale notifications.
                        if (m_Database != null)
                            m_Database.PropertyChanged -= OnDatabaseConnectionChanged;

                        m_Database = value;

                        if (m_Database != null)
                        {
                            m_Database.PropertyChanged += OnDatabaseConnectionChanged;
                        }
                    }

                    // The event is raised once per real change, after the new connection is stored
                    // and subscribed.
                    NotifyPropertyChanged();
                }
            }
        }

        private void OnDatabaseConnectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change inside the connection is reported as a change of
            // DatabaseConnection, so listeners need to watch only one name.
            NotifyPropertyChanged(nameof(DatabaseConnection));
        }

        public int IncrementStep
        {
            get
            {
                return m_incrementStep;
            }
            set
            {
                if(m_incrementStep != value)
                {
                    m_incrementStep = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int DecrementStep
        {
            get
            {
                return m_decrementStep;
            }
            set
            {
                if (m_decrementStep != value)
                {
                    m_decrementStep = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string Alphabet
        {
            get { return m_Alphabet; }
            set
            {
                if (m_Alphabet != value)
                {
                    m_Alphabet = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The rectangle is derived, so XmlIgnore keeps it out of XML. X, Y, Width and Height carry
        /// its values instead.
        /// </summary>
        [XmlIgnore]
        public Rect ZoneRectangle
        {
            // For example, X=10, Y=20, Width=30, Height=40 gives a rect from (10,20) to (40,60).
            // Rect throws ArgumentException for a negative width or height, so this getter throws
            // too.
            get => new Rect(X, Y, Width, Height);

            set 
            {
                // The four properties are written one at a time. Up to four events named X, Y,
                // Width and Height fire, with none named ZoneRectangle, and listeners may see a
                // half-updated rectangle between them.
                X = value.X; Y = value.Y;
                Width = value.Width; Height = value.Height;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Callers outside a property, such
        /// as OnDatabaseConnectionChanged, pass the name explicitly. The method is virtual so
        /// subclasses can extend notification.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
