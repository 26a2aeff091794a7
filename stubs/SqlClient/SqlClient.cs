// Stand-in for System.Data.SqlClient: SQL Server can't run here, so these classes keep the
// members that Styx.Data and the custom action call and hand every call on to MySqlConnector
// against a local MariaDB. They are compiled into those assemblies and hide System.Data's
// classes of the same names (warning CS0436).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Connection; SqlClient's connection string names (Data Source, Initial Catalog, Enlist) are
    /// translated to MySqlConnector's.
    /// </summary>
    internal sealed class SqlConnection : IDisposable
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Data Source", "Server" }, { "Initial Catalog", "Database" }, { "Enlist", "AutoEnlist" }
        };

        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            DbConnectionStringBuilder translated = new DbConnectionStringBuilder();
            foreach (string key in builder.Keys)
                translated[Names.ContainsKey(key) ? Names[key] : key] = builder[key];
            Inner = new MySqlConnection(translated.ConnectionString);
        }

        public void Open()
        {
            SqlException.Wrap(() => { Inner.Open(); return 0; });
        }

        public SqlTransaction BeginTransaction()
        {
            return new SqlTransaction(this, SqlException.Wrap(() => Inner.BeginTransaction()));
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    internal sealed class SqlTransaction
    {
        private readonly SqlConnection _connection;
        internal readonly MySqlTransaction Inner;

        internal SqlTransaction(SqlConnection connection, MySqlTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        /// <summary>
        /// Null once the transaction has ended, as in SqlClient.
        /// </summary>
        public SqlConnection Connection
        {
            get { return Inner.Connection == null ? null : _connection; }
        }

        public void Commit()
        {
            SqlException.Wrap(() => { Inner.Commit(); return 0; });
        }

        public void Rollback()
        {
            SqlException.Wrap(() => { Inner.Rollback(); return 0; });
        }
    }

    internal sealed class SqlCommand : IDisposable
    {
        private readonly MySqlCommand _inner = new MySqlCommand();
        private readonly SqlParameterCollection _parameters;
        private SqlConnection _connection;
        private SqlTransaction _transaction;

        public SqlCommand()
        {
            _parameters = new SqlParameterCollection(_inner.Parameters);
        }

        public SqlConnection Connection
        {
            get { return _connection; }
            set { _connection = value; _inner.Connection = value == null ? null : value.Inner; }
        }

        public SqlTransaction Transaction
        {
            get { return _transaction; }
            set { _transaction = value; _inner.Transaction = value == null ? null : value.Inner; }
        }

        public CommandType CommandType
        {
            get { return _inner.CommandType; }
            set { _inner.CommandType = value; }
        }

        public int CommandTimeout
        {
            get { return _inner.CommandTimeout; }
            set { _inner.CommandTimeout = value; }
        }

        public string CommandText
        {
            get { return _inner.CommandText; }
            set { _inner.CommandText = value; }
        }

        public SqlParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public object ExecuteScalar()
        {
            return SqlException.Wrap(() => _inner.ExecuteScalar());
        }

        public int ExecuteNonQuery()
        {
            return SqlException.Wrap(() => _inner.ExecuteNonQuery());
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(SqlException.Wrap(() => _inner.ExecuteReader()));
        }

        public void Dispose()
        {
            _inner.Dispose();
        }
    }

    internal sealed class SqlDataReader
    {
        private readonly MySqlDataReader _inner;

        internal SqlDataReader(MySqlDataReader inner)
        {
            _inner = inner;
        }

        public int FieldCount
        {
            get { return _inner.FieldCount; }
        }

        public bool Read()
        {
            return SqlException.Wrap(() => _inner.Read());
        }

        public string GetName(int i)
        {
            return _inner.GetName(i);
        }

        public object GetValue(int i)
        {
            return _inner.GetValue(i);
        }

        public void Close()
        {
            SqlException.Wrap(() => { _inner.Close(); return 0; });
        }
    }

    internal sealed class SqlParameter
    {
        internal readonly MySqlParameter Inner = new MySqlParameter();
        private SqlDbType _sqlDbType;

        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public ParameterDirection Direction
        {
            get { return Inner.Direction; }
            set { Inner.Direction = value; }
        }

        public string ParameterName
        {
            get { return Inner.ParameterName; }
            set { Inner.ParameterName = value; }
        }

        public bool IsNullable
        {
            get { return Inner.IsNullable; }
            set { Inner.IsNullable = value; }
        }

        public SqlDbType SqlDbType
        {
            get { return _sqlDbType; }
            set
            {
                _sqlDbType = value;
                // Types other than UniqueIdentifier and Int only change what the getter returns
                // and leave the MySqlConnector type as it was, whereas in SqlClient the SqlDbType
                // set is the type the parameter is sent as.
                Inner.MySqlDbType = value == SqlDbType.UniqueIdentifier ? MySqlDbType.Guid : value == SqlDbType.Int ? MySqlDbType.Int32 : Inner.MySqlDbType;
            }
        }

        /// <summary>
        /// A uniqueidentifier comes back from MariaDB's CHAR(36) as text and is read as a Guid.
        /// </summary>
        public object Value
        {
            get
            {
                object value = Inner.Value;
                if (_sqlDbType == SqlDbType.UniqueIdentifier && value is string)
                    return new Guid((string)value);
                return value;
            }
            set { Inner.Value = value; }
        }
    }

    internal sealed class SqlParameterCollection
    {
        private readonly MySqlParameterCollection _inner;
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();

        internal SqlParameterCollection(MySqlParameterCollection inner)
        {
            _inner = inner;
        }

        public SqlParameter this[string parameterName]
        {
            // A name that matches no added parameter gives null in this stub, whereas SqlClient's
            // indexer throws IndexOutOfRangeException.
            get { return _parameters.Find(p => p.ParameterName == parameterName); }
        }

        public SqlParameter Add(SqlParameter parameter)
        {
            _inner.Add(parameter.Inner);
            _parameters.Add(parameter);
            return parameter;
        }

        public void AddRange(SqlParameter[] parameters)
        {
            foreach (SqlParameter parameter in parameters)
                Add(parameter);
        }
    }

    internal sealed class SqlError
    {
        internal SqlError(string message, int lineNumber, string source, string procedure)
        {
            Message = message;
            LineNumber = lineNumber;
            Source = source;
            Procedure = procedure;
        }

        public string Message { get; private set; }
        public int LineNumber { get; private set; }
        public string Source { get; private set; }
        public string Procedure { get; private set; }
    }

    internal sealed class SqlErrorCollection
    {
        private readonly List<SqlError> _errors = new List<SqlError>();

        internal SqlErrorCollection(SqlError error)
        {
            _errors.Add(error);
        }

        public int Count
        {
            get { return _errors.Count; }
        }

        public SqlError this[int index]
        {
            get { return _errors[index]; }
        }
    }

    /// <summary>
    /// A server error, carried as SqlClient carries it: one SqlError per server message.
    /// </summary>
    internal sealed class SqlException : Exception
    {
        private readonly SqlErrorCollection _errors;

        private SqlException(MySqlException inner, string procedure)
            : base(inner.Message, inner)
        {
            // Every wrapped failure carries exactly one SqlError, with line number 0 and an empty
            // procedure name. SqlClient fills these from each server message instead.
            _errors = new SqlErrorCollection(new SqlError(inner.Message, 0, inner.Source, procedure));
        }

        public SqlErrorCollection Errors
        {
            get { return _errors; }
        }

        internal static T Wrap<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (MySqlException ex)
            {
                throw new SqlException(ex, "");
            }
        }
    }

    internal sealed class SqlConnectionStringBuilder
    {
        public string DataSource { get; set; }
        public string InitialCatalog { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// MariaDB has no Windows log-on, so integrated security connects as the current user
        /// without a password.
        /// </summary>
        public override string ToString()
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = DataSource;
            builder.Database = InitialCatalog;
            builder.UserID = IntegratedSecurity ? Environment.UserName : UserID;
            if (!IntegratedSecurity)
                builder.Password = Password;
            return builder.ConnectionString;
        }
    }
}
