using System.Collections.Generic;

namespace Styx.Data
{
    /// <summary>
    /// Specify transaction scope options.
    /// </summary>
    public enum TransactionOption
    {
        /// <summary>
        /// The transaction scope requires a transaction.The new transaction scope creates a new transaction, if this scope is not nested within another transaction scope. If this scope is nested within another transaction scope, the new transaction scope uses the same transaction as the other one.
        /// </summary>
        Required,
        /// <summary>
        /// The transaction scope requires a transaction. This transaction scope always creates a new scope, regardless of whether it is nested within another transaction scope.
        /// </summary>
        RequiresNew,
        /// <summary>
        /// The transaction scope does not require or create a transaction.
        /// </summary>
        Suppress
    }

    /// <summary>
    /// Data access through stored procedures named by spName, with parameters passed by name.
    /// </summary>
    public interface IDataProvider
    {
        string InstanceName { get; }
        string ConnectionString { get; }
        string DatabaseOwner { get; }

        /// <summary>
        /// Returns the single value produced by the procedure.
        /// </summary>
        object GetScalar(string spName, Dictionary<string, object> parameters);

        // Actualy this it is 2d array
        List<Dictionary<string, object>> GetDataReader(string spName, Dictionary<string, object> parameters);

        /// <summary>
        /// Executes SP and returns number of affected rows
        /// </summary>
        /// <param name="spName">Stored procedure name.</param>
        /// <param name="parameters">Stored procedure parameters.</param>
        /// <returns>Number of affected rows.</returns>
        int Execute(string spName, Dictionary<string, object> parameters);

        /// <summary>
        /// Begins new transaction withing current scope.
        /// </summary>
        /// <remarks>
        /// Do not create nested transactions within one scope. So if you create new transaction within scope, that is two transaction.
        /// Inasmuch on dispose those transaction will be handled separately and may affect each other.
        /// </remarks>
        /// <returns>Transaction object.</returns>
        StyxTransaction BeginTransaction();

        /// <summary>
        /// Begins new transaction withing current scope.
        /// </summary>
        /// <remarks>
        /// Do not create nested transactions within one scope. So if you create new transaction within scope, that is two transaction.
        /// Inasmuch on dispose those transaction will be handled separately and may affect each other.
        /// </remarks>
        /// <param name="transactionOption">Determines behaviour of scope, when current scope contains own transaction.
        /// Particulary: when new scope is created having Required transaction option, while being within some other scope,
        /// the managed transaction will be shared among all scopes, and will be resolved when all scopes has resolved it.
        /// In other case (RequiresNew), the new scope will create include only those SPs, that it will invoke directly.
        /// </param>
        StyxTransaction BeginTransaction(TransactionOption transactionOption);
    }

    public interface IObjectTransformation
    {
        /// <summary>
        /// Fills the object from rows shaped as GetDataReader returns them; the result tells
        /// whether that worked.
        /// </summary>
        bool ObjectFrom(List<Dictionary<string, object>> data);
    }
}
