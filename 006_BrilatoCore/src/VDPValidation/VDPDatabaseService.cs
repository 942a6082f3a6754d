/*
 * Keeps a registry of the database connection settings used by barcode and number recognition
 * zones whose evaluation is a variable data lookup, and loads one record database per alias.
 * Initialize pulls settings and services from GD, subscribes to zone changes, roll load and save,
 * production state changes and ready-for-inspection, then seeds the registry through
 * OnZonesChanged. LoadDatabases reloads the databases that match a trigger, drops those no longer
 * referenced, then registers each lookup zone with its database. On roll save, each database
 * writes its duplicate-input, good, bad and missing CSV files into the roll directory when it has
 * data for them.
 */
namespace Brilato.Core.VDPValidation
{
  using AuxiliaryFunctions;
  using AuxiliaryFunctions.Extensions;
  using CsvHelper;
  using CsvHelper.Configuration;
  using Brilato.Core.Services;
  using JalbeNix.ServiceRegistry;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using TubeContracts.Enums;
  using TubeContracts.Inspection;
  using TubeResources;
  using TubeSystem.StateManager;
  using TubeSystem.StateManager.Production;

  /// <summary>
  /// The service is unusable until Initialize succeeds, because every callback dereferences the
  /// four dependency fields.
  /// </summary>
  public class VDPDatabaseService : IInitializableService
  {
    #region Private Variables

    private IBarcodeZoneSettings m_BarcodeZoneSettings;
    private INumberRecognitionZoneSettings m_NumberingSettings;
    private IStorageService m_StorageService;
    private IStatusMessageService m_StatusMessageService;

    /// <summary>
    /// Held by weak reference so registration does not keep zone settings alive; every scanning
    /// method below removes entries whose target has been collected.
    /// </summary>
    private List<WeakReference<IDatabaseZoneSetting>> m_Connections = new List<WeakReference<IDatabaseZoneSetting>>();
    /// <summary>
    /// Keyed by database alias; entries are added only after a successful load, so a present key
    /// always has a loaded database.
    /// </summary>
    private Dictionary<string, VDPRecordDatabase<object>> m_Databases = new Dictionary<string, VDPRecordDatabase<object>>();
    /// <summary>
    /// Set only when a zone change loaded the databases while GD.Production existed;
    /// OnReadyForInspection uses a false value to load once more.
    /// </summary>
    bool m_LoadedAfterChangeWithoutReferenceImage = false;

    #endregion Private Variables

    #region Constructor

    public VDPDatabaseService()
    {
      // Register runs at construction, before Initialize, so the dependency fields are still null
      // here.
      this.Register();
    }

    #endregion Constructor

    #region Private Methods

    /// <summary>
    /// With DatabaseLoad.Both every alias reloads; otherwise only aliases whose LoadOn equals
    /// toLoad. For example, with A set to RollChange and B set to OnLoad, a RollChange call reloads
    /// A and leaves B's loaded records as they are.
    /// </summary>
    private void LoadDatabases(DatabaseLoad toLoad)
    {
      // Create a list of all current aliases.
      var aliases = ListAliases();

      if (aliases.Count > 0)
      {
        // Force a full collection so that released connections drop out of the weak references.
        GC.Collect(2, GCCollectionMode.Forced, true, false);

        // Handle an edge case where duplicate database service may mess up
        // the initial subscription order, resulting in the database being
        // removed after it is loaded instead.
        aliases = ListAliases();
      }

      // Clear out anything that is no longer there or any database set to reload.
      foreach (var alias in aliases)
      {
        // Resolves to the most recently added live connection with this alias.
        var config = GetConnection(alias);
        if (config != null && (toLoad == DatabaseLoad.Both || config.LoadOn == toLoad))
        {
          // Removing first means a failed load leaves no stale database under this alias until a
          // later load succeeds.
          m_Databases.Remove(alias);
          var db = new VDPRecordDatabase<object>();
          try
          {
            db.LoadFile(config);
            m_Databases.Add(alias, db);
          }
          catch (Exception ex)
          {
            // A failure is shown to the user and logged, and the loop goes on with the remaining
            // aliases.
            m_StatusMessageService.PopupMessage(string.Format(UserMessages.UNABLE_TO_LOAD_VDP_DATABASE, config.DatabaseFile, ex.Message), null, null, null, MessageButtons.OK, messageDisabled: null);
            log.Warn(ex, "Couldn't load database {0} with alias {1}", config.DatabaseFile, config.DatabaseAlias);
          }
        }
      }

      // Keys are copied to an array because removing from the dictionary while enumerating Keys
      // directly would throw.
      foreach (var alias in m_Databases.Keys.ToArray())
      {
        if (!aliases.Contains(alias))
        {
          m_Databases.Remove(alias);
        }
      }

      // Runs after every call, even when no alias matched the trigger.
      RegisterZones();
    }

    /// <summary>
    /// Zone numbers passed to RegisterType are 1-based: the barcode zone at index 0 registers as
    /// Barcode 1. Lookup zones whose alias has no loaded database are skipped.
    /// </summary>
    private void RegisterZones()
    {
      for (int barcodeIndex = 0; barcodeIndex < m_BarcodeZoneSettings.Zones.Count; barcodeIndex++)
      {
        var barcodeZone = m_BarcodeZoneSettings.Zones[barcodeIndex];
        if (barcodeZone.EvaluationLogic == VariableDataEvaluationLogic.VariableDataLookup)
        {
          var alias = barcodeZone.DatabaseConnection?.DatabaseAlias;
          if (!string.IsNullOrWhiteSpace(alias) && m_Databases.TryGetValue(alias, out var database))
          {
            database?.RegisterType("Barcode", barcodeIndex + 1);
          }
        }
      }
      for (int numberingIndex = 0; numberingIndex < m_NumberingSettings.Zones.Count; numberingIndex++)
      {
        var numberingZone = m_NumberingSettings.Zones[numberingIndex];
        if (numberingZone.EvaluationLogic == VariableDataEvaluationLogic.VariableDataLookup)
        {
          var alias = numberingZone.DatabaseConnection?.DatabaseAlias;
          if (!string.IsNullOrWhiteSpace(alias) && m_Databases.TryGetValue(alias, out var database))
          {
            database?.RegisterType("NumberRecognition", numberingIndex + 1);
          }
        }
      }
    }

    #endregion Private Methods

    #region Public Methods
    /// <summary>
    /// Returns null for an unknown alias; a null alias makes Dictionary.TryGetValue throw.
    /// </summary>
    public VDPRecordDatabase<object> GetDatabase(string alias)
    {
      if(m_Databases.TryGetValue(alias, out var database))
      {
        return database;
      }
      return null;
    }
    /// <summary>
    /// Attempts to return a ManaulZoneData that matches
    /// the specified DatabaseAlias
    /// </summary>
    /// <param name="alias">The DatabaseAlias to match</param>
    /// <returns>Null or the ManualZoneData with the matching DatabaseAlias</returns>
    public IDatabaseZoneSetting GetConnection(string alias)
    {
      if (string.IsNullOrWhiteSpace(alias))
      {
        return null;
      }

      // Walking backwards lets RemoveAt drop a dead entry without shifting the entries still to
      // visit, and makes the newest matching connection win.
      for (var i = m_Connections.Count - 1; i >= 0; i--)
      {
        if (m_Connections[i].TryGetTarget(out var configuration))
        {
          if (configuration.DatabaseAlias == alias)
          {
            return configuration;
          }
        }
        else
        {
          m_Connections.RemoveAt(i);
        }
      }

      return null;
    }

    /// <summary>
    /// Attempts to update and other DatabaseConnection that has the same
    /// DatabaseAlias as the specified property
    /// </summary>
    /// <param name="connection">The DatabaseConnection with the updated property</param>
    /// <param name="property">The name of the properyt</param>
    public void UpdateOthers(DatabaseConnection connection, string property)
    {
      // Reflection.AssignProperty is called with the changed connection and each live connection
      // that shares its alias, which can include the same object when it is registered.
      for (var i = m_Connections.Count - 1; i >= 0; i--)
      {
        if (m_Connections[i].TryGetTarget(out var config))
        {
          if (config.DatabaseAlias == connection.DatabaseAlias)
          {
            Reflection.AssignProperty(connection, config, property);
          }
        }
        else
        {
          m_Connections.RemoveAt(i);
        }
      }
    }

    /// <summary>
    /// Attempts to rename all ManualZoneData that have the specifed
    /// old DatabaseAlias to a new DatabaseAlias.
    /// </summary>
    /// <param name="old">The old DatabaseAlias</param>
    /// <param name="new">the new DatabaseAlias</param>
    /// <returns>If the string exists and the new value doesn't</returns>
    public bool RenameAlias(string old, string @new)
    {
      // Refusing an existing new alias keeps two groups of connections from merging. m_Databases
      // is not rekeyed here; the next LoadDatabases drops the old key and loads the new alias only
      // if its trigger matches.
      if (!ExistsAlias(old) || ExistsAlias(@new))
      {
        return false;
      }

      for (var i = m_Connections.Count - 1; i >= 0; i--)
      {
        if (m_Connections[i].TryGetTarget(out var zone))
        {
          if (zone.DatabaseAlias == old)
          {
            zone.DatabaseAlias = @new;
          }
        }
        else
        {
          m_Connections.RemoveAt(i);
        }
      }
      return true;
    }

    /// <summary>
    /// List all of the ManualZoneData DatabaseAlias's that are registered
    /// </summary>
    /// <returns>A distinct list of the aliases</returns>
    public HashSet<string> ListAliases()
    {
      // A set, so an alias shared by several connections appears once; blank aliases are left out.
      var list = new HashSet<string>();
      for (var i = m_Connections.Count - 1; i >= 0; i--)
      {
        if (m_Connections[i].TryGetTarget(out var connection))
        {
          if (!string.IsNullOrWhiteSpace(connection.DatabaseAlias))
          {
            list.Add(connection.DatabaseAlias);
          }
        }
        else
        {
          m_Connections.RemoveAt(i);
        }
      }
      return list;
    }

    /// <summary>
    /// Attempts to determine whether a specific alias exists.
    /// </summary>
    /// <param name="alias">The alias to try.</param>
    /// <returns>If the alias a found in the ManualZones.</returns>
    public bool ExistsAlias(string alias)
    {
      // Also prunes dead registrations as a side effect of the scan.
      return GetConnection(alias) != null;
    }

    /// <summary>
    /// Registers a connection, so it can be updated when another is overwritten.
    /// </summary>
    /// <param name="zone">The connection object.</param>
    public void Add(IDatabaseZoneSetting zone)
    {
      // Duplicates are detected by reference, so the same settings object registers only once
      // however often zones change.
      for (var i = m_Connections.Count - 1; i >= 0; i--)
      {
        if (m_Connections[i].TryGetTarget(out var connection))
        {
          if (connection == zone)
          {
            return;
          }
        }
        else
        {
          m_Connections.RemoveAt(i);
        }
      }
      m_Connections.Add(new WeakReference<IDatabaseZoneSetting>(zone));
    }

    /// <summary>
    /// Clears the registry pool.
    /// </summary>
    public void Clear()
    {
      // Only the registry is cleared; loaded databases stay until the next LoadDatabases finds
      // their aliases gone and removes them.
      m_Connections.Clear();
    }

    #endregion Public Methods

    #region IInitializable Members

    /// <summary>
    /// The as casts yield null for a missing or wrongly typed entry, which leaves this false.
    /// </summary>
    public bool Initialized => m_BarcodeZoneSettings != null && m_NumberingSettings != null && m_StorageService != null && m_StatusMessageService != null;

    public void Initialize()
    {
      m_BarcodeZoneSettings = GD.Settings[SettingsType.BarcodeZoneSettings] as IBarcodeZoneSettings;
      m_NumberingSettings = GD.Settings[SettingsType.NumberRecognitionZoneSettings] as INumberRecognitionZoneSettings;
      m_StorageService = GD.Services[ServiceType.StorageService] as IStorageService;
      m_StatusMessageService = GD.Services[ServiceType.StatusMessageService] as IStatusMessageService;

      // Without every dependency no events are subscribed and the service stays inert.
      if (Initialized)
      {
        m_BarcodeZoneSettings.PropertyChanged += OnZonesChanged;
        m_NumberingSettings.PropertyChanged += OnZonesChanged;

        m_StorageService.RollLoad += OnRollLoad;
        m_StorageService.RollSave += OnRollSave;
        ProductionState.Instance.StateChanged += OnStateChanged;
        GD.SystemProvider.ReadyForInspectionEvent += OnReadyForInspection;
        // Seeds the registry from the current zones before any event has fired.
        OnZonesChanged(null, null);
      }
    }

    /// <summary>
    /// Writes nothing unless Info is a RollStorageEventArgs with a non-empty roll ticket. File
    /// names join roll, alias and kind: roll R1 and alias Lot give R1_Lot_GoodResults_VDP.csv.
    /// </summary>
    private void OnRollSave(IStorage obj)
    {
      var e = obj.Info as RollStorageEventArgs;
      if (e != null && !e.RollTicket.IsEmpty)
      {
        foreach (var alias in m_Databases.Keys)
        {
          // The connection can be null if its settings were collected; WriteCSV then keeps
          // CsvHelper defaults.
          var config = GetConnection(alias);
          var database = m_Databases[alias];

          if (database.DuplicateInputCount > 0)
          {
            var output = Path.Combine(e.Directory, e.RollName + "_" + alias + "_DuplicateInputs_VDP.csv");
            var data = database.DuplicateInputs;
            WriteCSV(config, output, data);
          }

          // Good, bad and missing files are written together, only when the database holds
          // records.
          if (database.RecordCount > 0)
          {
            var output = Path.Combine(e.Directory, e.RollName + "_" + alias + "_GoodResults_VDP.csv");
            WriteCSV(config, output, GetCSVRecords(database.GoodResults, database, false));
            output = Path.Combine(e.Directory, e.RollName + "_" + alias + "_BadResults_VDP.csv");
            WriteCSV(config, output, GetCSVRecords(database.BadResults, database, true));
            output = Path.Combine(e.Directory, e.RollName + "_" + alias + "_Missing_VDP.csv");
            WriteCSV(config, output, GetEmptyCSVRecords(database.Missing, database));
          }
        }
      }
    }

    /// <summary>
    /// Yields one row per result record whose IsDefect equals defective. A record with three
    /// results, two of them defects, gives one good row and two bad rows. Rows are produced lazily
    /// while CsvWriter enumerates them.
    /// </summary>
    private static IEnumerable<object> GetCSVRecords(IEnumerable<IVDPRecord> records, VDPRecordDatabase<object> db, bool defective)
    {
      foreach (var record in records)
      {
        var input = record.InputRecord as IDictionary<string, object>;
        foreach (var sub in record.ResultRecords.Where(x => x.IsDefect == defective))
        {
          // A fresh copy per row keeps rows from sharing one dictionary; a null input yields the
          // database's input headers with null values.
          var result = GetInput(db, input);

          // The indexer overwrites an input column that has the same name as a result field.
          result["ID"] = sub.ID;
          result["TypeName"] = sub.TypeName;
          result["IsEmpty"] = sub.IsEmpty;
          result["Repeat"] = sub.Repeat;
          result["RollTicket"] = sub.RollTicket.RollID;
          result["IsDefect"] = sub.IsDefect;
          result["GradingResult"] = sub.GradingResult;
          result["Data"] = sub.Data;
          result["DefectDescription"] = sub.DefectDescription;
          result["DatabaseResult"] = sub.DatabaseResult;

          yield return result;
        }
      }
    }

    /// <summary>
    /// One row per missing record whose InputRecord is a dictionary, with every result column null;
    /// other records are skipped.
    /// </summary>
    private static IEnumerable<object> GetEmptyCSVRecords(IEnumerable<IVDPRecord> records, VDPRecordDatabase<object> db)
    {
      foreach (var record in records)
      {
        if (record.InputRecord is IDictionary<string, object> input)
        {
          var result = GetInput(db, input);

          void AddEmpty(string name)
          {
            // Unlike GetCSVRecords, an input column that already uses a result name keeps its
            // value, and the check avoids Add throwing on the duplicate key.
            if (!result.ContainsKey(name))
            {
              result.Add(name, null);
            }
          }

          AddEmpty("ID");
          AddEmpty("TypeName");
          AddEmpty("IsEmpty");
          AddEmpty("Repeat");
          AddEmpty("RollTicket");
          AddEmpty("IsDefect");
          AddEmpty("GradingResult");
          AddEmpty("Data");
          AddEmpty("DefectDescription");
          AddEmpty("DatabaseResult");
          yield return result;
        }
      }
    }

    private static IDictionary<string, object> GetInput(VDPRecordDatabase<object> db, IDictionary<string, object> input)
    {
      // An ExpandoObject makes each key a dynamic member, which CsvHelper writes as a column.
      IDictionary<string, object> result = new System.Dynamic.ExpandoObject();
      if (input != null)
      {
        foreach (var key in input.Keys)
        {
          result.Add(key, input[key]);
        }
      }
      else
      {
        foreach (var input2 in db.InputHeaders)
        {
          result.Add(input2, null);
        }
      }

      return result;
    }

    /// <summary>
    /// The StreamWriter creates or overwrites the file, and values are formatted with the invariant
    /// culture.
    /// </summary>
    private static void WriteCSV(IDatabaseZoneSetting config, string file, IEnumerable<object> records)
    {
      using (var writer = new StreamWriter(file))
      {
        using (var csv = new CsvWriter(writer, System.Globalization.CultureInfo.InvariantCulture))
        {
          if (config != null)
          {
            // A custom escape is applied only when it is exactly one character; otherwise
            // CsvHelper's default stays.
            if (config.Escape.Length == 1)
            {
              csv.Configuration.Escape = config.Escape[0];
            }

            csv.Configuration.Delimiter = config.Delimiter;
            csv.Configuration.HasHeaderRecord = true;
          }
          csv.WriteRecords(records);
        }
      }
    }

    private void OnRollLoad(IStorage obj)
    {
      // Roll load reloads only databases configured for RollChange.
      LoadDatabases(DatabaseLoad.RollChange);
    }

    private void OnStateChanged(IProductionState obj)
    {
      // Entering the Loaded production state reloads only databases configured for OnLoad.
      if (obj.Id == ProductionStateId.Loaded)
      {
        LoadDatabases(DatabaseLoad.OnLoad);
      }
    }

    static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    #endregion IInitializable Members

    #region IService Members

    public ServiceType ServiceType => ServiceType.VDPDatabaseService;

    #endregion IService Members

    #region Callbacks

    /// <summary>
    /// Handles any property change; sender and args are unused. Connections are re-added each time
    /// (Add skips those already held), and databases load only while GD.Production exists.
    /// </summary>
    private void OnZonesChanged(object sender, PropertyChangedEventArgs e)
    {
      foreach (var zone in m_BarcodeZoneSettings.Zones)
      {
        if (zone.EvaluationLogic == VariableDataEvaluationLogic.VariableDataLookup)
        {
          Add(zone.DatabaseConnection);
        }
      }

      foreach (var zone in m_NumberingSettings.Zones)
      {
        if (zone.EvaluationLogic == VariableDataEvaluationLogic.VariableDataLookup)
        {
          Add(zone.DatabaseConnection);
        }
      }

      if (GD.Production != null)
      {
        LoadDatabases(DatabaseLoad.Both);
        m_LoadedAfterChangeWithoutReferenceImage = true;
      }
      else
      {
        m_LoadedAfterChangeWithoutReferenceImage = false;
      }
    }

    /// <summary>
    /// Loads all databases once when the last zone change could not load them, then sets the flag
    /// so later events skip the reload.
    /// </summary>
    private void OnReadyForInspection(bool value)
    {
      // Handle the case where they upload the IFF then
      // return to the setup of the application and load
      // a database. This will load the database before
      // the image is production ready and load the file
      // again.
      if (!m_LoadedAfterChangeWithoutReferenceImage)
      {
        LoadDatabases(DatabaseLoad.Both);
        m_LoadedAfterChangeWithoutReferenceImage = true;
      }
    }

    #endregion Callbacks
  }
}
