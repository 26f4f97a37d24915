using System;
using System.Collections.Generic;
using C1.LiveLinq;
using C1.LiveLinq.Utils;

/// <summary>
/// Helpers used in order to treat a collection of <see cref="ITransaction"/> instances as a single one.
/// <para><code>
/// ITransaction transaction = TransactionHelper.Combine(new[] { collection1.Transaction, collection2.Transaction });
/// using (transaction.Scope())
/// {
///     // Both collections will batch their events until the end of the using block.
/// }
/// </code></para>
/// </summary>
internal class TransactionHelper
{
    /// <summary>
    /// Returns a new <see cref="ITransaction"/> that groups another set of <see cref="ITransaction"/>
    /// instances as a single one.
    /// </summary>
    /// <param name="transactions">The set of <see cref="ITransaction"/> instances.</param>
    internal static ITransaction Combine(IEnumerable<ITransaction> transactions)
    {
        return new CompositeTransaction(transactions);
    }

    /// <summary>
    /// Wraps an action with a transaction.
    /// </summary>
    /// <param name="action">The action to encapsulate in a transaction scope.</param> 
    /// <param name="transaction">The transaction.</param> 
    /// <returns>The wrapped action.</returns>
    internal static Action WrapInScope(Action action, ITransaction transaction)
    {
        // The action and the transaction are captured in locals so the delegate keeps exactly the
        // values passed in.
        ITransaction scope = transaction;
        Action a = action;
        // A null action gives a null result, not a delegate that does nothing.
        return (a != null) ? (Action)delegate()
        {
            using (scope.Scope())
                a();
        }
        : null;
    }

    /// <summary>
    /// Implements a composite <see cref="ITransaction"/>.
    /// </summary>
    private class CompositeTransaction : ITransaction
    {
        /// <summary>
        /// The sequence is enumerated again each time Scope is called, so a lazy sequence produces
        /// fresh transactions each time.
        /// </summary>
        private readonly IEnumerable<ITransaction> tnxs;
        /// <summary>
        /// Initializes a new instance of the <see cref="CompositeTransaction"/> class.
        /// </summary>
        /// <param name="tnxs">The set of <see cref="ITransaction"/> instances.</param>
        public CompositeTransaction(IEnumerable<ITransaction> tnxs)
        {
            this.tnxs = tnxs;
        }

        /// <summary>
        /// Begins the scope of every grouped transaction.
        /// <para><code>
        /// using (collection.Transaction.Scope())
        /// {
        ///     collection.AddRange(numbersToAdd);
        /// }
        /// </code></para>
        /// </summary>
        /// <returns>An <see cref="IDisposable"/> that will complete the transaction.</returns>
        public IDisposable Scope()
        {
            List<IDisposable> scopes = new List<IDisposable>();
            // If a Scope call throws, the scopes opened before it are not disposed.
            foreach (ITransaction t in tnxs)
            {
                IDisposable scope = t.Scope();
                // A null scope is skipped so that disposing does not fail on it.
                if (scope != null)
                    scopes.Add(scope);
            }
            return Disposable.Create(delegate()
            {
                // Scopes are disposed in the order they were opened, not in reverse.
                foreach (IDisposable disposable in scopes)
                    disposable.Dispose();
            });
        }

        /// <summary>
        /// The composite supports only Scope; asking for its state, or calling Commit, Rollback or
        /// Dispose, throws NotSupportedException.
        /// </summary>
        public TransactionState State
        {
            get { throw new NotSupportedException(); }
        }

        public void Commit()
        {
            throw new NotSupportedException();
        }

        public void Rollback()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            throw new NotSupportedException();
        }

        public bool HasChanges
        {
            get { throw new NotSupportedException(); }
        }
    }
}
