/*
 * Runs SQL Server stored procedures and returns a scalar, a buffered row set or a row count. Each
 * public call first qualifies the procedure name with the owner and prefix, then hands off to a
 * private executor. The executor builds input parameters from a dictionary, adds two output
 * parameters for a result code and its class GUID, opens a fresh connection and runs the command.
 * A failed result code becomes a ResultCodeException, and a SqlException becomes an Exception
 * listing every server error. When the calling thread has no scope from BeginTransaction, each
 * call wraps itself in its own local transaction; otherwise the connection enlists in that
 * thread's ambient transaction.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Collections.Generic;
using System.Transactions;
using Styx.Data.Properties;

namespace Styx.Data
{
    /// <summary>
    /// Instances hold only configuration strings. The transaction slot is static per thread, so
    /// every instance used on the same thread shares it.
    /// </summary>
    public class MsSqlDataProvider : IDisposable, Styx.Data.IDataProvider
    {
        private const string PARAMETER_RESULT = "Result_Value";

        private const string PARAMETER_RESULTCODE = "@ResultCode";
        private const string PARAMETER_RESULTCLASSGUID = "@ResultCodeClass";

        /// <summary>
        /// Either empty or ending in a dot, such as "dbo.", so it can be put directly in front of a
        /// procedure name.
        /// </summary>
        private string _databaseOwner;
        private string _instanceName;
        private string _connectionString;
        private string _prefix;

        /// <summary>
        /// ThreadStatic gives each thread its own slot, so a scope begun on one thread is invisible
        /// to calls made on another. It is internal so that SqlTransactionScope can clear it on
        /// Dispose.
        /// </summary>
        [ThreadStatic()]
        internal static StyxTransaction _transaction;

        #region Constructors
        /// <summary>
        /// The owner defaults to "dbo." and the other settings to empty strings. The other
        /// constructors chain here first, so any value they leave unset keeps these defaults.
        /// </summary>
        public MsSqlDataProvider()
        {
            _instanceName = string.Empty;
            _connectionString = String.Empty;
            _prefix = string.Empty;
            _databaseOwner = "dbo.";
        }

        /// <summary>
        /// Values are stored exactly as given. An empty prefix means procedure names are used
        /// unprefixed, and the owner stays "dbo." because this overload cannot set it.
        /// </summary>
        public MsSqlDataProvider(string connectionString,  string prefix, string name) :this()
        {
            _connectionString = connectionString;
            _prefix = prefix;
            _instanceName = name;
        }

        /// <summary>
        /// Reads settings from an XML element: a required connectionString child, a required
        /// non-empty name attribute, and optional prefix and dbo children.
        /// </summary>
        public MsSqlDataProvider(XmlNode providerNode) :this()
        {
            if (providerNode == null)
            {
                throw new Exception(Resources.Msg_ConfigurationIsNotDefined);
            }
            XmlNode n = providerNode.SelectSingleNode("connectionString");
            if (n == null)
            {
                throw new Exception(Resources.Msg_ConnectionStringIsNotDefined);
            }
            // The null-conditional stops a missing attribute from throwing NullReferenceException,
            // so it reaches the same not-defined error as an empty name.
            string name = providerNode.Attributes["name"]?.Value;
            if (string.IsNullOrEmpty(name))
            {
                throw new Exception(Resources.Msg_InstanceNameIsNotDefined);
            }

            _connectionString = n.InnerText;
            _instanceName = name;

            n = providerNode.SelectSingleNode("prefix");
            if (n != null)
            {
                _prefix = n.InnerText;
            }
            n = providerNode.SelectSingleNode("dbo");
            if (n != null)
            {
                _databaseOwner = n.InnerText;
            }

            // Adds the separator dot that qualified names need; for example <dbo>sales</dbo>
            // becomes "sales.". An empty <dbo/> stays empty, so procedure names get no owner part
            // at all.
            if (_databaseOwner != "" && !_databaseOwner.EndsWith("."))
            {
                _databaseOwner += ".";
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Nothing is released here, because every call opens and disposes its own connection.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region Properties
        public string InstanceName
        {
            get { return _instanceName; }
        }

        public string ConnectionString
        {
            // Enlist=true lets the connection join the ambient System.Transactions transaction
            // created by the thread's scope. Enlist=false keeps it out of any ambient transaction,
            // and the executors then use a local SqlTransaction instead.
            get { return _connectionString + (Transaction != null ? ";Enlist=true" : ";Enlist=false"); }
        }

        public string DatabaseOwner
        {
            get { return _databaseOwner; }
        }

        public string Prefix
        {
            // Makes the prefix end in an underscore, e.g. "app" becomes "app_". "app_" and an
            // empty prefix are returned unchanged.
            get
            {
                if (string.IsNullOrEmpty(_prefix)) return _prefix;
                if (_prefix.EndsWith("_")) return _prefix;
                return string.Format("{0}_", _prefix);
            }
        }

        public static StyxTransaction Transaction
        {
            // Reads the calling thread's slot, so it is null on a thread that has not begun a
            // scope or whose scope was disposed.
            get { return MsSqlDataProvider._transaction; }
        }
        #endregion

        #region Privates
        /// <summary>
        /// Avoids a double prefix: with prefix "app_", both "GetUser" and "app_GetUser" become
        /// "dbo.app_GetUser". An empty prefix matches every name through StartsWith, giving just
        /// owner plus name. Both branches add the owner, so callers pass names without one.
        /// </summary>
        private string Qualified(string procName)
        {
            if (procName.StartsWith(Prefix))
            {
                return DatabaseOwner + procName;
            }
            else
            {
                return DatabaseOwner + Prefix + procName;
            }
        }

        /// <summary>
        /// Returns the first column of the first row the procedure yields, or null when it yields
        /// no rows.
        /// </summary>
        private object ExecuteScalar(string spName, Dictionary<string, object> parameters)
        {
            object retVal = null;

            // Both outputs start as DBNull. An output the procedure never sets therefore reads
            // back as DBNull and is skipped by the result-code check.
            SqlParameter result_code = new SqlParameter();
            result_code.Direction = ParameterDirection.Output;
            result_code.ParameterName = PARAMETER_RESULTCODE;
            result_code.IsNullable = true;
            result_code.SqlDbType = SqlDbType.Int;
            result_code.Value = DBNull.Value;

            SqlParameter result_class_guid = new SqlParameter();
            result_class_guid.Direction = ParameterDirection.Output;
            result_class_guid.ParameterName = PARAMETER_RESULTCLASSGUID;
            result_class_guid.IsNullable = true;
            result_class_guid.SqlDbType = SqlDbType.UniqueIdentifier;
            result_class_guid.Value = DBNull.Value;

            List<SqlParameter> parList = new List<SqlParameter>();
            // A null dictionary sends only the two output parameters. SqlClient infers each
            // input's type from its value, and a null value is sent as DBNull so the procedure
            // sees SQL NULL.
            if (parameters != null)
            {
                SqlParameter curParam = null;
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    curParam = new SqlParameter();
                    curParam.Direction = ParameterDirection.Input;
                    curParam.ParameterName = p.Key;
                    if (p.Value == null)
                    {
                        curParam.IsNullable = true;
                        curParam.Value = DBNull.Value;
                    }
                    else
                    {
                        curParam.Value = p.Value;
                    }
                    parList.Add(curParam);
                }
            }

            // Each call gets a new connection. Disposing it at the end of the using also disposes
            // any local transaction still open on it.
            using (SqlConnection cn = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Sixty-second limit per command; a longer run raises a SqlException,
                        // which the catch below handles.
                        cmd.CommandTimeout = 60;
                        cmd.CommandText = spName;
                        foreach (SqlParameter p in parList)
                        {
                            cmd.Parameters.Add(p);
                        }
                        cmd.Parameters.Add(result_code);
                        cmd.Parameters.Add(result_class_guid);

                        // Stays null inside a thread scope, so neither the commit nor the rollback
                        // below ever touches the ambient transaction.
                        SqlTransaction smoTran = null;

                        try
                        {
                            cn.Open();
                            // Without a thread scope, the call runs in its own local transaction,
                            // so the procedure's writes are undone unless the call succeeds.
                            // Inside a scope, the ambient transaction decides the outcome through
                            // the scope's Commit and Dispose.
                            if (Transaction == null)
                            {
                                smoTran = cn.BeginTransaction();
                                cmd.Transaction = smoTran;
                            }
                            retVal = cmd.ExecuteScalar();
                            // Only an int output counts; DBNull leaves the call treated as a
                            // success. The signed value is reinterpreted as unsigned in the
                            // default unchecked context, e.g. -1 becomes 4294967295. Without a
                            // class GUID, the single-argument ResultCode constructor is used.
                            if (cmd.Parameters[PARAMETER_RESULTCODE].Value as int? != null)
                            {
                                ResultCode code;
                                if (cmd.Parameters[PARAMETER_RESULTCLASSGUID].Value == DBNull.Value)
                                    code = new ResultCode((uint)(int)cmd.Parameters[PARAMETER_RESULTCODE].Value);
                                else
                                    code = new ResultCode((Guid)cmd.Parameters[PARAMETER_RESULTCLASSGUID].Value, (uint)(int)cmd.Parameters[PARAMETER_RESULTCODE].Value);
                                if (code.IsFailed)
                                {
                                    // This is not a SqlException, so it passes the catch and
                                    // reaches the caller unchanged, while the finally rolls back
                                    // the local transaction.
                                    throw new ResultCodeException(code);
                                }
                            }

                            if (smoTran != null)
                            {
                                // A null Connection means the transaction is no longer usable, for
                                // example when the procedure itself rolled back. Committing would
                                // then throw, so an aborted-transaction error is reported instead.
                                if (smoTran.Connection == null)
                                {
                                    throw new TransactionAbortedException(Resources.Msg_TransactionWasAborted);
                                }
                                smoTran.Commit();
                                // Clearing the reference marks success, so the finally does not
                                // roll back.
                                smoTran = null;
                            }
                        }
                        catch (SqlException sqlEx)
                        {
                            // Flattens every server error into index, message, line, source and
                            // procedure lines. The new Exception carries only this text, not the
                            // original SqlException.
                            StringBuilder strBldr = new StringBuilder();
                            for (int i = 0; i < sqlEx.Errors.Count; i++)
                            {
                                strBldr.Append("Index #" + i + "\n" +
                                    "Message: " + sqlEx.Errors[i].Message + "\n" +
                                    "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" +
                                    "Source: " + sqlEx.Errors[i].Source + "\n" +
                                    "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                            }
                            throw new Exception(strBldr.ToString());
                        }
                        finally
                        {
                            // Reached with a live transaction only when an exception skipped the
                            // commit, so any failure path undoes the call's work; one the server
                            // already ended is left alone, so its error is not masked.
                            if (smoTran != null && smoTran.Connection != null)
                            {
                                smoTran.Rollback();
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Copies every row of the first result set into a column-name-to-value dictionary, so the
        /// connection can close before returning. SQL NULLs appear as DBNull.Value, not null.
        /// </summary>
        private List<Dictionary<string, object>> ExecuteReader(string spName, Dictionary<string, object> parameters)
        {
            List<Dictionary<string, object>> retVal = new List<Dictionary<string, object>>();

            SqlParameter result_code = new SqlParameter();
            result_code.Direction = ParameterDirection.Output;
            result_code.ParameterName = PARAMETER_RESULTCODE;
            result_code.IsNullable = true;
            result_code.SqlDbType = SqlDbType.Int;
            result_code.Value = DBNull.Value;

            SqlParameter result_class_guid = new SqlParameter();
            result_class_guid.Direction = ParameterDirection.Output;
            result_class_guid.ParameterName = PARAMETER_RESULTCLASSGUID;
            result_class_guid.IsNullable = true;
            result_class_guid.SqlDbType = SqlDbType.UniqueIdentifier;
            result_class_guid.Value = DBNull.Value;

            List<SqlParameter> parList = new List<SqlParameter>();
            if (parameters != null)
            {
                SqlParameter curParam = null;
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    curParam = new SqlParameter();
                    curParam.Direction = ParameterDirection.Input;
                    curParam.ParameterName = p.Key;
                    if (p.Value == null)
                    {
                        curParam.IsNullable = true;
                        curParam.Value = DBNull.Value;
                    }
                    else
                    {
                        curParam.Value = p.Value;
                    }
                    parList.Add(curParam);
                }
            }

            using (SqlConnection cn = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 60;
                        cmd.CommandText = spName;
                        foreach (SqlParameter p in parList)
                        {
                            cmd.Parameters.Add(p);
                        }
                        cmd.Parameters.Add(result_code);
                        cmd.Parameters.Add(result_class_guid);

                        SqlDataReader reader = null;
                        SqlTransaction smoTran = null;

                        try
                        {
                            cn.Open();
                            if (Transaction == null)
                            {
                                smoTran = cn.BeginTransaction();
                                cmd.Transaction = smoTran;
                            }
                            reader = cmd.ExecuteReader();

                            // Checked right after execution, so an aborted local transaction stops
                            // the call before any row is collected.
                            if (smoTran != null && smoTran.Connection == null)
                            {
                                throw new TransactionAbortedException(Resources.Msg_TransactionWasAborted);
                            }
                            while (reader.Read())
                            {
                                Dictionary<string, object> row = new Dictionary<string, object>();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // Dictionary.Add throws ArgumentException if two columns share
                                    // a name, including two unnamed columns, which both report an
                                    // empty name.
                                    row.Add(reader.GetName(i), reader.GetValue(i));
                                }
                                retVal.Add(row);
                            }
                            // SqlClient fills output parameters only after the reader is closed,
                            // so the reader must close here before the result code is read.
                            // Nulling it stops the finally from closing it a second time.
                            reader.Close();
                            reader = null;

                            // Same handling as in ExecuteScalar: a failed code throws before the
                            // commit, and the finally rolls back.
                            if (cmd.Parameters[PARAMETER_RESULTCODE].Value as int? != null)
                            {
                                ResultCode code;
                                if (cmd.Parameters[PARAMETER_RESULTCLASSGUID].Value == DBNull.Value)
                                    code = new ResultCode((uint)(int)cmd.Parameters[PARAMETER_RESULTCODE].Value);
                                else
                                    code = new ResultCode((Guid)cmd.Parameters[PARAMETER_RESULTCLASSGUID].Value, (uint)(int)cmd.Parameters[PARAMETER_RESULTCODE].Value);
                                if (code.IsFailed)
                                {
                                    throw new ResultCodeException(code);
                                }
                            }

                            if (smoTran != null)
                            {
                                smoTran.Commit();
                                smoTran = null;
                            }
                        }
                        catch (SqlException sqlEx)
                        {
                            StringBuilder strBldr = new StringBuilder();
                            for (int i = 0; i < sqlEx.Errors.Count; i++)
                            {
                                strBldr.Append("Index #" + i + "\n" +
                                    "Message: " + sqlEx.Errors[i].Message + "\n" +
                                    "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" +
                                    "Source: " + sqlEx.Errors[i].Source + "\n" +
                                    "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                            }
                            throw new Exception(strBldr.ToString());
                        }
                        finally
                        {
                            // Closes the reader on an early exit, so the rollback below does not
                            // run while the reader still holds the connection.
                            if (reader != null)
                            {
                                reader.Close();
                            }
                            if (smoTran != null && smoTran.Connection != null)
                            {
                                smoTran.Rollback();
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the rows-affected count that SqlClient reports for the procedure's statements,
        /// which is -1 when the procedure runs with SET NOCOUNT ON.
        /// </summary>
        private int ExecuteNonQuery(string spName, Dictionary<string, object> parameters) 
        {
            int retVal = 0;
            
            SqlParameter result_code = new SqlParameter();
            result_code.Direction = ParameterDirection.Output;
            result_code.ParameterName = PARAMETER_RESULTCODE;
            result_code.IsNullable = true;
            result_code.SqlDbType = SqlDbType.Int;
            result_code.Value = DBNull.Value;

            SqlParameter result_class_guid = new SqlParameter();
            result_class_guid.Direction = ParameterDirection.Output;
            result_class_guid.ParameterName = PARAMETER_RESULTCLASSGUID;
            result_class_guid.IsNullable = true;
            result_class_guid.SqlDbType = SqlDbType.UniqueIdentifier;
            result_class_guid.Value = DBNull.Value;

            List<SqlParameter> parList = new List<SqlParameter>();
            if (parameters != null)
            {
                SqlParameter curParam = null;
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    curParam = new SqlParameter();
                    curParam.Direction = ParameterDirection.Input;
                    curParam.ParameterName = p.Key;
                    if (p.Value == null)
                    {
                        curParam.IsNullable = true;
                        curParam.Value = DBNull.Value;
                    }
                    else
                    {
                        curParam.Value = p.Value;
                    }
                    parList.Add(curParam);
                }
            }

            using (SqlConnection cn = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 60;
                        cmd.CommandText = spName;
                        foreach (SqlParameter p in parList)
                        {
                            cmd.Parameters.Add(p);
                        }
                        cmd.Parameters.Add(result_code);
                        cmd.Parameters.Add(result_class_guid);

                        SqlTransaction smoTran = null;
                        
                        try
                        {
                            cn.Open();
                            if (Transaction == null)
                            {
                                smoTran = cn.BeginTransaction();
                                cmd.Transaction = smoTran;
                            }
                            retVal = cmd.ExecuteNonQuery();
                            // A failed code throws before the commit below, so the finally rolls
                            // back the local transaction instead.
                            if (cmd.Parameters[PARAMETER_RESULTCODE].Value as int? != null)
                            {
                                ResultCode code;
                                if (cmd.Parameters[PARAMETER_RESULTCLASSGUID].Value == DBNull.Value)
                                    code = new ResultCode((uint)(int)cmd.Parameters[PARAMETER_RESULTCODE].Value);
                                else
                                    code = new ResultCode((Guid)cmd.Parameters[PARAMETER_RESULTCLASSGUID].Value, (uint)(int)cmd.Parameters[PARAMETER_RESULTCODE].Value);
                                if (code.IsFailed)
                                {
                                    throw new ResultCodeException(code);
                                }
                            }

                            if (smoTran != null)
                            {
                                if (smoTran.Connection == null)
                                {
                                    throw new TransactionAbortedException(Resources.Msg_TransactionWasAborted);
                                }
                                smoTran.Commit();
                                smoTran = null;
                            }
                        }
                        catch (SqlException sqlEx)
                        {
                            StringBuilder strBldr = new StringBuilder();
                            for (int i = 0; i < sqlEx.Errors.Count; i++)
                            {
                                strBldr.Append("Index #" + i + "\n" +
                                    "Message: " + sqlEx.Errors[i].Message + "\n" +
                                    "LineNumber: " + sqlEx.Errors[i].LineNumber + "\n" +
                                    "Source: " + sqlEx.Errors[i].Source + "\n" +
                                    "Procedure: " + sqlEx.Errors[i].Procedure + "\n");
                            }
                            throw new Exception(strBldr.ToString());
                        }
                        finally
                        {
                            // A live local transaction here means an exception skipped the commit.
                            if (smoTran != null && smoTran.Connection != null)
                            {
                                smoTran.Rollback();
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        #endregion

        #region Implementation of IDataProvider

        /// <summary>
        /// Every public overload qualifies the name first, then passes null or the caller's
        /// dictionary straight to the matching executor.
        /// </summary>
        public object GetScalar(string spName) 
        {
            return ExecuteScalar(Qualified(spName), null);
        }
        public object GetScalar(string spName, Dictionary<string, object> parameters)
        {
            return ExecuteScalar(Qualified(spName), parameters);
        }

        /// <summary>
        /// The returned rows are fully buffered, so a large result set is held in memory as a whole
        /// for as long as the caller keeps the list.
        /// </summary>
        public List<Dictionary<string, object>> GetDataReader(string spName)
        {
            return ExecuteReader(Qualified(spName), null);
        }
        public List<Dictionary<string, object>> GetDataReader(string spName, Dictionary<string, object> parameters)
        {
            return ExecuteReader(Qualified(spName), parameters);
        }

        public int Execute(string spName)
        {
            return ExecuteNonQuery(Qualified(spName), null);
        }
        public int Execute(string spName, Dictionary<string, object> parameters)
        {
            return ExecuteNonQuery(Qualified(spName), parameters);
        }

        /// <summary>
        /// Stores the new scope for the current thread, so every later call on that thread enlists
        /// in it until it is replaced or disposed; the previous value is overwritten without being disposed.
        /// </summary>
        public StyxTransaction BeginTransaction()
        {
            _transaction = new SqlTransactionScope();
            return _transaction;
        }

        /// <summary>
        /// Like the parameterless overload, but chooses how the scope relates to an existing
        /// ambient transaction. The option is converted by name in SqlTransactionScope.
        /// </summary>
        public StyxTransaction BeginTransaction(TransactionOption transactionOption)
        {
            _transaction = new SqlTransactionScope(transactionOption);
            return _transaction;
        }
        #endregion
    }
}
