using System;

namespace C1.LiveLinq
{
    /// <summary>
    /// A transaction that edits made through a view run in.
    /// </summary>
    public interface ITransaction
    {
        /// <summary>Begins a scope of the transaction; disposing the result ends it.</summary>
        IDisposable Scope();
    }
}
