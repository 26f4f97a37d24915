namespace C1.LiveLinq.Utils
{
    /// <summary>
    /// The state of a transaction.
    /// </summary>
    internal enum TransactionState
    {
    }
}
