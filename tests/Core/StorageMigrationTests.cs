/*
 * Checks that StorageMigrator upgrades track lists stored in the oldest table layout. Playlist and
 * Shortlist tables are created without the columns for when a track was added and its BPM, with
 * one row each. The test expects the migrator to report that migration is needed, keep each row,
 * add both columns, and then report nothing left to migrate.
 */
using System;
using System.IO;
using Core;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class StorageMigrationTests
    {
        public StorageMigrationTests(AppFixture fixture)
        {
            // The shared app sets the configuration folder that the migrator's legacy checks read.
        }

        [Fact]
        public void ListsOfTheOldestFormatKeepTheirRowsAndGainBothColumns()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s3db");
            using (var connection = new SqliteConnection("URI=file:" + path + ",Version=3"))
            {
                connection.Open();
                foreach (string list in new[] { "Playlist", "Shortlist" })
                {
                    // The table has no added-time or BPM column, which is what makes this layout
                    // the oldest one that MigrationRequired must detect.
                    new SqliteCommand("CREATE TABLE [" + list + "] ([ID] INTEGER NOT NULL PRIMARY KEY,[Title] VARCHAR(255) NOT NULL,[Artist] VARCHAR(255) NOT NULL,[Remixer] VARCHAR(255) NULL,[PublishingLabel] VARCHAR(255) NULL,[Genres] TEXT NULL,[ReleaseDate] DATE NULL,[PreviewURL] VARCHAR(255) NULL,[PreloadedPreviewURL] VARCHAR(255) NULL,[CoverURL] VARCHAR(255) NULL,[Listened] BOOLEAN NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, UNIQUE (Title, Artist)); " +
                        "INSERT INTO [" + list + "] (ID, Title, Artist) VALUES (1, 'Night Drive', 'Anna');", connection).ExecuteNonQuery();
                }
            }
            var data = new DataAccessManager(path);
            // Only the configuration helper and the data manager are supplied; the other
            // dependencies are null, so the migration under test must not need them.
            var migrator = new StorageMigrator(new ConfigurationHelper(), data, null, null, null, null);
            // Checking the precondition first shows that the later false result comes from the
            // migration itself.
            Assert.True(migrator.MigrationRequired());

            migrator.MigrateStorage();

            foreach (TrackListType list in new[] { TrackListType.Playlist, TrackListType.Shortlist })
            {
                // ExecuteScalar returns text, so the count of one row is compared as "1".
                Assert.Equal("1", data.GetDatabaseManager().ExecuteScalar("select count(*) from " + list + " where Title = 'Night Drive';"));
                Assert.True(data.DateTimeAddedGetsRecorded(list));
                Assert.True(data.BpmGetsRecorded(list));
            }
            // After one migration, a second check must find nothing left to do.
            Assert.False(migrator.MigrationRequired());
            data.GetDatabaseManager().Cleanup();
        }
    }
}
