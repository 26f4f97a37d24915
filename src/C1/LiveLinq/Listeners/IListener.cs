namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Watches a set of items: each item is watched from <see cref="StartListening"/> until
    /// <see cref="StopListening"/> or <see cref="Clear"/>.
    /// </summary>
    internal interface IListener<T>
    {
        void StartListening(T item);

        void StopListening(T item);

        void Clear();
    }
}
