/*
 * Wraps a System.Transactions TransactionScope, so provider connections opened with Enlist=true on
 * this thread join one ambient transaction. Commit marks it complete, and Dispose ends it.
 */
using System;
using System.Transactions;

namespace Styx.Data
{
    internal sealed class SqlTransactionScope : StyxTransaction
    {
        [ThreadStatic()]
        private TransactionScope _transactionScope = null;

        public SqlTransactionScope() :base()
        {
            _transactionScope = new TransactionScope();
        }
        public SqlTransactionScope(TransactionOption transactionOption) :base()
        {
            // Converts by member name, so an option whose name TransactionScopeOption lacks makes
            // Enum.Parse throw ArgumentException.
            TransactionScopeOption transactionScopeOption = (TransactionScopeOption)Enum.Parse(typeof(TransactionScopeOption), transactionOption.ToString());
            _transactionScope = new TransactionScope(transactionScopeOption);
        }
        public override void Dispose()
        {
            if (_transactionScope != null)
            {
                _transactionScope.Dispose();
                _transactionScope = null;
            }
            // Clears the thread slot only if it still holds this scope, so a newer scope is kept.
            if (MsSqlDataProvider._transaction == this)
            {
                MsSqlDataProvider._transaction = null;
            }
        }
        public override void Commit()
        {
            if (_transactionScope != null)
            {
                _transactionScope.Complete();
            }
        }
    }
}
