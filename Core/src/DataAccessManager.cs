/*
 * Keeps one SQLite file for a music client. It holds two track lists (Playlist and Shortlist), a
 * listening history split into TrackHistory rows and per-artist TrackHistoryArtists rows, a queue
 * of tracked actions whose payloads are stored as XML chosen by ActionCode, and named settings
 * groups in ApplicationSettings. Every call goes through the single _databaseManager field. The
 * constructor and ResetToNewDatabase both replace that field and then run InitialiseDataStore, so
 * the tables exist before any other method runs. Writes follow one pattern: prepare a named
 * statement, optionally start a transaction, execute with a parameter dictionary, commit, then
 * clear the statement by the same name. Bulk loaders and writers report progress, and hand over
 * track batches, only through the class's events.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using log4net;
using System.Reflection;
using APICommon.Common;
using APICommon.InAppMessaging;
using Core.SyncLogic;
using Mono.Data.Sqlite;
using APICommon.ActionTracking;
using APICommon.TrackDatasourceConfig;
using System.Globalization;
using Action = APICommon.ActionTracking.Action;

#endregion

namespace Core
{
    /// <summary>
    /// Wraps one SQLite store for track lists, history, queued actions and settings. Statements are
    /// prepared by name on the shared DatabaseManager and cleared after each use.
    /// </summary>
    public class DataAccessManager
    {
        #region Constants

        /// <summary>
        /// Public, so other code can build the same Playlist schema. Its column list matches
        /// TrackListColumns and the insert statements in AddTrackToList and AddTracksToList. UNIQUE
        /// (Title, Artist) uses SQLite's default case-sensitive comparison, so inserting an exact
        /// duplicate pair fails with an exception. AddTrackToList turns that failure into false,
        /// and AddTracksToList only logs it.
        /// </summary>
        public const string CreatePlaylistTableSql =
            "CREATE TABLE [Playlist] ([ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL,[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL,[Genres] TEXT NULL,[ReleaseDate] DATE  NULL,[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL,[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));";

        /// <summary>
        /// Has the same columns as the Playlist table, so a TrackListType value can name either
        /// table in the shared list methods. Those methods build their SQL from that name and a
        /// single column list.
        /// </summary>
        public const string CreateShortlistTableSql =
            "CREATE TABLE [Shortlist] ([ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL,[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL,[Genres] TEXT NULL,[ReleaseDate] DATE  NULL,[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL,[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL,[DateTimeAdded] INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));";

        /// <summary>
        /// Joined to a config's Name to form its ApplicationSettings key. For example, a config
        /// named Feed is stored and looked up under TDSConfig_Feed, which keeps these rows apart
        /// from the fixed group names used by the other settings methods.
        /// </summary>
        private const string TrackDataSourceConfigKeyPrefix = "TDSConfig_";

        /// <summary>
        /// These are the only names BuildTrackListOrderClause accepts as sort keys. The list
        /// matches the track-list schema, so any key it accepts names a real column and is written
        /// into the SQL with this array's spelling.
        /// </summary>
        private static readonly string[] TrackListColumns =
        {
            "ID", "Title", "Artist", "Remixer", "PublishingLabel", "Genres", "ReleaseDate", "PreviewURL",
            "PreloadedPreviewURL", "CoverURL", "Listened", "Prices", "Sources", "DateTimeAdded", "BPM"
        };
        #endregion

        #region Events
        /// <summary>
        /// Raised by AddTracksToList with a text such as "Playlist: 3 of 10" and a percentage.
        /// GetItemsFromHistory also raises it, with a null message and a rounded percentage, so
        /// handlers must accept a null message.
        /// </summary>
        public delegate void ProgressEventHandler(DataAccessManager DataAccessManager, string message, int percentComplete);
        public event ProgressEventHandler ProgressUpdate;

        /// <summary>
        /// Raised only by GetItemsFromHistory, once for each joined row, with text in the form
        /// "History: n of total".
        /// </summary>
        public delegate void MessageEventHandler(DataAccessManager DataAccessManager, string message);
        public event MessageEventHandler ProgressMessage;

        /// <summary>
        /// Both LoadTrackList overloads deliver tracks only through this event. Their bool result
        /// carries no tracks, so a caller that wants the list contents must subscribe before
        /// calling them.
        /// </summary>
        public delegate void TracksLoadedToTracklistEventHandler(List<DLL_Track> tracks, TrackListType tracklistType);
        public event TracksLoadedToTracklistEventHandler TracksLoadedToTracklistEvent;

        /// <summary>
        /// The history add methods raise this with progress 1 for each item, so a listener adds up
        /// steps rather than receiving a percentage. Those methods pass an empty message.
        /// </summary>
        public delegate void BulkOperationProgressEventHandler(int progress, string message);
        public event BulkOperationProgressEventHandler BulkOperationProgressEvent;
        #endregion

        #region Properties

        /// <summary>
        /// Not readonly, because ResetToNewDatabase replaces it. An object obtained earlier from
        /// GetDatabaseManager is still the old manager, already cleaned up, after a reset.
        /// </summary>
        private DatabaseManager _databaseManager;
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The path given to the constructor. ResetToNewDatabase reuses it, so the new empty
        /// database is created at the same path the rest of the program already knows.
        /// </summary>
        private readonly string _databaseFile;
        /// <summary>
        /// Set only by ResetToNewDatabase and never cleared in this class, so DatabaseWasReset
        /// stays true for the rest of this instance's lifetime once a reset has been attempted.
        /// </summary>
        private bool _databaseWasReset;

        public bool DatabaseWasReset { get { return _databaseWasReset; } }

        /// <summary>
        /// Stays empty until a reset. It then holds the timestamped path the old file was moved to,
        /// which is where the data that existed before the reset can still be found.
        /// </summary>
        private string _databaseResetPath = string.Empty;

        public string DatabaseResetPath { get { return _databaseResetPath; } }
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new instance of the DataAccessManager class
        /// </summary>
        public DataAccessManager(string dbPath)
        {
            LogWriter.Debug("Setting up database manager");

            _databaseFile = dbPath;

            // One connection per database file: a sync package opened here must not share the
            // main database's connection.
            _databaseManager = new DatabaseManager(dbPath, "DataAccessManager" + dbPath);

            // Runs after the manager exists. It creates any missing tables, so every later query
            // in this class can assume they are present.
            InitialiseDataStore();
        }

        /// <summary>
        /// Internal. In the code shown it is reached from SaveApplicationSettings when SQLite
        /// reports a Corrupt error. Nothing is copied from the old file: lists, history, actions
        /// and settings all stay behind at DatabaseResetPath.
        /// </summary>
        internal void ResetToNewDatabase()
        {
            // The flag is set before any step that can throw, so DatabaseWasReset reads true even
            // if the move or the reopen below fails.
            _databaseWasReset = true;

            // Release the current connection first so the file is no longer held open when it is
            // moved below.
            _databaseManager.Cleanup();
            _databaseManager = null;

            // Move the current database so we can't import from it again if it somehow got overwritten 
            _databaseResetPath = StringHelper.AppendTimeStampToFileName(_databaseFile);
            // Move the old file aside before opening a new manager on the same path, so the new
            // connection starts from an empty file rather than reopening the damaged one. The
            // timestamped name keeps earlier moved copies from being overwritten.
            File.Move(_databaseFile, _databaseResetPath);

            // This connection is given a fixed key rather than the path-based key the constructor
            // builds.
            _databaseManager = new DatabaseManager(_databaseFile, "DataAccessManagerReset");
            // Builds every table in the empty file. The store is usable afterwards but holds no
            // lists, history, actions or settings until callers write them again.
            InitialiseDataStore();
        }

        #endregion

        #region TrackDatasourceConfig
            /// <summary>
            /// Looks up one ApplicationSettings row by its prefixed key and deserializes it. The
            /// result is the config, or null when the row is missing, its value is empty, or
            /// deserialization throws.
            /// </summary>
            internal TrackDatasourceConfig LoadTrackDatasourceConfig(string name)
            {
                LogWriter.Debug("Loading TrackDatasourceConfig Name[" + name + "]");

                // The key is escaped because it is written straight into the SQL text, while the
                // value goes in as a parameter.
                string key = DatabaseManager.EscapeStringForDb(TrackDataSourceConfigKeyPrefix + name);

                string rawValue =
                    _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = '" + key + "';");

                // A missing row and an empty value are treated the same: no saved config.
                if (!String.IsNullOrEmpty(rawValue))
                {
                    LogWriter.Debug("TrackDatasourceConfig are present in data store");

                    try
                    {
                        // Returns null on bad XML, so callers must handle null both for absent and
                        // unreadable configs.
                        TrackDatasourceConfig loadedConfig = SerializerHelper.DeserializeFromXml<TrackDatasourceConfig>(rawValue);

                        return loadedConfig;
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with the config name and swallowed, so callers
                        // see only null and cannot tell a damaged entry from a missing one.
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, string.Format("Failed loading trackdatasource config [{0}]", name)));
                        return null;
                    }
                }
                else
                {
                    LogWriter.Debug("No TrackDatasourceConfig present in data store");
                    return null;
                }
            }

            /// <summary>
            /// Replaces the stored XML for config.Name. config must not be null, because its Name
            /// is read for the log before serialization starts.
            /// </summary>
            internal void SaveTrackDatasourceConfig(TrackDatasourceConfig config)
            {
                LogWriter.Debug("Saving TrackDatasourceConfig Name[" + config.Name + "]");

                string key = DatabaseManager.EscapeStringForDb(TrackDataSourceConfigKeyPrefix + config.Name);

                // When serialization gives null or empty text, nothing is deleted or written, so
                // the previously stored config for this name stays in place.
                string rawValue = SerializerHelper.SerializeToXml(config);

                if (!String.IsNullOrEmpty(rawValue))
                {
                    LogWriter.Debug("Storing TrackDatasourceConfig in data store");
                    // The old row is deleted and the new one inserted inside one transaction, so
                    // the settings group is replaced and never duplicated. SettingsGroupName is
                    // the primary key.
                    _databaseManager.StartTransaction();
                    _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = '" + key + "';");

                    _databaseManager.PrepareStatement("InsertTrackDatasourceConfig", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('" + key + "', @SETTINGSVALUE);");

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("SETTINGSVALUE", rawValue);

                    _databaseManager.ExecutePreparedNonQuery("InsertTrackDatasourceConfig", parameters);

                    _databaseManager.CommitTransaction();
                    _databaseManager.ClearPreparedStatements(new string[] { "InsertTrackDatasourceConfig" });
                }
                else
                {
                    LogWriter.Error("Failed serializing TrackDatasourceConfig object, cannot save them to data store");
                }
            }
        #endregion

        #region OldestHistoryTrack
        /// <summary>
        /// Returns the history row with the smallest ID, together with its artists, or null when
        /// the history is empty. Rows are ordered by ID, not DateAdded, and
        /// AddHistoryItemsToHistory stores dates supplied by the caller, so the row returned need
        /// not have the earliest date.
        /// </summary>
        public TrackHistoryItem GetOldestHistoryTrack()
        {
            LogWriter.Debug("Fetching oldest item from history..");

            TrackHistoryItem item = null;
            // The SQL asks for lower-case column names, while the loop reads ID, Title and
            // DateAdded. DataRow lookup by column name ignores case when the names don't clash, so
            // both spellings reach the same columns.
            DataTable dataTable = _databaseManager.GetDataTable(
                "select id, title, dateadded from trackhistory order by id asc limit 1");
            LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

            foreach (DataRow row in dataTable.Rows)
            {
                // Only the oldest row by ID is read, and its artists are fetched separately. With
                // an empty history the method returns null.
                item = new TrackHistoryItem(Convert.ToInt64(row["ID"]), DatabaseManager.SafeCastToString(row["Title"]), Convert.ToDateTime(row["DateAdded"]));

                // The numeric history ID is written straight into the query text. One row comes
                // back for each artist stored for that item, and none if it has no artist rows.
                DataTable artistData = _databaseManager.GetDataTable("select Artist from trackhistoryartists where id = " + item.Id);
                LogWriter.Debug("Rows to load [" + artistData.Rows.Count + "]");
                foreach (DataRow artistRow in artistData.Rows)
                {
                    item.Artists.Add(DatabaseManager.SafeCastToString(artistRow["Artist"]));
                }
            }

            return item;
        }
        #endregion

        #region General
        /// <summary>
        /// Closes the internal data connection
        /// </summary>
        internal void Close()
        {
            // Cleanup also drops the closed connection, so the next manager on this file opens a new one.
            _databaseManager.Cleanup();
        }
        #endregion

        #region Database
            /// <summary>
            /// Exposes the shared manager, so other code can run its own statements on the same
            /// connection and see the same transaction state as this class.
            /// </summary>
            public DatabaseManager GetDatabaseManager()
            {
                return _databaseManager;
            }
        #endregion

        #region Database
            /// <summary>
            /// Called from the constructor and after a reset. It only creates missing tables and
            /// never alters an existing one, so a file created with fewer columns keeps them.
            /// DateTimeAddedGetsRecorded and BpmGetsRecorded report whether a list has those
            /// columns.
            /// </summary>
            private void InitialiseDataStore()
            {
                LogWriter.Debug("Initialising DataStore");

                // An empty result means the table does not exist yet. Each table is checked and
                // created independently, so a partly built file gets only the tables it lacks.
                string table = _databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='TrackHistory';");

                // This test expects ExecuteScalar to return an empty string, not null, when
                // sqlite_master has no matching row. Each block below uses the same test.
                if (table.Equals(""))
                {
                    LogWriter.Debug("Creating TrackHistory store..");

                    // TrackHistoryArtists has no key of its own. Its ID refers to TrackHistory.ID,
                    // and there is one row per artist.
                    LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE TrackHistory (ID INTEGER NOT NULL, Title TEXT NOT NULL, DateAdded VARCHAR(23), PRIMARY KEY (ID), UNIQUE (ID));") + "]");
                    // Both history tables are created together, and only when TrackHistory is
                    // missing. A file that has TrackHistory but lacks TrackHistoryArtists is not
                    // given the artist table by this block.
                    LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE TrackHistoryArtists (ID INTEGER NOT NULL, Artist TEXT NOT NULL);") + "]");
                }
                else
                {
                    LogWriter.Debug("TrackHistory table present");
                }

                // Playlist and Shortlist are created from the public SQL constants, so their
                // schema here is the same one other code can see.
                table = _databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='Playlist';");

                if (table.Equals(""))
                {
                    LogWriter.Debug("Creating Playlist store..");
                    LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery(CreatePlaylistTableSql) + "]");
                }
                else
                {
                    LogWriter.Debug("Playlist table present");
                }

                table = _databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='Shortlist';");

                if (table.Equals(""))
                {
                    LogWriter.Debug("Creating Shortlist store..");
                    LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery(CreateShortlistTableSql) + "]");
                }
                else
                {
                    LogWriter.Debug("Shortlist table present");
                }

                table = _databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='ApplicationSettings';");

                if (table.Equals(""))
                {
                    LogWriter.Debug("Creating ApplicationSettings store..");
                    // SettingsGroupName is the key for every stored group, including the
                    // TDSConfig_ entries, and is limited to 50 characters.
                    LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE [ApplicationSettings] ([SettingsGroupName] VARCHAR(50) NOT NULL PRIMARY KEY,[SettingsForGroup] TEXT NOT NULL)") + "]");
                }
                else
                {
                    LogWriter.Debug("ApplicationSettings table present");
                }

                // Because ID is a single INTEGER primary key, it is SQLite's rowid. That is why
                // SaveAction can read the new ID back with last_insert_rowid. The same holds for
                // TrackHistory, which the history add methods rely on.
                table = _databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='ActionTracking';");

                if (table.Equals(""))
                {
                    LogWriter.Debug("Creating ActionTracking store..");
                    LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE ActionTracking (ID INTEGER NOT NULL, ActionDate DATE, ActionCode VARCHAR(20), Status VARCHAR(20), Data TEXT, PRIMARY KEY (ID), UNIQUE (ID));") + "]");
                }
                else
                {
                    LogWriter.Debug("TrackHistory table present");
                }
            }
        #endregion

        #region Actions
        /// <summary>
        /// Serializes the action's payload according to its code, inserts a row with the action's
        /// own status, and returns the new row ID. It returns -1 when the insert changed no rows,
        /// or when both the first attempt and the retry threw.
        /// </summary>
        public int SaveAction(Action actionToSave, bool isRetry = false)
        {
            LogWriter.Debug("Saving action Code[" + actionToSave.Code + "] Date[" + actionToSave.Date + "] Status[" + actionToSave.Status + "]");

            // The statement is prepared for each attempt, and the finally block clears it, so the
            // retry below prepares it again under the same name.
            _databaseManager.PrepareStatement("SaveAction", "insert into ActionTracking (ActionDate, ActionCode, Status, Data) values (@ActionDate, @ActionCode, @Status, @Data);");

            int insertedInstanceId;
            string actionData;

            // Each code has a fixed payload type. The cast throws if Data holds a different type,
            // and an unknown code throws before anything is written. CastActionDataFromDatabase
            // must read each code back as the same type.
            switch (actionToSave.Code)
            {
                case ActionCode.AddToShortlist:
                    actionData = SerializerHelper.SerializeToXml((DLL_Track)actionToSave.Data);
                    break;

                case ActionCode.AddToSollavanCart:
                    actionData = SerializerHelper.SerializeToXml((List<DLL_Track>)actionToSave.Data);
                    break;

                case ActionCode.AddToStoreCart:
                    actionData = SerializerHelper.SerializeToXml((AddToStoreCartData)actionToSave.Data);
                    break;

                case ActionCode.InAppMessageRead:
                    // This is the one case that also needs the subclass: the cast to
                    // ActionInAppMessageRead supplies ActionTaken, which is stored in one wrapper
                    // object together with the message.
                    actionData = SerializerHelper.SerializeToXml(new InAppMessageRead((InAppMessage)actionToSave.Data, ((ActionInAppMessageRead)actionToSave).ActionTaken));
                    break;

                case ActionCode.CustomEvent:
                    // The CustomEvent payload is a string. GetLastCustomEventActionWithName and
                    // CleanCustomEventActionsWithName find these rows by comparing this serialized
                    // text exactly, so they must serialize the name the same way.
                    actionData = SerializerHelper.SerializeToXml((string)actionToSave.Data);
                    break;

                case ActionCode.SyncAddMultipleToPlaylist:
                    actionData = SerializerHelper.SerializeToXml((List<DLL_Track>)actionToSave.Data);
                    break;

                case ActionCode.SyncUpdateFilters:
                    actionData = SerializerHelper.SerializeToXml((List<SyncUpdateFiltersAction>)actionToSave.Data);
                    break;

                case ActionCode.SyncUpdateMultipleToShortlist:
                    actionData = SerializerHelper.SerializeToXml((List<DLL_Track>)actionToSave.Data);
                    break;

                case ActionCode.SyncAddToShortlist:
                    actionData = SerializerHelper.SerializeToXml((DLL_Track)actionToSave.Data);
                    break;

                case ActionCode.SyncRemoveFromPlaylist:
                    actionData = SerializerHelper.SerializeToXml((DLL_Track)actionToSave.Data);
                    break;

                case ActionCode.SyncRemoveFromShortlist:
                    actionData = SerializerHelper.SerializeToXml((DLL_Track)actionToSave.Data);
                    break;

                case ActionCode.SyncMarkListened:
                    actionData = SerializerHelper.SerializeToXml((DLL_Track)actionToSave.Data);
                    break;

                case ActionCode.SyncMultiListened:
                    actionData = SerializerHelper.SerializeToXml((List<DLL_Track>)actionToSave.Data);
                    break;

                case ActionCode.SyncMarkNotListened:
                    actionData = SerializerHelper.SerializeToXml((DLL_Track)actionToSave.Data);
                    break;

                case ActionCode.SyncChangeSources:
                    actionData = SerializerHelper.SerializeToXml((DatasourceUserSettings)actionToSave.Data);
                    break;

                case ActionCode.SyncAddHistory:
                    actionData = SerializerHelper.SerializeToXml((List<TrackHistoryItem>)actionToSave.Data);
                    break;

                case ActionCode.SyncCustomEvent:
                    actionData = SerializerHelper.SerializeToXml((string)actionToSave.Data);
                    break;

                case ActionCode.SyncLastFetchTimesChanged:
                    actionData = SerializerHelper.SerializeToXml((DatasourceFetchData)actionToSave.Data);
                    break;
                    
                default:
                    throw new Exception("Bad ActionCode[" + actionToSave.Code + "] on Save");
            }

            if (LogWriter.IsDebugEnabled)
            {
                LogWriter.Debug(StringHelper.LargeStringDebugSnippet("SerializedData", actionData));
            }

            // Set only in the catch. Together with isRetry, it decides whether the method calls
            // itself once more after TryFixDatabase.
            bool markAndSweep = false;

            // Declared outside the try so the catch can log the values it holds. The try then
            // builds a new dictionary before filling it.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            try
            {
                parameters = new Dictionary<string, object>();
                // The date is stored as the text DateTimeToStringForDB produces, and the status
                // and code as their enum names. GetActions later turns those names back into enum
                // values with Enum.Parse.
                parameters.Add("ActionDate", DatabaseManager.DateTimeToStringForDB(actionToSave.Date));
                parameters.Add("ActionCode", actionToSave.Code.ToString());
                parameters.Add("Status", actionToSave.Status.ToString());
                parameters.Add("Data", actionData);

                // insertResult is the number of rows changed. A result of 0 leaves the ID at -1
                // without a retry, because only an exception starts one.
                int insertResult = _databaseManager.ExecutePreparedNonQuery("SaveAction", parameters);

                if (insertResult > 0)
                {
                    LogWriter.Debug("Action saved getting inserted ID");
                    // last_insert_rowid is per connection. It must be read right after this insert
                    // and before any other insert on the same manager, or it returns that row's ID
                    // instead.
                    insertedInstanceId = int.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);
                }
                else
                {
                    insertedInstanceId = -1;
                }

                LogWriter.Debug("Inserted ID was [" + insertedInstanceId + "]");
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed saving action Date[" + parameters["ActionDate"] + "] Code[" + parameters["ActionCode"] + "] Status[" + parameters["Status"] + "] Data[" + parameters["Data"] + "]"));
                insertedInstanceId = -1;

                markAndSweep = true;

                if (!isRetry)
                {
                    // TryFixDatabase runs on the first failure only. The retry then works with
                    // whatever state that call leaves behind.
                    _databaseManager.TryFixDatabase();
                }
            }
            finally
            {
                _databaseManager.ClearPreparedStatements(new string[] { "SaveAction" });
            }

            // Retry exactly once after TryFixDatabase. The isRetry flag stops further recursion,
            // so a second failure returns -1.
            if (markAndSweep && !isRetry)
            {
                return SaveAction(actionToSave, true);
            }

            return insertedInstanceId;
        }

        /// <summary>
        /// Loads every row with this code and status and rebuilds each one through
        /// CastActionDataFromDatabase. The code argument, not the stored ActionCode column, chooses
        /// the payload type, which matches the rows because the query filters on that same code.
        /// </summary>
        public List<Action> GetActions(ActionCode code, ActionStatus status)
        {
            LogWriter.Debug("Loading Actions with Code[" + code + "]");

            List<Action> oItemsReturned = new List<Action>();

            // The enum values are written into the SQL by name, in the same form SaveAction stores
            // them.
            string query = "select * from ActionTracking where ActionCode = '" + code + "' and Status = '" + status + "'";

            LogWriter.Debug("Loading actions using SQL[" + query + "]..");
            DataTable dataTable = _databaseManager.GetDataTable(query);

            LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

            foreach (DataRow item in dataTable.Rows)
            {
                long actionId = Convert.ToInt64(item["ID"]);
                // The ID, date and status are read outside the try. An error reading them ends the
                // whole call rather than retiring only that row, and ActionDate must come back
                // from the provider as a DateTime for the cast to succeed.
                DateTime actionDate = (DateTime)item["ActionDate"];
                ActionStatus actionStatus = (ActionStatus)Enum.Parse(typeof(ActionStatus), DatabaseManager.SafeCastToString(item["Status"]));

                try
                {
                    Action newAction = CastActionDataFromDatabase(code, item["Data"], actionId, actionDate,
                        actionStatus);

                    LogWriter.Debug("Loaded action [" + newAction.ID + "][" + newAction.Code + "]");
                    oItemsReturned.Add(newAction);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed casting action data from database"));
                    // An action whose data can't be rebuilt is marked consumed so later fetches
                    // don't keep returning and failing on it.
                    MarkActionsConsumed(new List<long>() { actionId });
                }
            }

            return oItemsReturned;
        }

        /// <summary>
        /// Loads matching actions for several codes at once, oldest first. Each row's own
        /// ActionCode column decides how its Data is decoded, so one call can return a mix of
        /// action types.
        /// </summary>
        public List<Action> GetActions(List<ActionCode> codes, ActionStatus status, int numberToFetch)
        {
            // The enum names become the quoted IN list built by BuildStringListForDb, in the same
            // form SaveAction stores them.
            string[] actionCodes = codes.Select(s => s.ToString()).ToArray();
            LogWriter.Debug("Loading Actions with Codes[" + StringHelper.StringArrayToString(actionCodes, ",") + "]");

            List<Action> oItemsReturned = new List<Action>();

            string query =
                "select * from ActionTracking where ActionCode in (" +
                DatabaseManager.BuildStringListForDb(actionCodes)
                + ") and Status = '" + status +
                "' order by ActionDate asc";

            // Zero or a negative count means no limit. Rows come oldest first by ActionDate.
            if (numberToFetch > 0)
            {
                // For example, a numberToFetch of 20 appends " limit 20", so at most the 20 oldest
                // matching rows come back.
                query += " limit " + numberToFetch;
            }

            LogWriter.Debug("Loading actions using SQL[" + query + "]..");
            DataTable dataTable = _databaseManager.GetDataTable(query);

            LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

            foreach (DataRow item in dataTable.Rows)
            {
                long id = Convert.ToInt64(item["ID"]);
                DateTime actionDate = (DateTime)item["ActionDate"];
                ActionStatus actionStatus = (ActionStatus)Enum.Parse(typeof(ActionStatus), DatabaseManager.SafeCastToString(item["Status"]));
                // The code is parsed from the row here, unlike in the single-code overload. A
                // stored name that is no longer in the enum throws before the try and ends the
                // whole load.
                ActionCode actionCode = (ActionCode)Enum.Parse(typeof(ActionCode), DatabaseManager.SafeCastToString(item["ActionCode"]));

                try
                {
                    LogWriter.Debug("Loading action ID[" + id + "] Date[" + actionDate + "] Status[" + actionStatus +
                          "] Code[" + actionCode + "]");
                    Action newAction = CastActionDataFromDatabase(actionCode, item["Data"], id, actionDate,
                        actionStatus);

                    LogWriter.Debug("Loaded action [" + newAction.ID + "][" + newAction.Code + "]");
                    oItemsReturned.Add(newAction);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed casting action data from database"));
                    // As above, a row that fails to decode is retired rather than retried on every
                    // fetch.
                    MarkActionsConsumed(new List<long>() { id });
                }
            }

            return oItemsReturned;
        }

        /// <summary>
        /// Rebuilds a typed Action from its stored XML. Failures are logged with the data snippet
        /// and rethrown so the caller can retire the row.
        /// </summary>
        private static Action CastActionDataFromDatabase(ActionCode actionCode, object data, long id, DateTime actionDate, ActionStatus actionStatus)
        {
            string actionData = DatabaseManager.SafeCastToString(data);

            if (LogWriter.IsDebugEnabled)
            {
                LogWriter.Debug("Casting data into Action object for code [" + actionCode + "] " + StringHelper.LargeStringDebugSnippet("ActionData", actionData));
            }

            try
            {
                Action result;

                // Each case must deserialize the same payload type SaveAction wrote for that code.
                // If one side changes without the other, every stored row of that code fails here
                // and GetActions retires it.
                switch (actionCode)
                {
                    case ActionCode.AddToShortlist:
                        {
                            DLL_Track track = SerializerHelper.DeserializeFromXml<DLL_Track>(actionData);

                            result = new ActionAddToShortlist(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.AddToSollavanCart:
                        {
                            List<DLL_Track> tracksToAdd = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(actionData);

                            result = new ActionAddToSollavanCart(id, actionDate, actionStatus, tracksToAdd);

                            break;
                        }
                    case ActionCode.AddToStoreCart:
                        {
                            AddToStoreCartData tracksToAdd = SerializerHelper.DeserializeFromXml<AddToStoreCartData>(actionData);

                            result = new ActionAddToStoreCart(id, actionDate, actionStatus, tracksToAdd);

                            break;
                        }
                    case ActionCode.InAppMessageRead:
                        {
                            InAppMessageRead message = SerializerHelper.DeserializeFromXml<InAppMessageRead>(actionData);

                            // The message and ActionTaken stored in the InAppMessageRead wrapper
                            // are split back into the separate arguments the action's constructor
                            // takes.
                            result = new ActionInAppMessageRead(id, actionDate, actionStatus, message.Message, message.Action);

                            break;
                        }
                    case ActionCode.CustomEvent:
                        {
                            string customEventString = SerializerHelper.DeserializeFromXml<string>(actionData);

                            // The stored string is parsed into the CustomEvent enum. A name that
                            // is no longer in the enum throws here, the catch logs it and
                            // rethrows, and the caller retires the row.
                            CustomEvent customEvent = (CustomEvent)Enum.Parse(typeof(CustomEvent), DatabaseManager.SafeCastToString(customEventString));

                            result = new ActionCustomEvent(id, actionDate, actionStatus, customEvent);

                            break;
                        }
                    case ActionCode.SyncAddMultipleToPlaylist:
                        {
                            List<DLL_Track> tracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(actionData);

                            result = new ActionSyncAddMultipleToPlaylist(id, actionDate, actionStatus, tracks);

                            break;
                        }
                    case ActionCode.SyncUpdateFilters:
                        {
                            List<SyncUpdateFiltersAction> filterActions = SerializerHelper.DeserializeFromXml<List<SyncUpdateFiltersAction>>(actionData);

                            result = new ActionSyncUpdateFilters(id, actionDate, actionStatus, filterActions);

                            break;
                        }
                    case ActionCode.SyncUpdateMultipleToShortlist:
                        {
                            List<DLL_Track> tracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(actionData);

                            result = new ActionSyncUpdateMultipleToShortlist(id, actionDate, actionStatus, tracks);

                            break;
                        }
                    case ActionCode.SyncAddToShortlist:
                        {
                            DLL_Track track = SerializerHelper.DeserializeFromXml<DLL_Track>(actionData);

                            result = new ActionSyncAddToShortlist(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.SyncRemoveFromPlaylist:
                        {
                            DLL_Track track = SerializerHelper.DeserializeFromXml<DLL_Track>(actionData);

                            result = new ActionSyncRemoveFromPlaylist(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.SyncRemoveFromShortlist:
                        {
                            DLL_Track track = SerializerHelper.DeserializeFromXml<DLL_Track>(actionData);

                            result = new ActionSyncRemoveFromShortlist(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.SyncMarkListened:
                        {
                            DLL_Track track = SerializerHelper.DeserializeFromXml<DLL_Track>(actionData);

                            result = new ActionSyncMarkListened(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.SyncMultiListened:
                        {
                            List<DLL_Track> track = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(actionData);

                            result = new ActionSyncMultiMarkListened(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.SyncMarkNotListened:
                        {
                            DLL_Track track = SerializerHelper.DeserializeFromXml<DLL_Track>(actionData);

                            result = new ActionSyncMarkNotListened(id, actionDate, actionStatus, track);

                            break;
                        }
                    case ActionCode.SyncChangeSources:
                        {
                            DatasourceUserSettings settings = SerializerHelper.DeserializeFromXml<DatasourceUserSettings>(actionData);

                            result = new ActionSyncChangeSources(id, actionDate, actionStatus, settings);

                            break;
                        }
                    case ActionCode.SyncAddHistory:
                        {
                            List<TrackHistoryItem> settings = SerializerHelper.DeserializeFromXml<List<TrackHistoryItem>>(actionData);

                            result = new ActionSyncAddHistory(id, actionDate, actionStatus, settings);

                            break;
                        }
                    case ActionCode.SyncCustomEvent:
                        {
                            // SyncCustomEvent keeps the plain string, unlike CustomEvent, which is
                            // parsed into the enum. So any stored name loads for this code.
                            string eventName = SerializerHelper.DeserializeFromXml<string>(actionData);

                            result = new ActionSyncCustomEvent(id, actionDate, actionStatus, eventName);

                            break;
                        }
                    case ActionCode.SyncLastFetchTimesChanged:
                        {
                            DatasourceFetchData fetchTimes = SerializerHelper.DeserializeFromXml<DatasourceFetchData>(actionData);

                            result = new ActionSyncLastFetchTimesChanged(id, actionDate, actionStatus, fetchTimes);

                            break;
                        }
                    default:
                        // A code with no case here fails to load, and GetActions then marks that
                        // row consumed.
                        throw new Exception("Bad ActionCode[" + actionCode + "] on Load");
                }

                return result;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed casting Action data ID[" + id + "] Code[" + actionCode + "] Date[" + actionDate + "] Status[" + actionStatus + "] " + StringHelper.LargeStringDebugSnippet("ActionData", actionData)));
                // A bare throw keeps the original exception and stack trace after the details are
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Collects the IDs and passes them to the ID overload, so both overloads write through the
        /// same single-transaction path.
        /// </summary>
        public int MarkActionsConsumed(List<Action> actionsToMark)
        {
            List<long> ids = new List<long>();
            foreach (Action action in actionsToMark)
            {
                ids.Add(action.ID);
            }

            return MarkActionsConsumed(ids);
        }

        /// <summary>
        /// Sets Status to Consumed for each ID inside one transaction and returns how many rows
        /// changed. An ID not in the table adds 0. A failing ID is logged and skipped while the
        /// others still commit.
        /// </summary>
        public int MarkActionsConsumed(List<long> actionsToMark)
        {
            int result = 0;

            _databaseManager.StartTransaction();

            _databaseManager.PrepareStatement("MarkActionsConsumed", "update ActionTracking set Status = @Status where ID = @ID");

            foreach (long id in actionsToMark)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                parameters.Add("ID", id);
                // The status is passed as the enum name, the same text GetActions and
                // CleanDeadActions compare against.
                parameters.Add("Status", ActionStatus.Consumed.ToString());

                try
                {
                    result += _databaseManager.ExecutePreparedNonQuery("MarkActionsConsumed", parameters);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed performing MarkActionsConsumed prepared statement ID[" + id + "]"));
                }
            }

            _databaseManager.CommitTransaction();

            _databaseManager.ClearPreparedStatements(new string[] { "MarkActionsConsumed" });

            return result;
        }

        /// <summary>
        /// Returns the number of rows the single update changed, or 0 if it threw. SQLite's LIKE
        /// ignores ASCII case by default, so the Sync% pattern matches on the name prefix whatever
        /// its case.
        /// </summary>
        public int MarkSyncActionsConsumed()
        {
            int result = 0;

            _databaseManager.StartTransaction();

            // Matches every action code whose name starts with "Sync", whatever its current
            // status.
            _databaseManager.PrepareStatement("MarkSyncActionsConsumed", "update ActionTracking set Status = @Status where ActionCode like 'Sync%'");

            Dictionary<string, object> parameters = new Dictionary<string, object>();

            parameters.Add("Status", ActionStatus.Consumed.ToString());

            try
            {
                result += _databaseManager.ExecutePreparedNonQuery("MarkSyncActionsConsumed", parameters);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed performing MarkSyncActionsConsumed"));
            }

            _databaseManager.CommitTransaction();

            _databaseManager.ClearPreparedStatements(new string[] { "MarkSyncActionsConsumed" });

            return result;
        }

        /// <summary>
        /// Deletes the rows for good. It only removes actions that MarkActionsConsumed,
        /// MarkSyncActionsConsumed or ExpireActions have already moved into a terminal status.
        /// </summary>
        public void CleanDeadActions()
        {
            // Removes rows in both terminal states. Pending actions are kept.
            _databaseManager.ExecuteNonQuery("delete from ActionTracking where Status = '" + ActionStatus.Expired + "' or Status = '" + ActionStatus.Consumed + "';");
        }

        /// <summary>
        /// Marks old actions of the listed codes as Expired. GetActions filters on status, so it
        /// stops returning them when asked for another status, and CleanDeadActions can delete them
        /// later. For example, a threshold one day back expires only rows of those codes dated more
        /// than a day earlier.
        /// </summary>
        public void ExpireActions(List<ActionCode> codes, DateTime threshold)
        {
            string[] actionCodes = codes.Select(s => s.ToString()).ToArray();
            // Already expired rows are left alone. Only the listed codes dated before the
            // threshold change status.
            string query =
                "update ActionTracking set Status = '" + ActionStatus.Expired + "' where Status <> '" +
                ActionStatus.Expired + "' and ActionDate < '" + DatabaseManager.DateTimeToStringForDB(threshold) +
                 "' and ActionCode in (" + DatabaseManager.BuildStringListForDb(actionCodes)
                 + ");"; 

            _databaseManager.ExecuteNonQuery(query);
        }

        #endregion

        #region CustomEventActions
        /// <summary>
        /// Deletes every CustomEvent row whose Data equals the serialized form of this name,
        /// whatever its status. The match is on the exact serialized text, so it only finds rows
        /// SaveAction wrote with the same serializer output.
        /// </summary>
        public void CleanCustomEventActionsWithName(string name)
        {
            string serialisedData = SerializerHelper.SerializeToXml(name);
            _databaseManager.ExecuteNonQuery("delete from ActionTracking where ActionCode = '" + ActionCode.CustomEvent + "' and Data='" + DatabaseManager.EscapeStringForDb(serialisedData) + "';");
        }

        /// <summary>
        /// Returns the newest CustomEvent action for this event, whatever its status, or null when
        /// there is none.
        /// </summary>
        public ActionCustomEvent GetLastCustomEventActionWithName(CustomEvent customEvent)
        {
            LogWriter.Debug("Loading latest CustomEventAction with Name[" + customEvent + "]");

            // The enum name is serialized as a string, the same way SaveAction serializes a
            // CustomEvent's string payload, so the Data comparison below can match stored rows.
            string serialisedData = SerializerHelper.SerializeToXml(customEvent.ToString());
            string query = 
                "select * from ActionTracking where ActionCode = '" + ActionCode.CustomEvent +
                 "' and Data = '" + serialisedData + 
                 "' order by ActionDate desc limit 1";

            LogWriter.Debug("Loading actions using SQL[" + query + "]..");
            DataTable dataTable = _databaseManager.GetDataTable(query);

            LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

            // The loop returns on its first row, and limit 1 means there is at most one. An empty
            // table falls through to null.
            foreach (DataRow item in dataTable.Rows)
            {
                long actionId = Convert.ToInt64(item["ID"]);
                DateTime actionDate = (DateTime)item["ActionDate"];
                ActionStatus actionStatus = (ActionStatus)Enum.Parse(typeof(ActionStatus), DatabaseManager.SafeCastToString(item["Status"]));

                string rawData = DatabaseManager.SafeCastToString(item["Data"]);
                string customEventString = SerializerHelper.DeserializeFromXml<string>(rawData);

                // An event name that is no longer in the enum throws out of this method.
                // GetActions instead retires such rows.
                CustomEvent eventName = (CustomEvent) Enum.Parse(typeof (CustomEvent), DatabaseManager.SafeCastToString(customEventString));

                ActionCustomEvent eventAction = new ActionCustomEvent(actionId, actionDate, actionStatus, eventName);

                LogWriter.Debug("Loaded action [" + eventAction.ID + "][" + eventAction.Code + "]");
                return eventAction;
            }

            return null;
        }
        #endregion

        #region FacebookState
        /// <summary>
        /// Saves a FacebookState object to the data store
        /// </summary>
        /// <param name="fbState">The state to save</param>
        public void SaveFacebookState(FacebookState fbState)
        {
            // A null state is ignored and the stored state is left unchanged.
            if (fbState != null)
            {
                LogWriter.Debug("Saving FacebookState");
                string rawValue = SerializerHelper.SerializeToXml(fbState);

                // Nothing is written when serialization produces no text, so the previous stored
                // state is kept.
                if (rawValue != null && !rawValue.Equals(""))
                {
                    LogWriter.Debug("Storing FacebookState in data store");
                    // This uses the same delete-then-insert replacement as the other settings
                    // groups, under the fixed key FacebookState.
                    _databaseManager.StartTransaction();
                    _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'FacebookState';");

                    _databaseManager.PrepareStatement("InsertFacebookState", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('FacebookState', @SETTINGSVALUE);");

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("SETTINGSVALUE", rawValue);

                    _databaseManager.ExecutePreparedNonQuery("InsertFacebookState", parameters);

                    _databaseManager.CommitTransaction();
                    _databaseManager.ClearPreparedStatements(new string[] { "InsertFacebookState" });
                }
                else
                {
                    LogWriter.Error("Failed serializing FacebookState object, cannot save to data store");
                }
            }
        }

        /// <summary>
        /// Loads a FacebookState object from the data store
        /// </summary>
        /// <returns>The FacebookState object loaded from the data store, or a blank default FacebookState object</returns>
        public FacebookState LoadFacebookState()
        {
            LogWriter.Debug("Loading FacebookState");

            string rawValue = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'FacebookState';");

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("FacebookState is present in data store");

                // Unlike the other loaders, bad XML here throws to the caller instead of returning
                // a default.
                return SerializerHelper.DeserializeFromXml<FacebookState>(rawValue);
            }

            LogWriter.Debug("No FacebookState present in data store, returning a default FacebookState object");
            return new FacebookState();
        }
        #endregion

        #region History
        /// <summary>
        /// Gets the current number of tracks in the history store
        /// </summary>
        /// <returns>The number of tracks in the History</returns>
        public int GetTrackHistoryCount()
        {
            // COUNT(Title) counts titles that are not null. Title is NOT NULL, so this equals the
            // number of history rows, however many artist rows each one has.
            try
            {
                // Any failure to count is reported as an empty history.
                return int.Parse(_databaseManager.ExecuteScalar("select COUNT(Title) from TrackHistory;"), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                return 0;
            }
        }

        /// <summary>
        /// Checks if a track is present in the history store
        /// </summary>
        /// <param name="trackToFind">The track to search for</param>
        /// <returns>True if the track is present, false otherwise</returns>
        public bool TrackInHistory(DLL_Track trackToFind)
        {
            try
            {
                // The title and artists pass through the same TrackComparisonManager transforms
                // AddTracksToHistory uses when storing, so searched and stored forms match. Items
                // added by AddHistoryItemsToHistory keep their titles as given, so they match only
                // if those titles already have the converted form.
                string correctedTitle = TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToFind.Title);
                string[] assumedArtists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToFind.Artist);

                // Matches when the lower-cased title equals and any one of the track's artists
                // appears among the stored artists for that history ID.
                string query =
                    "select COUNT(Title) from TrackHistory, TrackHistoryArtists where lower(Title) = lower('" +
                    DatabaseManager.EscapeStringForDb(correctedTitle) +
                    "') and lower(Artist) in (" + DatabaseManager.BuildStringListForDb(assumedArtists).ToLower() + ") and TrackHistory.ID = TrackHistoryArtists.ID;";

                // Any count above zero gives true. One history row with two matching artist rows
                // counts as 2, but still just means present.
                bool result = int.Parse(_databaseManager.ExecuteScalar(query), CultureInfo.InvariantCulture) > 0;

                return result;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns the ID of the given track from the history store
        /// </summary>
        /// <param name="trackToFind">The track to search for</param>
        /// <returns>The trackhistory ID</returns>
        public int GetTrackHistoryId(DLL_Track trackToFind)
        {
            try
            {
                string correctedTitle = TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToFind.Title);
                string[] assumedArtists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToFind.Artist);

                string query =
                    "select TrackHistory.ID from TrackHistory, TrackHistoryArtists where lower(Title) = lower('" + DatabaseManager.EscapeStringForDb(correctedTitle) +
                    "') and lower(Artist) in (" + DatabaseManager.BuildStringListForDb(assumedArtists).ToLower() + ") and TrackHistory.ID = TrackHistoryArtists.ID;";

                // With several matching rows the first ID returned is used. With no match the
                // parse fails and -1 is returned.
                int result = int.Parse(_databaseManager.ExecuteScalar(query), CultureInfo.InvariantCulture);

                return result;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                return -1;
            }
        }

        /// <summary>
        /// Copies history items that are already built, in one transaction, keeping each item's
        /// DateAdded and splitting its Artist string with GetListOfArtistsFromString. It returns
        /// false if any item failed, but the items that succeeded are still committed.
        /// </summary>
        public bool AddHistoryItemsToHistory(List<TrackHistoryItem> historyItemsToAdd)
        {
            _databaseManager.StartTransaction();

            _databaseManager.PrepareStatement("InsertTracksToHistory", "insert into TrackHistory (Title, DateAdded) values (@Title, @DateAdded);");
            _databaseManager.PrepareStatement("InsertTracksArtistsToHistory", "insert into TrackHistoryArtists (ID, Artist) values (@ID, @Artist);");

            bool returnValue = true;

            foreach (TrackHistoryItem track in historyItemsToAdd)
            {
                bool createArtistSuccess;

                try
                {
                    // The split happens inside the try, so an artist string that can't be split
                    // fails only this item.
                    string[] artists = TrackComparisonManager.GetListOfArtistsFromString(track.Artist);

                    Dictionary<string, object> parameters = new Dictionary<string, object>();

                    // As in AddTracksToHistory, each row gets a new ID here: every copy numbers
                    // its history from 1, so the IDs items arrive with would clash.
                    parameters.Add("Title", track.Title);
                    // The item's own date is kept. AddTracksToHistory instead stamps each row with
                    // DateTime.Now.
                    parameters.Add("DateAdded", DatabaseManager.DateTimeToStringForDB(track.DateAdded));

                    int insertSuccess = _databaseManager.ExecutePreparedNonQuery("InsertTracksToHistory", parameters);

                    // Artists are written only when the history row itself was inserted, so no
                    // artist rows are left without a parent.
                    if (insertSuccess > 0)
                    {
                        int generatedID = int.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);

                        foreach (string artist in artists)
                        {
                            Dictionary<string, object> artistParameters = new Dictionary<string, object>();

                            artistParameters.Add("ID", generatedID);
                            artistParameters.Add("Artist", artist);

                            // The result of each artist insert is not checked. An artist insert
                            // that throws marks the item failed, while the history row inserted
                            // just before it stays.
                            _databaseManager.ExecutePreparedNonQuery("InsertTracksArtistsToHistory", artistParameters);
                        }

                        createArtistSuccess = true;
                    }
                    else
                    {
                        createArtistSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                    createArtistSuccess = false;
                }

                if (!createArtistSuccess)
                {
                    returnValue = false;
                }

                // Progress is reported as one step per item, whether or not it succeeded.
                RaiseBulkOperationProgressEvent(1,"");
            }

            _databaseManager.CommitTransaction();

            _databaseManager.ClearPreparedStatements(new string[] { "InsertTracksToHistory", "InsertTracksArtistsToHistory" });

            return returnValue;
        }

        /// <summary>
        /// Checks for listeners first, because raising an event with no handlers attached would
        /// throw.
        /// </summary>
        internal void RaiseBulkOperationProgressEvent(int progress, string message)
        {
            if (BulkOperationProgressEvent != null)
            {
                BulkOperationProgressEvent(progress, message);
            }
        }

        /// <summary>
        /// Adds a list of tracks to the history
        /// </summary>
        /// <param name="tracksToAdd">The tracks to add</param>
        /// <returns>True if all tracks were added, false otherwise</returns>
        public bool AddTracksToHistory(List<DLL_Track> tracksToAdd)
        {
            // One transaction covers the whole batch. Each track is stored with its converted
            // title, its converted artists and the current time.
            _databaseManager.StartTransaction();

            _databaseManager.PrepareStatement("InsertTracksToHistory", "insert into TrackHistory (Title, DateAdded) values (@Title, @DateAdded);");
            _databaseManager.PrepareStatement("InsertTracksArtistsToHistory", "insert into TrackHistoryArtists (ID, Artist) values (@ID, @Artist);");

            bool returnValue = true;

            foreach (DLL_Track track in tracksToAdd)
            {
                bool createArtistSuccess;

                try
                {
                    string[] artists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(track.Artist);
                    string correctedTitle = TrackComparisonManager.TransformStandardTitleToHistoryFormat(track.Title);

                    Dictionary<string, object> parameters = new Dictionary<string, object>();

                    parameters.Add("Title", correctedTitle);
                    // DateTime.Now is read for each track, so tracks in one batch can end up with
                    // slightly different times.
                    parameters.Add("DateAdded", DatabaseManager.DateTimeToStringForDB(DateTime.Now));

                    int insertSuccess = _databaseManager.ExecutePreparedNonQuery("InsertTracksToHistory", parameters);

                    if (insertSuccess > 0)
                    {
                        // The new TrackHistory row's ID links each artist row to it. It must be
                        // read before the next insert in the loop.
                        int generatedID = int.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);

                        foreach (string artist in artists)
                        {
                            Dictionary<string, object> artistParameters = new Dictionary<string, object>();

                            artistParameters.Add("ID", generatedID);
                            artistParameters.Add("Artist", artist);

                            _databaseManager.ExecutePreparedNonQuery("InsertTracksArtistsToHistory", artistParameters);
                        }

                        createArtistSuccess = true;
                    }
                    else
                    {
                        createArtistSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                    createArtistSuccess = false;
                }

                if (!createArtistSuccess)
                {
                    returnValue = false;
                }

                RaiseBulkOperationProgressEvent(1, "");
            }

            _databaseManager.CommitTransaction();

            _databaseManager.ClearPreparedStatements(new string[] { "InsertTracksToHistory", "InsertTracksArtistsToHistory" });

            return returnValue;
        }

        /// <summary>
        /// Adds a track to the history
        /// </summary>
        /// <param name="trackToAdd">The track to add</param>
        /// <returns>True if added successfully, false otherwise</returns>
        public bool AddTrackToHistory(DLL_Track trackToAdd)
        {
            // There is no transaction here, so the history row and its artist rows are written as
            // separate statements, unlike in the two batch methods.
            _databaseManager.PrepareStatement("InsertTrackToHistory", "insert into TrackHistory (Title, DateAdded) values (@Title, @DateAdded);");
            _databaseManager.PrepareStatement("InsertTrackArtistsToHistory", "insert into TrackHistoryArtists (ID, Artist) values (@ID, @Artist);");

            bool returnValue;

            try
            {
                string[] artists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToAdd.Artist);
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("Title", TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToAdd.Title));
                parameters.Add("DateAdded", DatabaseManager.DateTimeToStringForDB(DateTime.Now));

                int queryResult = _databaseManager.ExecutePreparedNonQuery("InsertTrackToHistory", parameters);

                if (queryResult > 0)
                {
                    int generatedID = int.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);

                    foreach (string artist in artists)
                    {
                        Dictionary<string, object> artistParameters = new Dictionary<string, object>();

                        artistParameters.Add("ID", generatedID);
                        artistParameters.Add("Artist", artist);

                        _databaseManager.ExecutePreparedNonQuery("InsertTrackArtistsToHistory", artistParameters);
                    }

                    returnValue = true;
                }
                else
                {
                    returnValue = false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                returnValue = false;
            }
            finally
            {
                // Clearing in finally drops both statements even when an insert throws, so the
                // next call can prepare the same names again.
                _databaseManager.ClearPreparedStatements(new string[] { "InsertTrackToHistory", "InsertTrackArtistsToHistory" });
            }

            return returnValue;
        }

        /// <summary>
        /// Removes a track from the history
        /// </summary>
        /// <param name="trackToRemove">The track to remove</param>
        /// <returns>True if removed successfully, false otherwise or not present</returns>
        public bool RemoveTrackFromHistory(DLL_Track trackToRemove)
        {
            // Only the title is used to find the row, and the artist is not checked, so the first
            // history row with that converted title is the one removed.
            _databaseManager.PrepareStatement("RemoveTrackFromHistory", "delete from TrackHistory where ID = @ID");
            _databaseManager.PrepareStatement("RemoveTrackArtistsFromHistory", "delete from TrackHistoryArtists where ID = @ID");

            bool returnValue;

            try
            {
                string title = TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToRemove.Title);
                // The ID lookup matches the converted title exactly, including case. This differs
                // from TrackInHistory, which compares in lower case.
                int trackHistoryId = int.Parse(_databaseManager.ExecuteScalar(string.Format("select ID from TrackHistory where Title = '{0}'", DatabaseManager.EscapeStringForDb(title))), CultureInfo.InvariantCulture);

                // When the title is not found, the empty lookup result fails int.Parse and lands
                // in the catch, so a missing track returns false.
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                parameters.Add("ID", trackHistoryId);

                int queryResult = _databaseManager.ExecutePreparedNonQuery("RemoveTrackFromHistory", parameters);

                // Artist rows are removed only when a history row with that ID was actually
                // deleted.
                if (queryResult > 0)
                {
                    Dictionary<string, object> artistParameters = new Dictionary<string, object>();

                    artistParameters.Add("ID", trackHistoryId);

                    _databaseManager.ExecutePreparedNonQuery("RemoveTrackArtistsFromHistory", artistParameters);

                    returnValue = true;
                }
                else
                {
                    returnValue = false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                returnValue = false;
            }
            finally
            {
                _databaseManager.ClearPreparedStatements(new string[] { "RemoveTrackFromHistory", "RemoveTrackArtistsFromHistory" });
            }

            return returnValue;
        }

        /// <summary>
        /// Removes a track from the history
        /// </summary>
        /// <param name="trackHistoryId">The Id of the track to remove</param>
        /// <returns>True if removed successfully, false otherwise or not present</returns>
        public bool RemoveTrackFromHistoryById(int trackHistoryId)
        {
            _databaseManager.PrepareStatement("RemoveTrackFromHistory", "delete from TrackHistory where ID = @ID");
            _databaseManager.PrepareStatement("RemoveTrackArtistsFromHistory", "delete from TrackHistoryArtists where ID = @ID");

            bool returnValue;

            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                parameters.Add("ID", trackHistoryId);
                // Both deletes run even if no row matches, and true is returned whenever neither
                // throws.
                _databaseManager.ExecutePreparedNonQuery("RemoveTrackFromHistory", parameters);

                Dictionary<string, object> artistParameters = new Dictionary<string, object>();

                artistParameters.Add("ID", trackHistoryId);
                _databaseManager.ExecutePreparedNonQuery("RemoveTrackArtistsFromHistory", artistParameters);

                returnValue = true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                returnValue = false;
            }
            finally
            {
                _databaseManager.ClearPreparedStatements(new string[] { "RemoveTrackFromHistory", "RemoveTrackArtistsFromHistory" });
            }

            return returnValue;
        }

        /// <summary>
        /// Cleans up any items in the track history store that are older than a given date
        /// </summary>
        /// <param name="beforeDate">The date to clean tracks before</param>
        /// <returns>True if the track history was cleaned up, false otherwise</returns>
        public bool CleanUpTrackHistory(DateTime beforeDate)
        {
            // Artist rows are deleted first because their subquery finds IDs through TrackHistory
            // rows that the second delete removes. The result is true only if both deletes report
            // success, and the second is skipped when the first fails.
            return _databaseManager.Delete("TrackHistoryArtists", "ID in (select ID from TrackHistory where DateTime(DateAdded) < DateTime('" + DatabaseManager.DateTimeToStringForDB(beforeDate) + "'))")
                   && _databaseManager.Delete("TrackHistory", "DateTime(DateAdded) < DateTime('" + DatabaseManager.DateTimeToStringForDB(beforeDate) + "')");
        }

        #endregion

        #region Tracklists
        /// <summary>
        /// Adds a track to a given track list
        /// </summary>
        /// <param name="trackToAdd">The track to add</param>
        /// <param name="list">The track list to add the track to</param>
        /// <returns>True if added successfully, false otherwise</returns>
        public bool AddTrackToList(DLL_Track trackToAdd, TrackListType list)
        {
            LogWriter.Debug("Adding track [" + trackToAdd.Title + "] to list [" + list + "]");

            // The table name comes from the TrackListType value, so list must name one of the
            // track tables. The column list has to match the schema in the two public CREATE
            // constants.
            _databaseManager.PrepareStatement("InsertTrackToList", "insert into " + list + " (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded, BPM) values (@ID, @Title, @Artist, @Remixer, @PublishingLabel, @Genres, @ReleaseDate, @PreviewURL, @PreloadedPreviewURL, @CoverURL, @Listened, @Prices, @Sources, @DateTimeAdded, @BPM);");

            // The ID is worked out by the manager from the existing rows, not assigned by SQLite.
            int nextInstanceId = _databaseManager.GetNextId(list.ToString(), "ID");

            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                parameters.Add("ID", nextInstanceId);
                parameters.Add("Title", trackToAdd.Title);
                parameters.Add("Artist", trackToAdd.Artist);
                parameters.Add("Remixer", trackToAdd.Remixer);
                parameters.Add("PublishingLabel", trackToAdd.PublishingLabel);
                // Genres, prices and sources are flattened to strings by StringHelper.
                // LoadTrackList turns them back into lists with the matching StringToList helpers,
                // so the two sides must stay in step.
                parameters.Add("Genres", StringHelper.GenresListToString(trackToAdd.Genres));
                parameters.Add("ReleaseDate", DatabaseManager.DateTimeToStringForDB(trackToAdd.ReleaseDate));
                parameters.Add("PreviewURL", trackToAdd.PreviewURL);
                parameters.Add("PreloadedPreviewURL", trackToAdd.PreloadedPreviewURL);
                parameters.Add("CoverURL", trackToAdd.CoverURL);
                // Listened is bound as a bool. MarkAllPlaylistTracksListened and
                // RemoveListenedTracksFromPlaylist compare it with 1.
                parameters.Add("Listened", trackToAdd.Listened);
                parameters.Add("Prices", StringHelper.PricesListToString(trackToAdd.Prices));
                parameters.Add("Sources", StringHelper.SourcesListToString(trackToAdd.Sources));
                // Stored as DateTime ticks, matching the INTEGER DateTimeAdded column.
                parameters.Add("DateTimeAdded", DateTime.Now.Ticks);
                parameters.Add("BPM", trackToAdd.Bpm);

                int insertResult = _databaseManager.ExecutePreparedNonQuery("InsertTrackToList", parameters);
                // An exact duplicate Title and Artist breaks the table's UNIQUE constraint. The
                // exception is caught below and the method returns false.
                return (insertResult > 0);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                return false;
            }
            finally
            {
                _databaseManager.ClearPreparedStatements(new string[] { "InsertTrackToList" });
            }
        }

        /// <summary>
        /// Returns whether or not the given track list records a date time track was added
        /// </summary>
        /// <param name="listType">List to check</param>
        /// <returns>Returns whether or not the given track list records a date time track was added</returns>
        public bool DateTimeAddedGetsRecorded(TrackListType listType)
        {
            try
            {
                // count(DateTimeAdded) returns "0" on an empty table, so this test only tells
                // whether the column exists, not whether any value is stored in it.
                string result = _databaseManager.ExecuteScalar("select count(DateTimeAdded) from " + listType + ";");

                // Only an empty result counts as absent. A missing column throws and is reported
                // as false by the catch.
                if (result.Equals(""))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns whether or not the given track list records a bpm time track was added
        /// </summary>
        /// <param name="listType">List to check</param>
        /// <returns>Returns whether or not the given track list records a bpm time track was added</returns>
        public bool BpmGetsRecorded(TrackListType listType)
        {
            try
            {
                // Probes for the BPM column the same way. Older lists created without it make the
                // select throw, which the catch reports as false.
                string result = _databaseManager.ExecuteScalar("select count(BPM) from " + listType + ";");

                if (result.Equals(""))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a list of tracks to the given track list
        /// </summary>
        /// <param name="tracksToAdd">The list of tracks to add</param>
        /// <param name="list">The tracklist to add the tracks to</param>
        /// <returns>True if all the tracks were added succesfully, false otherwise</returns>
        public bool AddTracksToList(List<DLL_Track> tracksToAdd, TrackListType list)
        {
            LogWriter.Debug("Adding [" + tracksToAdd.Count + "] tracks to list [" + list + "]");
            
            // All inserts share one transaction. Progress is raised before each track, so the
            // final event reads n of n just before that track is written.
            _databaseManager.StartTransaction();
            _databaseManager.PrepareStatement("InsertTracks", "insert into " + list + " (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded, BPM) values (@ID, @Title, @Artist, @Remixer, @PublishingLabel, @Genres, @ReleaseDate, @PreviewURL, @PreloadedPreviewURL, @CoverURL, @Listened, @Prices, @Sources, @DateTimeAdded, @BPM)");

            int numAdded = 0;

            foreach (DLL_Track track in tracksToAdd)
            {
                numAdded++;

                if (ProgressUpdate != null)
                {
                    // For example, with 10 tracks the third one raises "Playlist: 3 of 10"
                    // together with the percentage JobProgressHelper computes for 10 and 3.
                    ProgressUpdate(this, list + ": " + numAdded + " of " + tracksToAdd.Count, JobProgressHelper.CalculatePercentCompleteForCurrentTask(tracksToAdd.Count, numAdded));
                }

                // Cancelling during a sync rolls back every track inserted so far in this call and
                // drops the statement before throwing, so the list is not left half-filled.
                if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
                {
                    _databaseManager.RollbackTransaction();
                    _databaseManager.ClearPreparedStatements(new string[] { "InsertTracks" });
                    throw new SyncException("Synch cancelled");
                }

                int nextInstanceId = -1;

                try
                {
                    // GetNextId is called for every track, after the previous insert on the same
                    // connection, so each insert in the batch gets a fresh ID.
                    nextInstanceId = _databaseManager.GetNextId(list.ToString(), "ID");
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed executing InsertTracks prepared statement ID[" + nextInstanceId + "] Title[" + track.Title + "]Normalised[" + track.Title + "] Artist[" + track.Artist + "]"));
                }

                // A track whose next ID could not be obtained is skipped. Single insert failures
                // are only logged, so this method returns true even when some tracks were not
                // added.
                if (nextInstanceId > -1)
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>
                    {
                        {"ID", nextInstanceId},
                        {"Title", track.Title},
                        {"Artist", track.Artist},
                        {"Remixer", track.Remixer},
                        {"PublishingLabel", track.PublishingLabel},
                        {"Genres", StringHelper.GenresListToString(track.Genres)},
                        {"ReleaseDate", DatabaseManager.DateTimeToStringForDB(track.ReleaseDate)},
                        {"PreviewURL", track.PreviewURL},
                        {"PreloadedPreviewURL", track.PreloadedPreviewURL},
                        {"CoverURL", track.CoverURL},
                        {"Listened", track.Listened},
                        {"Prices", StringHelper.PricesListToString(track.Prices)},
                        {"Sources", StringHelper.SourcesListToString(track.Sources)},
                        {"DateTimeAdded", DateTime.Now.Ticks},
                        {"BPM", track.Bpm}
                    };

                    try
                    {
                        // A duplicate track fails here on the UNIQUE constraint and is only
                        // logged, and the batch carries on with the next track.
                        _databaseManager.ExecutePreparedNonQuery("InsertTracks", parameters);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed executing InsertTracks prepared statement ID[" + nextInstanceId + "] Title[" + track.Title + "]Normalised[" + track.Title + "] Artist[" + track.Artist + "]"));
                    }
                }
            }

            _databaseManager.CommitTransaction();

            _databaseManager.ClearPreparedStatements(new string[] {"InsertTracks"});

            return true;
        }

        /// <summary>
        /// Updates a track in the given track list
        /// </summary>
        /// <param name="trackToUpdate">The track to update</param>
        /// <param name="list">The track list to update the track in</param>
        /// <returns>The number of rows updated</returns>
        public int UpdateTrackInList(DLL_Track trackToUpdate, TrackListType list, string callingKey)
        {
            LogWriter.Debug("Updating track [" + trackToUpdate.Title + "] in list [" + list + "]");

            // The calling key makes the statement names distinct per caller, so two callers don't
            // share or clear each other's prepared statements.
            string getTrackIdStatementName = "GetUpdateTrackID_" + callingKey;
            string updateTrackStatementName = "UpdateTrack_" + callingKey;

            int updated = 0;

            int trackId = -1;
            // The lookup ignores case for both title and artist. If several rows match, the scalar
            // gives the ID from the first row returned.
            _databaseManager.PrepareStatement(getTrackIdStatementName, "select ID from " + list +
                     " where lower(Title) = lower(@Title) and lower(Artist) = lower(@Artist)");

            // Fetch the ID of the track
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                {"Title", trackToUpdate.Title},
                {"Artist", trackToUpdate.Artist}
            };

            try
            {
                string rawValue = _databaseManager.ExecutePreparedScalar(getTrackIdStatementName, parameters);

                // An empty result means no track with that title and artist. trackId stays -1 and
                // no update runs.
                if (!String.IsNullOrEmpty(rawValue))
                {
                    trackId = int.Parse(rawValue, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed performing [" + getTrackIdStatementName + "] Title[" + trackToUpdate.Title + "] NormalisedTitle[" + trackToUpdate.Title + "] Artist[" + trackToUpdate.Artist + "]"));
            }

            if (trackId > -1)
            {
                LogWriter.Debug("Updating track ID[" + trackId + "]");

                // Title and Artist are not updated; they are the key that found the row.
                _databaseManager.PrepareStatement(updateTrackStatementName, "update " + list +
                                                                " set Remixer = @Remixer, PublishingLabel = @PublishingLabel, Genres = @Genres, ReleaseDate = @ReleaseDate, PreviewURL = @PreviewURL, PreloadedPreviewURL = @PreloadedPreviewURL, CoverURL = @CoverURL, Listened = @Listened, Prices = @Prices, Sources = @Sources, BPM = @BPM where ID = @ID");

                parameters = new Dictionary<string, object>
                                    {
                                        {"ID", trackId},
                                        {"Remixer", trackToUpdate.Remixer},
                                        {"PublishingLabel", trackToUpdate.PublishingLabel},
                                        {"Genres", StringHelper.GenresListToString(trackToUpdate.Genres)},
                                        {"ReleaseDate", DatabaseManager.DateTimeToStringForDB(trackToUpdate.ReleaseDate)},
                                        {"PreviewURL", trackToUpdate.PreviewURL},
                                        {"PreloadedPreviewURL", trackToUpdate.PreloadedPreviewURL},
                                        {"CoverURL", trackToUpdate.CoverURL},
                                        {"Listened", trackToUpdate.Listened},
                                        {"Prices", StringHelper.PricesListToString(trackToUpdate.Prices)},
                                        {"Sources", StringHelper.SourcesListToString(trackToUpdate.Sources)},
                                        {"BPM", trackToUpdate.Bpm}
                                    };

                try
                {
                    updated = _databaseManager.ExecutePreparedNonQuery(updateTrackStatementName, parameters);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed performing [" + updateTrackStatementName + "] TrackID[" + trackId + "] Title[" + trackToUpdate.Title + "]Normalised[" + trackToUpdate.Title + "] Artist[" + trackToUpdate.Artist + "]"));
                }
            }

            _databaseManager.ClearPreparedStatements(new string[] { getTrackIdStatementName, updateTrackStatementName });

            // Returns 0 when the track is absent, when the lookup or update threw, or when the
            // update changed nothing. Otherwise it returns the number of rows updated.
            return updated;
        }

        /// <summary>
        /// Updates a list of tracks in a tracklist
        /// </summary>
        /// <param name="tracksToUpdate">The tracks to update</param>
        /// <param name="list">The track list to update the tracks in</param>
        /// <returns>The number of rows updated</returns>
        public int UpdateTracksInList(List<DLL_Track> tracksToUpdate, TrackListType list)
        {
            int updated = 0;

            // One transaction and one pair of statements serve the whole batch. Each track is
            // looked up by title and artist, then updated by the ID found.
            _databaseManager.StartTransaction();

            _databaseManager.PrepareStatement("GetUpdateTracksID", "select ID from " + list +
                                                                            " where lower(Title) = lower(@Title) and lower(Artist) = lower(@Artist)");
            _databaseManager.PrepareStatement("UpdateTracks", "update " + list +
                                                                            " set Remixer = @Remixer, PublishingLabel = @PublishingLabel, Genres = @Genres, ReleaseDate = @ReleaseDate, PreviewURL = @PreviewURL, PreloadedPreviewURL = @PreloadedPreviewURL, CoverURL = @CoverURL, Listened = @Listened, Prices = @Prices, Sources = @Sources, BPM = @BPM where ID = @ID");

            foreach (DLL_Track track in tracksToUpdate)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    {"Title", track.Title},
                    {"Artist", track.Artist}
                };

                string rawValue = null;
                try
                {
                    rawValue = _databaseManager.ExecutePreparedScalar("GetUpdateTracksID", parameters);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed performing GetUpdateTracksID prepared statement, Title[" + track.Title + "] NormalisedTitle[" + track.Title + "] Artist[" + track.Artist + "]"));
                }

                // A track not found in the list is skipped and adds nothing to the count.
                if (!string.IsNullOrEmpty(rawValue))
                {
                    int trackID;

                    try
                    {
                        trackID = int.Parse(rawValue, CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting number from String[" + rawValue + "] during UpdateTracksInList()"));
                        // A lookup result that is not a number skips only this track. The loop
                        // goes on with the next one.
                        continue;
                    }

                    parameters = new Dictionary<string, object>
                                     {
                                         {"ID", trackID},
                                         {"Remixer", track.Remixer},
                                         {"PublishingLabel", track.PublishingLabel},
                                         {"Genres", StringHelper.GenresListToString(track.Genres)},
                                         {
                                             "ReleaseDate",
                                             DatabaseManager.DateTimeToStringForDB(track.ReleaseDate)
                                             },
                                         {"PreviewURL", track.PreviewURL},
                                         {"PreloadedPreviewURL", track.PreloadedPreviewURL},
                                         {"CoverURL", track.CoverURL},
                                         {"Listened", track.Listened},
                                         {"Prices", StringHelper.PricesListToString(track.Prices)},
                                         {"Sources", StringHelper.SourcesListToString(track.Sources)},
                                         {"BPM", track.Bpm}
                                     };

                    try
                    {
                        // For example, with 5 tracks of which 3 are found, the total is 3 when
                        // each update changes one row.
                        updated += _databaseManager.ExecutePreparedNonQuery("UpdateTracks", parameters);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed performing UpdateTracks prepared statement ID[" + rawValue + "] Title[" + track.Title + "] Artist[" + track.Artist + "]"));
                    }
                }
            }

            _databaseManager.CommitTransaction();

            _databaseManager.ClearPreparedStatements(new string[] { "GetUpdateTracksID", "UpdateTracks" });

            return updated;
        }

        /// <summary>
        /// Removes a track from a given track list
        /// </summary>
        /// <param name="trackToRemove">The track to remove</param>
        /// <param name="list">The track list to remove the track from</param>
        /// <returns>True if the track was removed, false otherwise</returns>
        public bool RemoveTrackFromList(DLL_Track trackToRemove, TrackListType list)
        {
            // Title and artist are escaped and compared in lower case, the same match
            // UpdateTrackInList makes with parameters.
            string selectResult = _databaseManager.ExecuteScalar("select ID from " + list + " where lower(Title) = lower('" + DatabaseManager.EscapeStringForDb(trackToRemove.Title) + "') and lower(Artist) = lower('" + DatabaseManager.EscapeStringForDb(trackToRemove.Artist) + "');");

            // The ID is put into the delete as returned by the lookup. A null or empty result
            // means the track is absent.
            if (!(selectResult == null || selectResult.Equals("")))
            {
                // The return value comes from Delete. If several rows match, only the first ID
                // returned by the lookup is removed.
                return _databaseManager.Delete(list.ToString(), "ID = " + selectResult);
            }

            LogWriter.Error("Track [" + trackToRemove.Title + "] not found in [" + list + "] track list");
            return false;
        }

        /// <summary>
        /// Clears the data from the given track list
        /// </summary>
        /// <param name="list">The list to clean</param>
        /// <returns>True if the list was cleaned, false otherwise</returns>
        public bool ClearTrackList(TrackListType list)
        {
            // Always returns true; errors from the delete are not turned into false here.
            _databaseManager.ExecuteNonQuery("delete from " + list);
            return true;
        }

        /// <summary>
        /// Gets the number of tracks in a given track list
        /// </summary>
        /// <param name="listName">The list to count</param>
        /// <returns>The number of tracks in the list</returns>
        public int GetTrackListCount(string listName)
        {
            string query = "select COUNT(Title) from " + listName + ";";

            try
            {
                // listName goes straight into the SQL, so it must be a table name. A failure is
                // reported as 0.
                return int.Parse(_databaseManager.ExecuteScalar(query), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "From query[" + query + "]"));
                return 0;
            }
        }

        /// <summary>
        /// Passes the caller's list object itself, not a copy, and does nothing when no handler is
        /// attached.
        /// </summary>
        internal void RaiseTracksLoadedToTracklistEvent(List<DLL_Track> tracks, TrackListType tracklistType)
        {
            if (TracksLoadedToTracklistEvent != null)
            {
                TracksLoadedToTracklistEvent(tracks, tracklistType);
            }
        }

        /// <summary>
        /// Loads a track list
        /// </summary>
        /// <param name="list">The list to load</param>
        /// <returns>True if the list was loaded, false otherwise</returns>
        public bool LoadTrackList(TrackListType list, string sortKey, string sortOrder)
        {
            // Every exception is caught and logged, including the SyncException thrown on cancel,
            // so this overload reports a cancelled load as false rather than throwing it.
            try
            {
                List<DLL_Track> itemsReturned = new List<DLL_Track>();

                string query = "select * from " + list;

                // An empty or unknown sort key leaves the query without an order by clause.
                query += BuildTrackListOrderClause(sortKey, sortOrder);

                LogWriter.Debug("Loading tracks from [" + list + "] using SQL[" + query + "]..");
                DataTable dataTable = _databaseManager.GetDataTable(query);

                LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

                int totalCount = 0;
                foreach (DataRow row in dataTable.Rows)
                {
                    // If building the track throws, this empty track is what gets validated, so
                    // the row ends up logged as invalid and skipped.
                    DLL_Track track = new DLL_Track();

                    try
                    {
                        List<string> genres = StringHelper.GenresStringToList(DatabaseManager.SafeCastToString(row["Genres"]));
                        List<DLL_TrackPrice> prices = StringHelper.PricesStringToList(DatabaseManager.SafeCastToString(row["Prices"]));
                        List<DLL_TrackSource> sources = StringHelper.SourcesStringToList(DatabaseManager.SafeCastToString(row["Sources"]));

                        track = new DLL_Track(
                            DatabaseManager.SafeCastToString(row["Title"]),
                            DatabaseManager.SafeCastToString(row["Artist"]),
                            DatabaseManager.SafeCastToString(row["Remixer"]),
                            DatabaseManager.SafeCastToString(row["PublishingLabel"]),
                            genres,
                            DatabaseManager.SafeCastToDateTime(row["ReleaseDate"]),
                            DatabaseManager.SafeCastToString(row["PreviewURL"]),
                            DatabaseManager.SafeCastToString(row["PreloadedPreviewURL"]),
                            prices,
                            DatabaseManager.SafeCastToString(row["CoverURL"]),
                            DatabaseManager.SafeCastToBoolean(row["Listened"]), 
                            sources)
                                    {
                                        Bpm = DatabaseManager.SafeCastToInt(row["BPM"])
                                    };
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Problem loading track data to " + list);
                    }

                    // IsValid decides what is delivered. Invalid rows are logged as warnings and
                    // not counted in totalCount.
                    if (track.IsValid())
                    {
                        LogWriter.Debug("Loading track [" + track.Title + "][" + track.Artist + "]");
                        itemsReturned.Add(track);
                        totalCount++;
                    }
                    else
                    {
                        LogWriter.Warn("Attempt to load invalid track Title[" + track.Title + "] Artist[" + track.Artist + "]");
                    }

                    // Tracks are handed to listeners in batches once the buffer passes 50, so each
                    // batch holds 51 tracks. For example, 120 valid rows give batches of 51, 51
                    // and a final 18. The list is cleared right after the event, so a handler that
                    // keeps the tracks must copy them.
                    if (itemsReturned.Count > 50)
                    {
                        RaiseTracksLoadedToTracklistEvent(itemsReturned, list);
                        itemsReturned.Clear();
                    }

                    // Cancellation is checked after each row, so batches already handed to
                    // listeners stay delivered.
                    if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
                    {
                        throw new SyncException("Synch cancelled");
                    }                
                }

                if (itemsReturned.Count > 0)
                {
                    RaiseTracksLoadedToTracklistEvent(itemsReturned, list);
                    itemsReturned.Clear();
                }

                LogWriter.Debug("Loaded [" + totalCount + "] tracks successfully");
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed loading tracklist"));
            }

            return false;
        }


        /// <summary>
        /// Loads a track list
        /// </summary>
        /// <param name="list">The list to load</param>
        /// <param name="typesToLoad">The type to filter the query by</param>
        /// <returns>True once the list was loaded</returns>
        public bool LoadTrackList(TrackListType list, string sortKey, string sortOrder, MusicFileTypes typesToLoad)
        {
            // Unlike the first overload, nothing here is caught. Errors and the SyncException on
            // cancel reach the caller, and the result is true whenever the method returns.
            List<DLL_Track> itemsReturned = new List<DLL_Track>();

            string whereClause = "";

            switch (typesToLoad)
            {
                case MusicFileTypes.JustStems:
                    // Matches tracks whose stored prices mention a stem format. Any type other
                    // than Stem or Track loads the whole list.
                    whereClause = " where Prices like '%stem-%' ";
                    break;
                case MusicFileTypes.JustTracks:
                    // COLLATE NOCASE is attached only to the last LIKE. SQLite's LIKE already
                    // ignores ASCII case by default, so all three tests match whatever the case.
                    whereClause = " where Prices like '%wav%' or Prices like '%mp3%' or Prices like '%aif%' COLLATE NOCASE";
                    break;
            }

            // For example, JustStems on Playlist gives select * from Playlist where Prices like
            // '%stem-%', followed by any order clause.
            string query = "select * from " + list + whereClause;

            query += BuildTrackListOrderClause(sortKey, sortOrder);

            LogWriter.Debug("Loading tracks from [" + list + "] using SQL[" + query + "]..");
            DataTable dataTable = _databaseManager.GetDataTable(query);

            LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

            int totalCount = 0;
            foreach (DataRow row in dataTable.Rows)
            {
                // Unlike the overload above, these columns are cast directly, so a NULL Genres,
                // Prices, Sources or ReleaseDate throws out of the whole load.
                List<string> genres = StringHelper.GenresStringToList((string)row["Genres"]);
                List<DLL_TrackPrice> prices = StringHelper.PricesStringToList((string)row["Prices"]);
                List<DLL_TrackSource> sources = StringHelper.SourcesStringToList((string)row["Sources"]);

                DLL_Track track = new DLL_Track(
                    DatabaseManager.SafeCastToString(row["Title"]),
                    DatabaseManager.SafeCastToString(row["Artist"]),
                    DatabaseManager.SafeCastToString(row["Remixer"]),
                    DatabaseManager.SafeCastToString(row["PublishingLabel"]),
                    genres,
                    (DateTime)row["ReleaseDate"],
                    DatabaseManager.SafeCastToString(row["PreviewURL"]),
                    DatabaseManager.SafeCastToString(row["PreloadedPreviewURL"]),
                    prices,
                    DatabaseManager.SafeCastToString(row["CoverURL"]),
                    DatabaseManager.SafeCastToBoolean(row["Listened"]), 
                    sources)
                            {
                                Bpm = DatabaseManager.SafeCastToInt(row["BPM"])
                            };

                if (track.IsValid())
                {
                    LogWriter.Debug("Loading track [" + track.Title + "][" + track.Artist + "]");
                    itemsReturned.Add(track);
                    totalCount++;
                }
                else
                {
                    LogWriter.Warn("Attempt to load invalid track Title[" + track.Title + "] Artist[" + track.Artist + "]");
                }

                if (itemsReturned.Count > 50)
                {
                    RaiseTracksLoadedToTracklistEvent(itemsReturned, list);
                    itemsReturned.Clear();
                }

                if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
                {
                    throw new SyncException("Synch cancelled");
                }
            }

            if (itemsReturned.Count > 0)
            {
                RaiseTracksLoadedToTracklistEvent(itemsReturned, list);
                itemsReturned.Clear();
            }

            LogWriter.Debug("Loaded [" + totalCount + "] tracks successfully");
            return true;
        }

        /// <summary>
        /// Turns a sort key and direction into an order by suffix with a leading space, or an empty
        /// string. For example, (" bpm ", "DESC") trims to bpm, matches BPM, and returns " order by
        /// BPM desc", using the column's spelling from TrackListColumns.
        /// </summary>
        private static string BuildTrackListOrderClause(string sortKey, string sortOrder)
        {
            if (string.IsNullOrEmpty(sortKey))
            {
                return "";
            }

            // Only names in TrackListColumns reach the order by clause, so arbitrary sort text
            // never becomes SQL. An unknown key loads the list unsorted instead of failing.
            string column = TrackListColumns.FirstOrDefault(c => c.Equals(sortKey.Trim(), StringComparison.OrdinalIgnoreCase));

            if (column == null)
            {
                LogWriter.Warn("Unknown sort key [" + sortKey + "], loading tracks unsorted");
                return "";
            }

            string direction = "asc";

            // Any value other than "desc" (case-insensitive, trimmed), including null, sorts
            // ascending.
            if (!string.IsNullOrEmpty(sortOrder) && sortOrder.Trim().Equals("desc", StringComparison.OrdinalIgnoreCase))
            {
                direction = "desc";
            }

            return " order by " + column + " " + direction;
        }
        #endregion

        #region Playlist
        /// <summary>
        /// Marks all tracks in the playlist as played
        /// </summary>
        public void MarkAllPlaylistTracksListened()
        {
            // Applies to every Playlist row. The Shortlist table is not touched.
            _databaseManager.ExecuteNonQuery("update Playlist set Listened = 1;");
        }
        
        /// <summary>
        /// Removes any tracks that are marked as listened from the playlist
        /// </summary>
        public void RemoveListenedTracksFromPlaylist()
        {
            // Rows with Listened NULL or 0 stay. The 1 matches what a true bool parameter stores
            // through the list insert statements.
            _databaseManager.ExecuteNonQuery("delete from Playlist where Listened = 1;");
        }
        #endregion

        #region InAppMessaging
            /// <summary>
            /// Loads the in app message queue
            /// </summary>
            /// <returns>The stored message queue, or an empty list</returns>
            internal List<InAppMessage> LoadInAppMessageQueue()
            {
                LogWriter.Debug("Loading InAppMessageQueue");

                // The queue lives in the InAppMessageQueue settings group, and
                // SaveInAppMessageQueue replaces it as a whole.
                string rawValue = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'InAppMessageQueue';");

                if (rawValue != null && !rawValue.Equals(""))
                {
                    LogWriter.Debug("InAppMessageQueue are present in data store");

                    // Bad XML also throws here. Only a missing or empty value gives an empty
                    // queue.
                    return SerializerHelper.DeserializeFromXml<List<InAppMessage>>(rawValue);
                }

                LogWriter.Debug("No InAppMessageQueue present in data store, returning a default settings object");
                return new List<InAppMessage>();
            }

            /// <summary>
            /// Saves the in app message queue
            /// </summary>
            /// <param name="queueToSave">The message queue to save</param>
            internal void SaveInAppMessageQueue(List<InAppMessage> queueToSave)
            {
                LogWriter.Debug("Saving InAppMessageQueue");

                string rawValue = SerializerHelper.SerializeToXml(queueToSave);

                if (rawValue != null && !rawValue.Equals(""))
                {
                    LogWriter.Debug("Storing InAppMessageQueue in data store");
                    _databaseManager.StartTransaction();
                    _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'InAppMessageQueue';");

                    _databaseManager.PrepareStatement("InsertInAppMessageQueue", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('InAppMessageQueue', @SETTINGSVALUE);");

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("SETTINGSVALUE", rawValue);

                    _databaseManager.ExecutePreparedNonQuery("InsertInAppMessageQueue", parameters);

                    _databaseManager.CommitTransaction();
                    _databaseManager.ClearPreparedStatements(new string[] { "InsertInAppMessageQueue" });
                }
                else
                {
                    LogWriter.Error("Failed serializing InAppMessageQueue object, cannot save them to data store");
                }
            }
        #endregion

        #region ApplicationSettings

        /// <summary>
        /// Loads the AppSettings from the data store
        /// </summary>
        /// <returns>The DLL_Settings object loaded from the data store, or a blank default settings object</returns>
        public DLL_Settings LoadApplicationSettings()
        {
            LogWriter.Debug("Loading ApplicationSettings");

            string rawValue = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'MainApplicationSettings';");

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("ApplicationSettings are present in data store");

                try
                {
                    // Bad XML is logged and falls through to the default object, so a damaged
                    // settings group gives default settings instead of an exception.
                    return SerializerHelper.DeserializeFromXml<DLL_Settings>(rawValue);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed loading application settings"));
                }
            }

            LogWriter.Debug("No ApplicationSettings present in data store, returning a default settings object");
            return new DLL_Settings();
        }

        /// <summary>
        /// Saves the AppSettings to the data store
        /// </summary>
        /// <param name="oSettingsToSave">The settings object to save</param>
        public void SaveApplicationSettings(DLL_Settings oSettingsToSave)
        {
            LogWriter.Debug("Saving ApplicationSettings");
            string rawValue = null;

            try
            {
                // Serialization runs inside the try, but only SqliteException is caught, so any
                // other exception reaches the caller.
                rawValue = SerializerHelper.SerializeToXml(oSettingsToSave);

                if (rawValue != null && !rawValue.Equals(""))
                {
                    LogWriter.Debug("Storing ApplicationSettings in data store");
                    _databaseManager.StartTransaction();
                    _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'MainApplicationSettings';");

                    _databaseManager.PrepareStatement("InsertMainApplicationSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('MainApplicationSettings', @SETTINGSVALUE);");

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("SETTINGSVALUE", rawValue);

                    _databaseManager.ExecutePreparedNonQuery("InsertMainApplicationSettings", parameters);

                    _databaseManager.CommitTransaction();
                    _databaseManager.ClearPreparedStatements(new string[] { "InsertMainApplicationSettings" });
                }
                else
                {
                    LogWriter.Error("Failed serializing ApplicationSettings object, cannot save them to data store");
                }
            }
            catch (SqliteException ex)
            {
                // Only the Corrupt error code triggers a reset. Any other SQLite error is logged
                // and the settings are not saved.
                if (ex.ErrorCode.Equals(SQLiteErrorCode.Corrupt))
                {
                    LogWriter.Error(
                        ErrorHandler.ExtractExceptionInfo(ex, "SQLite Database is corrupt, resetting database"));
                    // A corrupt store is replaced wholesale. The settings are then saved again
                    // into the fresh database, which now has only the empty tables from
                    // InitialiseDataStore.
                    ResetToNewDatabase();

                    // After the reset, the new file holds only the settings written by this call.
                    // Lists, history, actions and the other settings groups are left in the moved
                    // file.
                    SaveApplicationSettings(oSettingsToSave);
                }
                else
                {
                    LogWriter.Error(
                        ErrorHandler.ExtractExceptionInfo(ex,
                                                          "Problem with SQLite database, failed saving application settings"));
                }
            }
        }

        /// <summary>
        /// Fetches the last fetch time for each datasource
        /// </summary>
        /// <returns>A dictionary with the key being datasource name and the value the last fetch time</returns>
        public SerializableDictionary<string, DateTime> LoadLastFetchTimes()
        {
            LogWriter.Debug("Loading LastFetchTimes");

            string rawValue =
                _databaseManager.ExecuteScalar(
                    "select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'DatasourceLastFetchTimes';");

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("LastFetchTimes are present in data store");

                try
                {
                    LogWriter.Debug("Trying to de-serialize from XML");
                    // XML is tried first, because SaveLastFetchTimes always writes XML.
                    return SerializerHelper.DeserializeFromXml<SerializableDictionary<string, DateTime>>(rawValue);
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }
                // Fallback for values stored in the older string format. It is converted into the
                // XML-serializable dictionary so the next save writes XML.
                try
                {
                    LogWriter.Debug("Trying to de-serialize from binary");
                    Dictionary<string, DateTime> times = SerializerHelper.DeserializeFromString<Dictionary<string, DateTime>>(rawValue);

                    SerializableDictionary<string, DateTime> actualTimes = new SerializableDictionary<string, DateTime>();
                    foreach (string source in times.Keys)
                    {
                        actualTimes.Add(source, times[source]);
                    }
                    // If both formats fail, the method falls through to an empty dictionary with
                    // no entry for any datasource.
                    return actualTimes;
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }
            }

            LogWriter.Debug("No LastFetchTimes present in data store, returning a default LastFetchTimes object");
            return new SerializableDictionary<string, DateTime>();
        }

        /// <summary>
        /// Sets the time that a datasource was last fetched successfully
        /// </summary>
        /// <param name="oLastFetchTimesToSave">The list of last fetch times for each datasource</param>
        public void SaveLastFetchTimes(SerializableDictionary<string, DateTime> oLastFetchTimesToSave)
        {
            LogWriter.Debug("Saving LastFetchTimes");

            string rawValue = SerializerHelper.SerializeToXml(oLastFetchTimesToSave);

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("Storing LastFetchTimes in data store [" + rawValue + "]");
                _databaseManager.StartTransaction();
                _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'DatasourceLastFetchTimes';");

                _databaseManager.PrepareStatement("InsertLFAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('DatasourceLastFetchTimes', @SETTINGSVALUE);");

                // A SerializableDictionary is used only as the parameter map; it acts as a plain
                // dictionary here.
                Dictionary<string, object> parameters = new SerializableDictionary<string, object> {{"SETTINGSVALUE", rawValue}};

                _databaseManager.ExecutePreparedNonQuery("InsertLFAppSettings", parameters);

                _databaseManager.CommitTransaction();
                _databaseManager.ClearPreparedStatements(new string[] { "InsertLFAppSettings" });
            }
            else
            {
                LogWriter.Error("Failed serializing LastFetchTimes object, cannot save them to data store");
            }
        }

        /// <summary>
        /// Gets the suppressed genres for each datasource
        /// </summary>
        /// <returns>A molecular dictionary with datasources as keys, being dictionaries with the genre name as key and a bool as value</returns>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> LoadSupressedGenres()
        {
            LogWriter.Debug("Loading SupressedGenres");

            string rawValue =
                _databaseManager.ExecuteScalar(
                    "select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'DatasourceSupressedGenres';");

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("SupressedGenres are present in data store");

                try
                {
                    LogWriter.Debug("Trying to de-serialize from XML");
                    // The outer key is a datasource name, and each value maps genre names to a
                    // bool. XML is tried first, as SaveSupressedGenres writes it.
                    return SerializerHelper.DeserializeFromXml
                        <SerializableDictionary<string, SerializableDictionary<string, bool>>>(rawValue);
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from XML"));
                }
                try
                {
                    LogWriter.Debug("Trying to de-serialize from binary");

                    Dictionary<string, Dictionary<string, bool>> genres =
                        SerializerHelper.DeserializeFromString<Dictionary<string, Dictionary<string, bool>>>(rawValue);

                    SerializableDictionary<string, SerializableDictionary<string, bool>> actualGenres =
                        new SerializableDictionary<string, SerializableDictionary<string, bool>>();
                    foreach (string source in genres.Keys)
                    {
                        // Copies the nested dictionaries into their serializable forms, source by
                        // source.
                        actualGenres.Add(source, new SerializableDictionary<string, bool>());

                        foreach (string genre in genres[source].Keys)
                        {
                            actualGenres[source].Add(genre, genres[source][genre]);
                        }
                    }

                    return actualGenres;
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }
            }

            LogWriter.Debug("No SupressedGenres present in data store, returning a default SupressedGenres object");
            // A missing group, or a value that fails in both formats, gives an empty outer
            // dictionary.
            return new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }

        /// <summary>
        /// Saves the suppressed genres for each datasource
        /// </summary>
        /// <param name="oSupressedGenresToSave">The molecular dictionary containing the list of supressed genres for each datasource</param>
        public void SaveSupressedGenres(
            SerializableDictionary<string, SerializableDictionary<string, bool>> oSupressedGenresToSave)
        {
            LogWriter.Debug("Saving SupressedGenres");

            // The whole nested dictionary is stored as a single XML text under the
            // DatasourceSupressedGenres key.
            string rawValue = SerializerHelper.SerializeToXml(oSupressedGenresToSave);

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("Storing SupressedGenres in data store [" + rawValue + "]");
                _databaseManager.StartTransaction();
                _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'DatasourceSupressedGenres';");

                _databaseManager.PrepareStatement("InsertSGAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('DatasourceSupressedGenres', @SETTINGSVALUE);");

                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("SETTINGSVALUE", rawValue);

                _databaseManager.ExecutePreparedNonQuery("InsertSGAppSettings", parameters);

                _databaseManager.CommitTransaction();
                _databaseManager.ClearPreparedStatements(new string[] { "InsertSGAppSettings" });
            }
            else
            {
                LogWriter.Error("Failed serializing SupressedGenres object, cannot save them to data store");
            }
        }

        /// <summary>
        /// Uses the same two-format load as LoadSupressedGenres, with the same nested shape, for
        /// the DatasourceSettings group. When nothing usable is stored it returns an empty
        /// dictionary.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> LoadDatasourceSettings()
        {
            LogWriter.Debug("Loading DatasourceSettings");

            string rawValue =
                _databaseManager.ExecuteScalar(
                    "select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'DatasourceSettings';");

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("DatasourceSettings are present in data store");

                try
                {
                    LogWriter.Debug("Trying to de-serialize from XML");
                    return SerializerHelper.DeserializeFromXml
                        <SerializableDictionary<string, SerializableDictionary<string, bool>>>(rawValue);
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }
                try
                {
                    LogWriter.Debug("Trying to de-serialize from binary");
                    Dictionary<string, Dictionary<string, bool>> settings =
                        SerializerHelper.DeserializeFromString<Dictionary<string, Dictionary<string, bool>>>(rawValue);

                    SerializableDictionary<string, SerializableDictionary<string, bool>> actualSettings =
                        new SerializableDictionary<string, SerializableDictionary<string, bool>>();
                    foreach (string source in settings.Keys)
                    {
                        actualSettings.Add(source, new SerializableDictionary<string, bool>());

                        foreach (string datasource in settings[source].Keys)
                        {
                            actualSettings[source].Add(datasource, settings[source][datasource]);
                        }
                    }

                    return actualSettings;
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }
            }

            LogWriter.Debug("No DatasourceSettings present in data store, returning a default DatasourceSettings object");
            return new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }

        /// <summary>
        /// Saves the custom datasource settings that the user has set
        /// </summary>
        /// <param name="datasourceSettings">The settings</param>
        public void SaveDatasourceSettings(
            SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings)
        {
            LogWriter.Debug("Saving DatasourceSettings");

            // The whole nested dictionary is stored as one XML text under the DatasourceSettings
            // key, replacing any earlier value.
            string rawValue = SerializerHelper.SerializeToXml(datasourceSettings);

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("Storing DatasourceSettings in data store [" + rawValue + "]");
                _databaseManager.StartTransaction();
                _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'DatasourceSettings';");

                _databaseManager.PrepareStatement("InsertDSAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('DatasourceSettings', @SETTINGSVALUE);");

                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("SETTINGSVALUE", rawValue);

                _databaseManager.ExecutePreparedNonQuery("InsertDSAppSettings", parameters);

                _databaseManager.CommitTransaction();
                _databaseManager.ClearPreparedStatements(new string[] { "InsertDSAppSettings" });
            }
            else
            {
                LogWriter.Error("Failed serializing DatasourceSettings object, cannot save them to data store");
            }
        }

        /// <summary>
        /// Returns an empty list only when no TrackFilters group is stored. A stored value that no
        /// format can read ends in an exception rather than a default.
        /// </summary>
        public List<DLL_Filter> LoadFilters()
        {
            LogWriter.Debug("Loading Filters");

            string rawValue =
                _databaseManager.ExecuteScalar(
                    "select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'TrackFilters';");

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("Filters are present in data store");

                try
                {
                    LogWriter.Debug("Trying to de-serialize from XML");
                    return SerializerHelper.DeserializeFromXml<List<DLL_Filter>>(rawValue);
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }
                try
                {
                    LogWriter.Debug("Trying to de-serialize from binary");
                    return SerializerHelper.DeserializeFromString<List<DLL_Filter>>(rawValue);
                }
                catch (Exception ex)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed de-serializing from binary"));
                }

                // Reached only if both attempts above failed. This third try throws to the caller.
                return SerializerHelper.DeserializeFromString<List<DLL_Filter>>(rawValue);
            }
            else
            {
                LogWriter.Debug("No Filters present in data store, returning a default settings object");
                return new List<DLL_Filter>();
            }
        }

        /// <summary>
        /// Saves the filters
        /// </summary>
        /// <param name="oFiltersToSave">List of filters to save</param>
        public void SaveFilters(List<DLL_Filter> oFiltersToSave)
        {
            // oFiltersToSave must not be null, because its Count is read for the log before
            // serialization.
            LogWriter.Debug("Saving [" + oFiltersToSave.Count + "] Filters");

            string rawValue = SerializerHelper.SerializeToXml(oFiltersToSave);

            if (rawValue != null && !rawValue.Equals(""))
            {
                LogWriter.Debug("Storing Filters in data store [" + rawValue + "]");
                _databaseManager.StartTransaction();
                _databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'TrackFilters';");

                _databaseManager.PrepareStatement("InsertFilterAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('TrackFilters', @SETTINGSVALUE);");

                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("SETTINGSVALUE", rawValue);

                _databaseManager.ExecutePreparedNonQuery("InsertFilterAppSettings", parameters);

                _databaseManager.CommitTransaction();
                _databaseManager.ClearPreparedStatements(new string[] { "InsertFilterAppSettings" });
            }
            else
            {
                LogWriter.Error("Failed serializing Filters object, cannot save them to data store");
            }
        }
        #endregion
        #region History
        /// <summary>
        /// Gets all the items currently in the history store
        /// </summary>
        /// <returns>The history items</returns>
        internal List<TrackHistoryItem> GetItemsFromHistory()
        {
            LogWriter.Debug("Loading items from history..");
            List<TrackHistoryItem> itemsReturned = new List<TrackHistoryItem>();

            // The inner join leaves out history rows that have no artist rows, so such items are
            // never returned here.
            DataTable dataTable = _databaseManager.GetDataTable("select trackhistory.id, title, dateadded, Artist from trackhistory inner join trackhistoryartists on trackhistory.id = trackhistoryartists.id order by trackhistory.id asc");
            LogWriter.Debug("Rows to load [" + dataTable.Rows.Count + "]");

            long numProcessed = 0;
            TrackHistoryItem currentItem = null;

            foreach (DataRow row in dataTable.Rows)
            {
                // Cancellation is checked before each row. Items gathered so far are dropped along
                // with the exception.
                if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
                {
                    throw new SyncException("Synch cancelled");
                }

                // Each row builds a new item. That item is kept only when its ID starts a new
                // group.
                TrackHistoryItem loadingItem = new TrackHistoryItem(Convert.ToInt64(row["ID"]), DatabaseManager.SafeCastToString(row["Title"]), Convert.ToDateTime(row["DateAdded"]));
                loadingItem.Artists.Add(DatabaseManager.SafeCastToString(row["Artist"]));

                // This merging depends on the query's order by trackhistory.id. The join yields
                // one row per artist, and consecutive rows with the same ID are folded into one
                // item with several artists.
                if (currentItem != null && currentItem.Id == loadingItem.Id)
                {
                    currentItem.Artists.Add(DatabaseManager.SafeCastToString(row["Artist"]));

                    LogWriter.Debug("Updated Artist[" + loadingItem.Artist + "] to history item ID[" + loadingItem.Id + "]");
                }
                else
                {
                    // For example, rows (1,A), (1,B), (2,C): the second row adds B to item 1, the
                    // third stores item 1 and starts item 2, and the check after the loop adds
                    // item 2.
                    if (currentItem != null)
                    {
                        itemsReturned.Add(currentItem);

                        LogWriter.Debug("Loaded NEW history item ID[" + loadingItem.Id + "] Title[" + loadingItem.Title + "] Artists[" + loadingItem.Artist + "] DateAdded[" + loadingItem.DateAdded + "]");
                    }

                    currentItem = loadingItem;
                }

                numProcessed++;
                if (ProgressUpdate != null)
                {
                    // The percentage is the share of joined rows processed, not of history items.
                    // For example, 3 of 8 rows gives 37.5, which Convert.ToInt32 rounds to 38.
                    ProgressUpdate(this, null,
                                   Convert.ToInt32(numProcessed*(100.0/dataTable.Rows.Count)));
                }

                if (ProgressMessage != null)
                {
                    ProgressMessage(this, "History: " + numProcessed + " of " + dataTable.Rows.Count);
                }
            }

            // The last item is only added here, because the loop adds an item only when the next
            // ID begins.
            if (currentItem != null)
            {
                itemsReturned.Add(currentItem);
            }

            return itemsReturned;
        }
        #endregion
    }
}
