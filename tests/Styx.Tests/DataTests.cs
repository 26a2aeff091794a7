/*
 * Integration tests that need a live database reached through the MySqlConnector client. They
 * check the data provider's stored procedure calls, error texts and transaction handling, the
 * debug and database log providers, and the installer custom action that writes the log enums into
 * tables. Db gathers the shared connection string, provider XML and parameter builders. Tests
 * create rows with known ids and delete them again, and use the client directly to create the
 * procedures and databases that the code under test then calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Transactions;
using Microsoft.Deployment.WindowsInstaller;
using MySqlConnector;
using Styx.Configuration;
using Styx.Data;
using Styx.Logging;
using Xunit;
using InstallerActions = global::DbLogProvider.CustomActions.DbLogProvider;
using LoggingDbLogProvider = Styx.Logging.DbLogProvider;

namespace Styx.Tests
{
    public static class Db
    {
        /// <summary>
        /// The test database, which .ci/run creates and fills from 001_StyxLogging/sql/Logging.sql.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("STYX_TEST_DB") ??
            "Server=127.0.0.1;Database=styx;User ID=styx;Password=styx";

        /// <summary>
        /// Database name parsed from the connection string under its Database key.
        /// </summary>
        public static string Name
        {
            get { return (string)new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Database"]; }
        }

        /// <summary>
        /// Builds provider XML from the given instance name, the test connection string, the Styx
        /// prefix and the given database as dbo. With that prefix, a call to Test_AddThenFail
        /// reaches the Styx_Test_AddThenFail procedure created below.
        /// </summary>
        public static string ProviderXml(string name, string database)
        {
            return "<provider type='Styx.Data.MsSqlDataProvider, Styx.Data' name='" + name + "'><connectionString>" + ConnectionString +
                "</connectionString><prefix>Styx</prefix><dbo>" + database + "</dbo></provider>";
        }

        public static MsSqlDataProvider Provider()
        {
            return new MsSqlDataProvider(Xml.Parse(ProviderXml("TestDb", Name)));
        }

        public static Dictionary<string, object> Severity(int id, string name = null)
        {
            Dictionary<string, object> param = new Dictionary<string, object> { { "@Id", id } };
            if (name != null)
                param.Add("@Name", name);
            return param;
        }

        /// <summary>
        /// Lists every severity and scans the rows for the id; Convert.ToInt32 accepts whatever
        /// numeric type the row holds.
        /// </summary>
        public static bool HasSeverity(IDataProvider provider, int id)
        {
            return provider.GetDataReader("LogSeverity_GetSeverities", null).Exists(row => Convert.ToInt32(row["Id"]) == id);
        }
    }

    public class DebugLogProviderTests
    {
        /// <summary>
        /// A DebugLogProvider writes to Trace, and the test captures Trace through its own
        /// listener. With the Data category switched off, a Session record must appear with its
        /// component and thread id, and the Data record must not. A severities section naming Fatal
        /// is refused with ArgumentException.
        /// </summary>
        [Fact]
        public void RecordsReachTheDebugOutputUnlessSwitchedOff()
        {
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                DebugLogProvider provider = new DebugLogProvider(Xml.Parse(
                    "<provider><categories><category name='Data' state='false' /></categories></provider>"));
                provider.Write(Severity.Event, Category.Session, "Host", "opened", "details", "at somewhere", 7);
                provider.Write(Severity.Error, Category.Data, "Host", "hidden", "", "", 7);
                // Flushed so the writer holds the text before it is read.
                listener.Flush();

                Assert.Contains("Event Session Host [7]: opened", output.ToString());
                Assert.Contains("details", output.ToString());
                Assert.DoesNotContain("hidden", output.ToString());
                Assert.Throws<ArgumentException>(() => new DebugLogProvider(Xml.Parse(
                    "<provider><severities><severity name='Fatal' state='false' /></severities></provider>")));
            }
            finally
            {
                // Removed even on failure, so Trace output from later tests does not go into this
                // writer.
                Trace.Listeners.Remove(listener);
            }
        }
    }

    public class MsSqlDataProviderTests
    {
        /// <summary>
        /// Writes severity 100 through the update procedure, finds it in the listing and deletes
        /// it. A second delete finds nothing, and the provider turns the procedure's result into a
        /// ResultCodeException carrying DbResults.RequestedObjectIsAbsent.
        /// </summary>
        [Fact]
        public void StoredProceduresRunOnTheLogSchema()
        {
            MsSqlDataProvider provider = Db.Provider();
            provider.Execute("LogSeverity_UpdateSeverity", Db.Severity(100, "Test"));
            List<Dictionary<string, object>> rows = provider.GetDataReader("LogSeverity_GetSeverities", null);
            Assert.Contains(rows, row => Convert.ToInt32(row["Id"]) == 100 && (string)row["Name"] == "Test");
            Assert.NotNull(provider.GetScalar("LogSeverity_GetSeverities", null));

            Assert.Equal(1, provider.Execute("LogSeverity_Delete", Db.Severity(100)));
            ResultCodeException absent = Assert.Throws<ResultCodeException>(() => provider.Execute("LogSeverity_Delete", Db.Severity(100)));
            Assert.Equal(DbResults.RequestedObjectIsAbsent, absent.ResultCode);
            Assert.Equal("Requested object is absent in stored procedure.", absent.Message);
        }

        /// <summary>
        /// Server errors come back as a plain Exception whose message lists each error by index.
        /// Incomplete provider XML is refused at construction with a message naming what is absent.
        /// </summary>
        [Fact]
        public void ServerErrorsArriveWithTheirMessages()
        {
            Exception ex = Assert.Throws<Exception>(() => Db.Provider().Execute("NoSuchProcedure", null));
            Assert.StartsWith("Index #0\nMessage: ", ex.Message);
            Assert.Contains("NoSuchProcedure", ex.Message);

            Exception config = Assert.Throws<Exception>(() => new MsSqlDataProvider(Xml.Parse("<provider name='x' />")));
            Assert.Equal("Connection string is not defined.", config.Message);
            Exception unnamed = Assert.Throws<Exception>(() => new MsSqlDataProvider(Xml.Parse("<provider><connectionString /></provider>")));
            Assert.Equal("Data provider instance name is not defined.", unnamed.Message);
        }

        /// <summary>
        /// Creates a procedure that inserts a row and then returns a failing result code. It checks
        /// that this row is rolled back without a scope, that a scope disposed without Commit rolls
        /// back, and that a committed RequiresNew scope keeps its row.
        /// </summary>
        [Fact]
        public void TransactionScopeDecidesTheCommit()
        {
            using (MySqlConnection connection = new MySqlConnection(Db.ConnectionString))
            {
                connection.Open();
                // CREATE OR REPLACE lets the test run again on the same database.
                new MySqlCommand("CREATE OR REPLACE PROCEDURE Styx_Test_AddThenFail(IN Id INT, OUT ResultCode INT, OUT ResultCodeClass CHAR(36)) " +
                    "BEGIN INSERT INTO Styx_LogSeverities (Id, Name) VALUES (Id, 'Failed'); SET ResultCode = -2147483647, ResultCodeClass = NULL; END", connection).ExecuteNonQuery();
            }
            // BeginTransaction sets its scope on the thread, so it runs on one of its own.
            Exception failure = null;
            Thread worker = new Thread(() =>
            {
                // Failures are caught and handed to the test thread, which asserts on them after
                // Join.
                try
                {
                    MsSqlDataProvider provider = Db.Provider();
                    // Without a scope each call runs in a local transaction that a failed result code rolls back.
                    Action addThenFail = () =>
                    {
                        Assert.Throws<ResultCodeException>(() => provider.Execute("Test_AddThenFail", Db.Severity(102)));
                        Assert.False(Db.HasSeverity(provider, 102));
                    };
                    // Run both before the scoped work and after it, so the rollback without a
                    // scope is shown in both places.
                    addThenFail();
                    // Disposed without Commit, so the write of 101 is undone.
                    using (provider.BeginTransaction())
                    {
                        provider.Execute("LogSeverity_UpdateSeverity", Db.Severity(101, "Rolled back"));
                    }
                    Assert.False(Db.HasSeverity(provider, 101));

                    using (StyxTransaction transaction = provider.BeginTransaction(TransactionOption.RequiresNew))
                    {
                        provider.Execute("LogSeverity_UpdateSeverity", Db.Severity(101, "Committed"));
                        transaction.Commit();
                    }
                    Assert.True(Db.HasSeverity(provider, 101));
                    // Removes 101 again so the next run starts without it.
                    provider.Execute("LogSeverity_Delete", Db.Severity(101));
                    addThenFail();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            worker.Start();
            worker.Join();
            Assert.Null(failure);
        }
    }

    public class DbLogProviderTests
    {
        /// <summary>
        /// Registers a LogDb provider through the data section and empties the log table. It then
        /// writes a Trace record that the provider's severities switch off and a Warning record
        /// that is kept, and after the queue reports empty only the Warning row remains.
        /// </summary>
        [Fact]
        public void RecordsAreWrittenThroughLogAddData()
        {
            new DataSectionHandler().ProcessSection(Xml.Parse("<data>" + Db.ProviderXml("LogDb", Db.Name) + "</data>"));
            IDataProvider data = ProviderManager.GetProvider("LogDb");
            data.Execute("Log_DeleteLogs", null);

            LoggingDbLogProvider provider = new LoggingDbLogProvider(Xml.Parse(
                "<provider><dataProvider name='LogDb' /><severities><severity name='Trace' state='false' /></severities></provider>"));
            ManualResetEvent empty = new ManualResetEvent(false);
            // The provider writes from a queue, and this event tells the test when the queue has
            // drained so it does not read too soon.
            provider.QueueIsEmptyEvent += (sender, args) => empty.Set();
            provider.Write(Severity.Trace, Category.Data, "Test", "not written", "", "", 1);
            provider.Write(Severity.Warning, Category.Data, "Test", "written", "more", "stack", 2);
            Assert.True(empty.WaitOne(30000));
            provider.Dispose();

            List<Dictionary<string, object>> rows = data.GetDataReader("Log_GetLogs", null);
            Dictionary<string, object> row = Assert.Single(rows);
            Assert.Equal("written", row["Message"]);
            Assert.Equal((int)Severity.Warning, Convert.ToInt32(row["SeverityId"]));
            Assert.Equal((int)Category.Data, Convert.ToInt32(row["CategoryId"]));
            Assert.Single(data.GetDataReader("Log_GetLogsBySeverity", new Dictionary<string, object> { { "@SeverityId", "4" } }));
        }

        /// <summary>
        /// A provider made without a data provider throws on Write. One whose data provider points
        /// at a missing database still holds the record in its queue two seconds later.
        /// </summary>
        [Fact]
        public void RecordsWaitInTheQueueWhileTheDatabaseFails()
        {
            Assert.Throws<Exception>(() => new LoggingDbLogProvider().Write(Severity.Error, Category.Data, "Test", "no provider", "", "", 1));

            LoggingDbLogProvider provider = new LoggingDbLogProvider(new MsSqlDataProvider(Xml.Parse(Db.ProviderXml("Broken", "no_such_database"))));
            provider.Write(Severity.Error, Category.Data, "Test", "kept", "", "", 1);
            Thread.Sleep(2000);
            Assert.Equal(1, provider.RecordsInQueue);
        }
    }

    public class CustomActionTests
    {
        [Fact]
        public void PutLogEnumToTableFillsBothTables()
        {
            // The random eight-character suffix keeps each run in its own database.
            string database = "styx_ca_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (MySqlConnection connection = new MySqlConnection(Db.ConnectionString))
            {
                connection.Open();
                // Table names are the ca prefix followed by _LogSeverities and _LogCategories,
                // matching the SQLDBPREFIX property set below.
                new MySqlCommand("CREATE DATABASE " + database + "; USE " + database + ";" +
                    "CREATE TABLE ca_LogSeverities (Id INT PRIMARY KEY, Name VARCHAR(64));" +
                    "CREATE TABLE ca_LogCategories (Id INT PRIMARY KEY, Name VARCHAR(64));", connection).ExecuteNonQuery();
                try
                {
                    // The installer session properties are filled from the parts of the test
                    // connection string.
                    MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(Db.ConnectionString);
                    Session session = new Session();
                    session["SQLSERVER"] = builder.Server;
                    session["SQLDATABASE"] = database;
                    session["SQLUSER"] = builder.UserID;
                    session["SQLPASSWORD"] = builder.Password;
                    session["SQLDBPREFIX"] = "ca";
                    Assert.Equal(ActionResult.Success, InstallerActions.PutLogEnumToTable(session));

                    // COUNT(*) comes back as a long, so the enum's value count is cast to match;
                    // one severity row is expected per Severity value.
                    Assert.Equal((long)Enum.GetValues(typeof(Severity)).Length,
                        new MySqlCommand("SELECT COUNT(*) FROM " + database + ".ca_LogSeverities", connection).ExecuteScalar());
                    Assert.Equal("Session",
                        new MySqlCommand("SELECT Name FROM " + database + ".ca_LogCategories WHERE Id = " + (int)Category.Session, connection).ExecuteScalar());

                    // The rows are there already, so a second run fails on their keys.
                    Assert.Equal(ActionResult.Failure, InstallerActions.PutLogEnumToTable(session));
                    // With the server property emptied, the action is expected to return Failure
                    // as well.
                    session["SQLSERVER"] = "";
                    Assert.Equal(ActionResult.Failure, InstallerActions.PutLogEnumToTable(session));
                }
                finally
                {
                    // Runs even when an assertion fails, so no test database is left behind.
                    new MySqlCommand("DROP DATABASE " + database, connection).ExecuteNonQuery();
                }
            }
        }
    }
}
