using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// A property descriptor that creates the listener for changes of its values and tells whether it is public.
    /// </summary>
    internal interface IListenerFactory
    {
        bool IsPublic { get; }

        PropertyChangeListener<object> CreateListener();
    }
}
