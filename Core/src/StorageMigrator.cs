/*
 * Moves a music app's data from legacy stored files into the database and brings the Playlist and
 * Shortlist tables up to the current column layout. MigrationRequired and GetTotalMigrationSteps
 * are for checking whether a migration is needed and sizing a progress display. MigrateStorage
 * then runs every step whose check passes, in a fixed order. Each step reports through
 * MigrationProgressEvent how many units of work it has just finished. Legacy data goes through
 * ConfigurationHelper, and new data is written through DataAccessManager, whose database manager
 * does transactions, plain statements and prepared statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    public class StorageMigrator
    {
        /// <summary>
        /// One log4net logger, shared by every instance and named after this class's type.
        /// </summary>
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ConfigurationHelper _configurationHelper;

        /// <summary>
        /// Data access for both the new-format writes and the schema checks. Its database manager
        /// supplies the transactions that the table rebuilds and price updates use.
        /// </summary>
        private readonly DataAccessManager _dataAccessManager;
        /// <summary>
        /// Two TrackListManager instances, one for the playlist and one for the shortlist. Each is
        /// read only for its legacy track list, both during migration and when counting steps.
        /// </summary>
        private readonly TrackListManager _playlistManager;
        private readonly TrackListManager _shortlistManager;
        /// <summary>
        /// Used only by the price migration, to look up the currency code of the datasource named
        /// in each legacy price.
        /// </summary>
        private readonly DatasourceManager _datasourceManager;

        /// <summary>
        /// The argument is an increment, not a running total. Subscribers add it up and compare the
        /// sum with GetTotalMigrationSteps.
        /// </summary>
        public delegate void MigrationProgressEventHandler(int progress);

        public event MigrationProgressEventHandler MigrationProgressEvent;

        /// <summary>
        /// The trackHistoryManager argument is not stored. Application settings are loaded from the
        /// data access manager as soon as the migrator is built.
        /// </summary>
        public StorageMigrator(ConfigurationHelper configurationHelper, DataAccessManager dataAccessManager, TrackHistoryManager trackHistoryManager, TrackListManager playlistManager, TrackListManager shortlistManager, DatasourceManager datasourceManager)
        {
            this._configurationHelper = configurationHelper;
            this._dataAccessManager = dataAccessManager;
            this._playlistManager = playlistManager;
            this._shortlistManager = shortlistManager;
            this._datasourceManager = datasourceManager;

            this._dataAccessManager.LoadApplicationSettings();
        }

        /// <summary>
        /// Sends a progress increment to subscribers. With no subscribers the call does nothing.
        /// </summary>
        internal void RaiseMigrationProgressEvent(int progress)
        {
            if (MigrationProgressEvent != null)
            {
                MigrationProgressEvent.Invoke(progress);
            }
        }

        /// <summary>
        /// Runs the steps in a fixed order and returns true once all of them have run. The only
        /// exceptions caught here come from the price check, so an exception from any other step
        /// stops the later steps and reaches the caller. The DateTimeAdded rebuilds must run before
        /// the BPM rebuilds, because the BPM rebuild copies the DateTimeAdded column out of the
        /// existing table and so needs it to be there.
        /// </summary>
        public bool MigrateStorage()
        {
            // Check that we don't need to migrate to the new db format first
            if (DateTimeAddedMigrationRequired(TrackListType.Playlist))
            {
                LogWriter.Debug("Migrating Playlist to record DateTimeAdded..");
                MigratePlaylistForDateTimeAdded();
            }

            if (DateTimeAddedMigrationRequired(TrackListType.Shortlist))
            {
                LogWriter.Debug("Migrating Shortlist to record DateTimeAdded..");
                MigrateShortlistForDateTimeAdded();
            }

            if (BpmMigrationRequired(TrackListType.Playlist))
            {
                LogWriter.Debug("Migrating Playlist to record Bpm..");
                MigratePlaylistForBpm();
            }

            if (BpmMigrationRequired(TrackListType.Shortlist))
            {
                LogWriter.Debug("Migrating Shortlist to record Bpm..");
                MigrateShortlistForBpm();
            }

            // Legacy track history is dropped rather than converted, and no progress is reported
            // for it.
            if (_configurationHelper.LegacyTrackHistoryExists())
            {
                LogWriter.Debug("Migrating Trackhistory..");
                MigrateTrackHistory();
            }

            if (_configurationHelper.LegacyPlaylistExists())
            {
                LogWriter.Debug("Migrating Playlist..");
                MigratePlaylist();
            }

            if (_configurationHelper.LegacyShortlistExists())
            {
                LogWriter.Debug("Migrating Shortlist..");
                MigrateShortlist();
            }

            if (_configurationHelper.LegacySettingsExists())
            {
                LogWriter.Debug("Migrating Settings..");
                MigrateSettings();
            }

            if (_configurationHelper.LegacyLastFetchTimesExists())
            {
                LogWriter.Debug("Migrating LastFetchTimes..");
                MigrateLastFetchTimes();
            }

            if (_configurationHelper.LegacySupressedGenresExists())
            {
                LogWriter.Debug("Migrating SupressedGenres..");
                MigrateSupressedGenres();
            }

            if (_configurationHelper.LegacyFiltersExists())
            {
                LogWriter.Debug("Migrating Filters..");
                MigrateFilters();
            }

            // The price check runs last, after any legacy playlist and shortlist tracks have been
            // written to the database, so their price strings are checked too.
            if (PriceMigrationRequired())
            {
                LogWriter.Debug("Migrating Prices..");
                MigratePrices();
            }

            LogWriter.Debug("Migration finished");
            return true;
        }

        /// <summary>
        /// Applies the same checks that MigrateStorage uses to pick its steps, but only reads. The
        /// OR chain stops at the first check that returns true, so the later checks, including the
        /// price query, run only when every earlier check has failed.
        /// </summary>
        public bool MigrationRequired()
        {
            LogWriter.Debug("Checking whether storage migration is required");
            if (_configurationHelper.LegacyTrackHistoryExists() ||
                _configurationHelper.LegacyPlaylistExists() ||
                _configurationHelper.LegacyShortlistExists() ||
                _configurationHelper.LegacySettingsExists() ||
                _configurationHelper.LegacyLastFetchTimesExists() ||
                _configurationHelper.LegacySupressedGenresExists() ||
                _configurationHelper.LegacyFiltersExists() ||
                DateTimeAddedMigrationRequired(TrackListType.Playlist) ||
                DateTimeAddedMigrationRequired(TrackListType.Shortlist) ||
                PriceMigrationRequired() ||
                BpmMigrationRequired(TrackListType.Playlist) ||
                BpmMigrationRequired(TrackListType.Shortlist))
            {
                LogWriter.Debug("Storage migration is required");
                return true;
            }

            LogWriter.Debug("Storage migration is not required");
            return false;
        }

        /// <summary>
        /// True when either list's Prices column holds a price with no currency. The shortlist is
        /// queried only if the playlist has no such price.
        /// </summary>
        private bool PriceMigrationRequired()
        {
            return (ListHasPricesWithoutCurrency(TrackListType.Playlist) ||
                    ListHasPricesWithoutCurrency(TrackListType.Shortlist));
        }

        /// <summary>
        /// Reports a single unit of progress for both lists together, which matches the single step
        /// that GetTotalMigrationSteps counts for prices.
        /// </summary>
        private void MigratePrices()
        {
            LogWriter.Debug("Migrating prices..");
            UpdateListPricesWithoutCurrency(TrackListType.Playlist);
            UpdateListPricesWithoutCurrency(TrackListType.Shortlist);

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Reads the Prices column of the table named after the enum value and looks at the first
        /// comma-separated entry of each non-null row. If that entry splits on '|' into exactly two
        /// parts, the row is in the legacy format with no currency. For example,
        /// "SrcA|1.99,SrcB|2.49" gives "SrcA|1.99", which splits into two parts, so the method
        /// returns true. Only the first entry of each row is checked. Any exception, including a
        /// failed query, is logged and the method returns false, so that list is then treated as
        /// needing no migration.
        /// </summary>
        public bool ListHasPricesWithoutCurrency(TrackListType listType)
        {
            try
            {
                LogWriter.Debug("Checking list [" + listType.ToString() + "] has prices that need to be migrated..");
                DataTable trackList =
                    _dataAccessManager.GetDatabaseManager().GetDataTable(
                        "select Prices from " + listType.ToString());

                LogWriter.Debug("Rows found [" + trackList.Rows.Count + "]");

                foreach (DataRow row in trackList.Rows)
                {
                    // A NULL Prices cell comes back as DBNull rather than null, so it has to be
                    // skipped before the string cast.
                    object oPriceList = row["Prices"];
                    if (oPriceList is DBNull)
                    {
                        continue;
                    }

                    string priceList = (string)oPriceList;

                    string[] prices = priceList.Split(new char[] { ',' });
                    if (prices.Length > 0)
                    {
                        var splitPrice = prices[0].Split(new char[] { '|' });
                        if (splitPrice.Length == 2)
                        {
                            LogWriter.Debug("Price without currency found");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(e,
                    "Failed checking whether list has prices without a currency"));
            }

            return false;
        }

        /// <summary>
        /// Rewrites every non-null Prices value in the given table inside one transaction. For each
        /// row, the legacy string is parsed into source and price pairs, each source's currency
        /// code is looked up from its registered datasource, and the result is written back through
        /// a prepared update keyed by ID. The prepared statement is cleared only after the commit.
        /// If an exception is thrown partway through, the transaction is never committed here.
        /// </summary>
        public void UpdateListPricesWithoutCurrency(TrackListType listType)
        {
            LogWriter.Debug("Updating prices in [" + listType.ToString() + "]..");
            this._dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().PrepareStatement(
                "MigrateTrackPrices",
                "update " + listType.ToString() +
                " set Prices = @Prices where ID = @ID;");

            DataTable trackList =
                _dataAccessManager.GetDatabaseManager().GetDataTable(
                    "select ID, Prices from " + listType.ToString());

            LogWriter.Debug("Rows to update [" + trackList.Rows.Count + "]");

            foreach (DataRow row in trackList.Rows)
            {
                if (row["Prices"] is DBNull)
                {
                    continue;
                }

                // Every non-null row is rewritten, including rows whose first price already has a
                // currency, so the result depends on how LegacyPricesStringToList handles such
                // strings.
                var legacyPrices = StringHelper.LegacyPricesStringToList((string)row["Prices"]);

                List<DLL_TrackPrice> prices = new List<DLL_TrackPrice>();
                foreach (DLL_LegacyTrackPrice legacyPrice in legacyPrices)
                {
                    // Each legacy price's source name must match a datasource registered with the
                    // datasource manager, because the returned object is used straight away to get
                    // the currency code.
                    String currencyCode = this._datasourceManager.GetRegisteredDatasourceByName(legacyPrice.Source).GetCurrencyCode();
                    LogWriter.Debug("Setting price Source[" + legacyPrice.Source + "] Price[" + legacyPrice.Price + "] to Currency[" + currencyCode + "]");
                    prices.Add(new DLL_TrackPrice(legacyPrice.Source, currencyCode, legacyPrice.Price));
                }

                // The parameter names match the @ID and @Prices placeholders in the prepared
                // statement. The ID value comes straight from the selected row.
                Dictionary<string, object> parameters = new Dictionary<string, object>()
                {
                    {"ID", row["ID"]},
                    {"Prices", StringHelper.PricesListToString(prices)}
                };

                _dataAccessManager.GetDatabaseManager().ExecutePreparedNonQuery(
                    "MigrateTrackPrices", parameters);
            }

            this._dataAccessManager.GetDatabaseManager().CommitTransaction();
            // The statement name must match the one passed to PrepareStatement above.
            this._dataAccessManager.GetDatabaseManager().ClearPreparedStatements(new String[] { "MigrateTrackPrices" });
        }

        /// <summary>
        /// Returns true only for Playlist or Shortlist, only when no legacy file for that list
        /// exists, and only when the data access manager reports that the table does not record
        /// DateTimeAdded. If a legacy file still exists, the result is false even if the column is
        /// missing. Any other list type is logged as an error and returns false.
        /// </summary>
        private bool DateTimeAddedMigrationRequired(TrackListType listType)
        {
            if (listType.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!this._configurationHelper.LegacyPlaylistExists()
                    && !_dataAccessManager.DateTimeAddedGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }

            }
            else if (listType.Equals(TrackListType.Shortlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!this._configurationHelper.LegacyShortlistExists()
                    && !_dataAccessManager.DateTimeAddedGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }
            }
            else
            {
                LogWriter.Error("Unknown list type [" + listType + "]");
                return false;
            }
            LogWriter.Debug("[" + listType + "] migration not required");
            return false;
        }

        /// <summary>
        /// Follows the same rules as DateTimeAddedMigrationRequired, but asks the data access
        /// manager whether BPM is recorded. MigrateStorage calls it after the DateTimeAdded
        /// rebuild, so its answer reflects the table as that step left it.
        /// </summary>
        private bool BpmMigrationRequired(TrackListType listType)
        {
            if (listType.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!this._configurationHelper.LegacyPlaylistExists()
                    && !_dataAccessManager.BpmGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }

            }
            else if (listType.Equals(TrackListType.Shortlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!this._configurationHelper.LegacyShortlistExists()
                    && !_dataAccessManager.BpmGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }
            }
            else
            {
                LogWriter.Error("Unknown list type [" + listType + "]");
                return false;
            }
            LogWriter.Debug("[" + listType + "] migration not required");
            return false;
        }

        /// <summary>
        /// Adds a BPM column to Playlist by rebuilding the table inside one transaction. The rows
        /// are copied into Playlist_temp, Playlist is dropped and created again with the extra
        /// column, and the rows are copied back. The copy keeps IDs and the (Title, Artist)
        /// uniqueness rule. BPM is not in the insert column list, so it stays NULL for every
        /// existing row. The temp table uses the same schema without BPM, so the table being read
        /// must already have DateTimeAdded.
        /// </summary>
        private void MigratePlaylistForBpm()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Playlist_temp] (" +
                    "[ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Playlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Playlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE [Playlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Playlist] (" +
                    "[ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));");

            // The explicit column list leaves BPM out, which is why the copy-back works against a
            // temp table that lacks that column.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Playlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Playlist_temp];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE Playlist_temp;");

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Performs the same rebuild as MigratePlaylistForBpm, applied to Shortlist: copy into
        /// Shortlist_temp, drop, create again with BPM, copy back and drop the temp table, all in
        /// one transaction. Existing rows get a NULL BPM.
        /// </summary>
        private void MigrateShortlistForBpm()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Shortlist_temp] ([ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Shortlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Shortlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE [Shortlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Shortlist] (" +
                    "[ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL,[DateTimeAdded] INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Shortlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Shortlist_temp];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE Shortlist_temp;");

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Adds a NOT NULL DateTimeAdded column to Playlist by copying through Playlist_temp inside
        /// one transaction. The temp table and the recreated table have no BPM column, and
        /// MigrateStorage adds BPM in a later step.
        /// </summary>
        private void MigratePlaylistForDateTimeAdded()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Playlist_temp] (" +
                    "[ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, UNIQUE (Title, Artist));");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Playlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources from [Playlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE [Playlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Playlist] (" +
                    "[ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));");

            // DateTimeAdded is NOT NULL, so the copy-back has to supply a value.
            // DateTime.Now.Ticks is read once while the SQL string is built and placed in the
            // SELECT as a literal, so every existing row gets the same value. That value is the
            // number of 100-nanosecond intervals since midnight of 1 January 0001 in local time.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Playlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, " + DateTime.Now.Ticks + " from [Playlist_temp];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE Playlist_temp;");

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Performs the same DateTimeAdded rebuild as the playlist version, applied to Shortlist
        /// through Shortlist_temp. Every existing row gets one identical tick value taken when the
        /// SQL string is built.
        /// </summary>
        private void MigrateShortlistForDateTimeAdded()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Shortlist_temp] ([ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, UNIQUE (Title, Artist));");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Shortlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources from [Shortlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE [Shortlist];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "CREATE TABLE [Shortlist] (" +
                    "[ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL," +
                    "[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL," +
                    "[Genres] TEXT NULL,[ReleaseDate] DATE  NULL," +
                    "[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL," +
                    "[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "INSERT INTO [Shortlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) " +
                    "SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, " + DateTime.Now.Ticks + " from [Shortlist_temp];");

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery(
                "DROP TABLE Shortlist_temp;");

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Warns that legacy track history cannot be migrated and deletes it without reporting
        /// progress. GetTotalMigrationSteps likewise counts nothing for it.
        /// </summary>
        private void MigrateTrackHistory()
        {
            // Track TitleArtistID and Source not available from legacy format
            LogWriter.Warn("Can't migrate track history data, title and artist data not in legacy history");
            _configurationHelper.RemoveLegacyTrackHistory();
        }

        /// <summary>
        /// Empties the Playlist table, then writes the legacy tracks in batches. A batch is written
        /// once it grows past 50 tracks, so flushes happen at 51 tracks. For example, with 120
        /// tracks the method writes 51, then 51, then a final 18. Each write reports its batch size
        /// as progress, so the reported amounts add up to the legacy track count. The legacy
        /// playlist is removed only after every batch is written.
        /// </summary>
        private void MigratePlaylist()
        {
            _dataAccessManager.ClearTrackList(TrackListType.Playlist);

            List<DLL_Track> tracks = new List<DLL_Track>();

            foreach (KeyValuePair<string, DLL_Track> trackListItem in _playlistManager.GetLegacyTrackList())
            {
                tracks.Add(trackListItem.Value);

                // We are saturating SQLite therefore transact in batches
                if (tracks.Count > 50)
                {
                    _dataAccessManager.AddTracksToList(tracks, TrackListType.Playlist);
                    RaiseMigrationProgressEvent(tracks.Count);
                    tracks.Clear();
                }
            }

            // Complete the batch
            if (tracks.Count > 0)
            {
                _dataAccessManager.AddTracksToList(tracks, TrackListType.Playlist);
                RaiseMigrationProgressEvent(tracks.Count);
                tracks.Clear();
            }

            _configurationHelper.RemoveLegacyPlaylist();
        }

        /// <summary>
        /// Empties the Shortlist table, copies the legacy shortlist tracks in, and removes the
        /// legacy shortlist once they are all written. The progress reported adds up to the number
        /// of legacy tracks.
        /// </summary>
        private void MigrateShortlist()
        {
            _dataAccessManager.ClearTrackList(TrackListType.Shortlist);

            List<DLL_Track> tracks = new List<DLL_Track>();

            foreach (KeyValuePair<string, DLL_Track> trackListItem in _shortlistManager.GetLegacyTrackList())
            {
                tracks.Add(trackListItem.Value);

                if (tracks.Count > 0)
                {
                    _dataAccessManager.AddTracksToList(tracks, TrackListType.Shortlist);
                    RaiseMigrationProgressEvent(tracks.Count);
                    tracks.Clear();
                }
            }

            // Complete the batch
            if (tracks.Count > 0)
            {
                _dataAccessManager.AddTracksToList(tracks, TrackListType.Shortlist);
                RaiseMigrationProgressEvent(tracks.Count);
                tracks.Clear();
            }

            _configurationHelper.RemoveLegacyShortlist();
        }

        /// <summary>
        /// Copies the legacy settings object into the database as it is, logging two of its values.
        /// The legacy settings are removed only after SaveApplicationSettings returns, so an
        /// exception from the save leaves them in place.
        /// </summary>
        private void MigrateSettings()
        {
            DLL_Settings settings = _configurationHelper.GetLegacyApplicationSettings();

            // debug print out of the dataset:
            LogWriter.Debug("Subset of data being migrated for debug purposes");
            LogWriter.Debug("Migrating iFastPreviewSkipPercent[" + settings.iFastPreviewSkipPercent + "]");
            LogWriter.Debug("Migrating iPlayerSkipPercent[" + settings.iPlayerSkipPercent + "]");

            _dataAccessManager.SaveApplicationSettings(settings);
            _configurationHelper.RemoveLegacySettings();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Copies the legacy per-key last fetch times into the database. The legacy copy is removed
        /// only after the save returns, and the step counts as one unit of progress.
        /// </summary>
        private void MigrateLastFetchTimes()
        {
            SerializableDictionary<string, DateTime> lastFetchTimes = _configurationHelper.GetLegacyLastFetchTimes();

            _dataAccessManager.SaveLastFetchTimes(lastFetchTimes);
            _configurationHelper.RemoveLegacyLastFetchTimes();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Moves the nested legacy map of suppressed genres, whose outer and inner keys are strings
        /// and whose values are flags, into the database as it is. The legacy data is removed after
        /// the save returns.
        /// </summary>
        private void MigrateSupressedGenres()
        {
            SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenres =
                _configurationHelper.GetLegacySupressedGenres();

            _dataAccessManager.SaveSupressedGenres(supressedGenres);
            _configurationHelper.RemoveLegacySupressedGenres();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Moves the legacy filter list into the database and removes the legacy copy after the
        /// save returns. The step counts as one unit of progress.
        /// </summary>
        private void MigrateFilters()
        {
            List<DLL_Filter> filters = _configurationHelper.GetLegacyFilters();

            _dataAccessManager.SaveFilters(filters);
            _configurationHelper.RemoveLegacyFilters();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Adds the legacy playlist and shortlist track counts to one per pending single-unit step.
        /// Both BPM checks together count as one step. For example, 120 legacy playlist tracks, 30
        /// legacy shortlist tracks, and legacy settings and filters that both exist, with nothing
        /// else pending, give 120 + 30 + 2 = 152. This runs the same checks as MigrateStorage,
        /// including the price query, so it must be called before migrating to give a useful total.
        /// </summary>
        public int GetTotalMigrationSteps()
        {
            // The legacy track lists are read here even when no legacy file exists, so their
            // counts are added in every case.
            int x = _playlistManager.GetLegacyTrackList().Count + _shortlistManager.GetLegacyTrackList().Count;

            if (_configurationHelper.LegacySettingsExists()) x++;
            if (_configurationHelper.LegacyLastFetchTimesExists()) x++;
            if (_configurationHelper.LegacySupressedGenresExists()) x++;
            if (_configurationHelper.LegacyFiltersExists()) x++;
            if (DateTimeAddedMigrationRequired(TrackListType.Playlist)) x++;
            if (DateTimeAddedMigrationRequired(TrackListType.Shortlist)) x++;
            if (PriceMigrationRequired()) x++;
            if (BpmMigrationRequired(TrackListType.Playlist) || BpmMigrationRequired(TrackListType.Shortlist)) x++;

            return x;
        }
    }
}
