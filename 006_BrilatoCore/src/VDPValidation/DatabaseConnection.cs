/*
 * Holds one zone's database lookup settings and raises PropertyChanged whenever a value actually
 * changes. Most setters then pass the changed property name to VDPDatabaseService.UpdateOthers,
 * unless IsDeserializing is set; LoadOn is never passed on. Setting a new alias first looks up a
 * connection registered under that alias and copies its values into this one. The service is
 * fetched from the service registry on each access, and every call to it is skipped when it
 * resolves to null.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using System.Linq;
using System.Runtime.CompilerServices;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using Contracts = TubeContracts.Inspection;

namespace Brilato.Core.VDPValidation
{
  public class DatabaseConnection : Contracts.IDatabaseZoneSetting, System.ComponentModel.INotifyPropertyChanged, ICustomDeserializable
  {
    /// <summary>
    /// Starts with an empty handler so NotifyPropertyChange can invoke the event without a null
    /// check.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = (object a, System.ComponentModel.PropertyChangedEventArgs b) => { };
    private string m_DataColumn = string.Empty;
    private string m_DatabaseFile = string.Empty;
    private string m_DatabaseAlias = string.Empty;
    private string m_Delimiter = string.Empty;
    private int m_MaxOccurences = 1;
    private bool m_MustExist = true;
    private bool m_EvaluatePerZone = true;
    /// <summary>
    /// The escape defaults to a double quote, while the delimiter starts empty.
    /// </summary>
    private string m_Escape = "\"";
    private Contracts.DatabaseLoad m_LoadOn = Contracts.DatabaseLoad.AtSamplePosition;

    public DatabaseConnection()
    {
    }

    /// <summary>
    /// Copies the backing fields directly, so delimiter trimming, UpdateOthers and change
    /// notifications are all bypassed; the new instance is then added to the service if one is
    /// registered.
    /// </summary>
    public DatabaseConnection(Contracts.IDatabaseZoneSetting other)
    {
      m_DatabaseAlias = other.DatabaseAlias;
      m_DatabaseFile = other.DatabaseFile;
      m_DataColumn = other.DataColumn;
      m_Escape = other.Escape;
      m_LoadOn = other.LoadOn;
      m_Delimiter = other.Delimiter;
      m_MaxOccurences = other.MaxOccurences;
      m_MustExist = other.MustExist;
      m_EvaluatePerZone = other.EvaluatePerZone;
      DatabaseManager?.Add(this);
    }

    public string DatabaseAlias
    {
      get { return m_DatabaseAlias; }
      set
      {
        if (value != m_DatabaseAlias)
        {
          // The lookup uses the incoming alias before it is stored, so values come from a
          // connection already registered under the new name.
          Contracts.IDatabaseZoneSetting sync = null;
          if (!IsDeserializing)
          {
            sync = DatabaseManager?.GetConnection(value); // if we moved over a suitable connection, get the values from there
          }
          m_DatabaseAlias = value;
          if (!IsDeserializing)
          {
            if (sync != null)
            {
              // The flag is raised so the setters run by AssignFromOther do not call UpdateOthers.
              // DatabaseAlias is excluded so this setter is not entered again.
              IsDeserializing = true;
              AuxiliaryFunctions.Reflection.AssignFromOther(sync, this, new string[] { nameof(DatabaseAlias) });
              IsDeserializing = false;
            }
          }
          // Only the alias change is announced here; properties copied above raise their own
          // notifications from their setters.
          NotifyPropertyChange();
        }
      }
    }
    public string DatabaseFile
    {
      get { return m_DatabaseFile; }
      set
      {
        if (value != m_DatabaseFile)
        {
          m_DatabaseFile = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(DatabaseFile));
          }
          NotifyPropertyChange();
        }
      }
    }
    public string DataColumn
    {
      get { return m_DataColumn; }
      set
      {
        if (value != m_DataColumn)
        {
          m_DataColumn = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(DataColumn));
          }
          NotifyPropertyChange();
        }
      }
    }
    public string Escape
    {
      get { return m_Escape; }
      set
      {
        if (value != m_Escape)
        {
          m_Escape = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(Escape));
          }
          NotifyPropertyChange();
        }
      }
    }
    public Contracts.DatabaseLoad LoadOn
    {
      get => m_LoadOn;
      set
      {
        // Unlike the other settings, LoadOn is only stored and announced, never passed to
        // UpdateOthers.
        if (value != m_LoadOn)
        {
          m_LoadOn = value;
          NotifyPropertyChange();
        }
      }
    }
    public string Delimiter
    {
      get { return m_Delimiter; }
      set
      {
        // A null value becomes ";" and longer values keep only their first character, so "||" is
        // stored as "|". An empty string is kept as is.
        if (value == null)
        {
          value = ";";
        }

        if (value.Length > 1)
        {
          value = value.Substring(0, 1);
        }

        if (value != m_Delimiter)
        {
          m_Delimiter = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(Delimiter));
          }
          NotifyPropertyChange();
        }
      }
    }
    public int MaxOccurences
    {
      get => m_MaxOccurences;
      set
      {
        if (value != m_MaxOccurences)
        {
          m_MaxOccurences = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(MaxOccurences));
          }
          NotifyPropertyChange();
        }
      }
    }
    public bool MustExist
    {
      get => m_MustExist;
      set
      {
        if (value != m_MustExist)
        {
          m_MustExist = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(MustExist));
          }
          NotifyPropertyChange();
        }
      }
    }
    public bool EvaluatePerZone
    {
      get => m_EvaluatePerZone;
      set
      {
        if (value != m_EvaluatePerZone)
        {
          m_EvaluatePerZone = value;
          if (!IsDeserializing)
          {
            DatabaseManager?.UpdateOthers(this, nameof(EvaluatePerZone));
          }
          NotifyPropertyChange();
        }
      }
    }

    /// <summary>
    /// Compares all public instance properties except IsDeserializing, so two connections with the
    /// same settings are equal.
    /// </summary>
    public override bool Equals(object obj) => AuxiliaryFunctions.Reflection.PublicInstancePropertiesEqual(this, obj as DatabaseConnection, nameof(IsDeserializing));

    #region Service Functions

    /// <summary>
    /// While true, setters skip the alias lookup and UpdateOthers but still store the value and
    /// notify.
    /// </summary>
    public bool IsDeserializing { get; set; }

    private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
    {
      // CallerMemberName fills in the calling setter's property name.
      PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Yields null when the registry entry is not a VDPDatabaseService, which is why callers use
    /// the null-conditional operator.
    /// </summary>
    private VDPDatabaseService DatabaseManager => ServiceExtensions.Services[ServiceType.VDPDatabaseService] as VDPDatabaseService;

    #endregion

  }
}
