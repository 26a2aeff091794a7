/*
 * Reads SQL Server connection details from installer session properties and writes one row for
 * each value of the Severity and Category enums into two lookup tables whose names start with the
 * configured prefix. PutLogEnumToTable builds the connection string once, then passes it to
 * ExecuteNonQuery with each INSERT and its parameters. ExecuteNonQuery opens a new connection for
 * every statement. Any exception reaching the action is written to the installer log and returned
 * as ActionResult.Failure, and ExecuteNonQuery first flattens SQL errors into one message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Deployment.WindowsInstaller;
using Styx.Logging;

namespace DbLogProvider.CustomActions
{
    public sealed class DbLogProvider
    {
        /// <summary>
        /// PutLogEnumToTable Custom Action
        /// </summary>
        /// <param name="session">The MSI session</param>
        /// <returns>MSI Action result</returns>
        [CustomAction]
        public static ActionResult PutLogEnumToTable(Session session)
        {
            // The prefix is not checked: "App" gives App_LogSeverities, and an empty prefix gives
            // _LogSeverities.
            string dbPrefix = session["SQLDBPREFIX"];
            string dbServer = session["SQLSERVER"];
            string dbName = session["SQLDATABASE"];
            string dbUser = session["SQLUSER"];
            string dbPass = session["SQLPASSWORD"];

            // Only server and database are required, because an empty user or password falls back
            // to Windows authentication below.
            if (string.IsNullOrEmpty(dbServer) || string.IsNullOrEmpty(dbName))
            {
                session.Log("*** ERROR *** PutLogEnumToTable Custom Action: Some of the required properties (SQLSERVER, SQLDATABASE) are missing");
                return ActionResult.Failure;
            }

            // IntegratedSecurity is true when either credential is empty, so user "sa" with an
            // empty password still connects as the installer's Windows account.
            var connBuilder = new SqlConnectionStringBuilder
            {
                DataSource = dbServer,
                InitialCatalog = dbName,
                IntegratedSecurity = string.IsNullOrEmpty(dbUser) || string.IsNullOrEmpty(dbPass),
                UserID = dbUser,
                Password = dbPass,
            };

            string connectionString = connBuilder.ToString();

            try
            {
                var sevs = Enum.GetValues(typeof (Severity));
                // Each value is cast to int and inserted with its name, one statement and
                // connection at a time, so a failure partway leaves the rows already inserted in
                // place.
                foreach (int sev in sevs)
                {
                    ExecuteNonQuery(
                        connectionString,
                        string.Format(
                            "INSERT INTO {0}_LogSeverities (Id, Name) VALUES (@Id, @Name)",
                            dbPrefix
                            ),
                        new SqlParameter("@Id", sev),
                        new SqlParameter("@Name", Enum.GetName(typeof (Severity), sev))
                        );
                }

                var cats = Enum.GetValues(typeof (Category));
                foreach (int cat in cats)
                {
                    ExecuteNonQuery(
                        connectionString,
                        string.Format(
                            "INSERT INTO {0}_LogCategories (Id, Name) VALUES (@Id, @Name)",
                            dbPrefix
                            ),
                        new SqlParameter("@Id", cat),
                        new SqlParameter("@Name", Enum.GetName(typeof (Category), cat))
                        );
                }
            }
            catch (Exception ex)
            {
                // Exception.ToString includes the type and stack trace, so the log shows where the
                // insert failed.
                session.Log(string.Format("*** ERROR *** {0}", ex));
                return ActionResult.Failure;
            }


            return ActionResult.Success;
        }

        /// <summary>
        /// The using blocks dispose the connection and command on return or on a throw, so no
        /// connection outlives a call.
        /// </summary>
        internal static void ExecuteNonQuery(string connectionString, string commandText, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var command = new SqlCommand())
            {
                command.Connection = conn;
                command.CommandType = CommandType.Text;
                command.CommandText = commandText;
                // A null check is needed because a caller can pass an explicit null array to the
                // params parameter.
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                try
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                }

                catch (SqlException ex)
                {
                    var errorMessages = new System.Text.StringBuilder();

                    // Each SqlError adds a block with its index, message, line, source and
                    // procedure.
                    for (int i = 0; i < ex.Errors.Count; i++)
                    {
                        errorMessages.Append("Index #" + i
                            + "\nMessage: " + ex.Errors[i].Message
                            + "\nLineNumber: " + ex.Errors[i].LineNumber
                            + "\nSource: " + ex.Errors[i].Source
                            + "\nProcedure: " + ex.Errors[i].Procedure
                            + "\n");
                    }

                    // Only SqlException is rewrapped into a plain Exception. Other exceptions pass
                    // through unchanged to the caller's catch.
                    throw new Exception(errorMessages.ToString());
                }
            }
        }
    }
}
