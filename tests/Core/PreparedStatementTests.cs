/*
 * Checks that DatabaseManager can run one prepared insert from two threads at once, with each call
 * storing its own parameter values. The test uses a fresh database file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core;
using Xunit;

namespace Tests.Core
{
    public class PreparedStatementTests
    {
        [Fact]
        public void TwoThreadsRunningOneStatementEachStoreTheirOwnValues()
        {
            var database = new DatabaseManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s3db"), "PreparedTest");
            database.ExecuteNonQuery("create table Pairs (Thread INTEGER, Number INTEGER);");
            database.PrepareStatement("InsertPair", "insert into Pairs (Thread, Number) values (@Thread, @Number);");

            // Two long-running tasks each insert 500 rows that carry their thread number and a
            // counter from 0 to 499.
            Task.WaitAll(Enumerable.Range(0, 2).Select(thread => Task.Factory.StartNew(() =>
            {
                for (int number = 0; number < 500; number++)
                    database.ExecutePreparedNonQuery("InsertPair", new Dictionary<string, object> { { "Thread", thread }, { "Number", number } });
            }, TaskCreationOptions.LongRunning)).ToArray());

            var rows = database.GetDataTable("select Thread, Number from Pairs;").Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "/" + r[1]);
            // With each call's parameters kept apart, the 2 × 500 inserts give 1000 distinct
            // Thread/Number pairs; any mixed values would repeat a pair and lower the count.
            Assert.Equal(1000, rows.Distinct().Count());
            database.Cleanup();
        }
    }
}
