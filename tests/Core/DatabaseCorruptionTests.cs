/*
 * Checks how DatabaseManager reacts when a read meets a damaged SQLite file. The test builds a
 * file holding one settings row, overwrites every byte after the first 4096, and reads the row
 * back. The read is expected to return an empty string rather than throw, and to set the static
 * CorruptionFound flag.
 */
using System;
using System.IO;
using Core;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class DatabaseCorruptionTests
    {
        public DatabaseCorruptionTests(AppFixture fixture)
        {
            // The shared app is built first, so the flag this test leaves can't reset its database.
        }

        [Fact]
        public void AReadThatMeetsCorruptionLeavesTheFlagThatResetsTheDatabaseAtStart()
        {
            // A fresh temp file, so the shared app's database is never touched.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s3db");
            using (var connection = new SqliteConnection("URI=file:" + path + ",Version=3"))
            {
                connection.Open();
                var command = new SqliteCommand("create table ApplicationSettings (SettingsGroupName VARCHAR(50) NOT NULL PRIMARY KEY, SettingsForGroup TEXT NOT NULL); insert into ApplicationSettings values ('MainApplicationSettings', 'x');", connection);
                command.ExecuteNonQuery();
            }
            byte[] bytes = File.ReadAllBytes(path);
            // The first 4096 bytes, including SQLite's 100-byte header, stay intact, so the file
            // still opens as a database and the damage shows only when pages are read.
            for (int i = 4096; i < bytes.Length; i++) bytes[i] = 0xAB;
            File.WriteAllBytes(path, bytes);
            var database = new DatabaseManager(path, "CorruptionTest");

            // The query targets exactly the row inserted above, so a healthy file would have
            // returned its value.
            string value = database.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'MainApplicationSettings';");

            Assert.Equal("", value);
            Assert.True(DatabaseManager.CorruptionFound);
            // Cleanup runs only after the asserts, so a failed assert leaves the connection to the
            // temp file open.
            database.Cleanup();
        }
    }
}
