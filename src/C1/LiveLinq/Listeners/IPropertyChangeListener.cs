using System.Collections.Generic;
using System.ComponentModel;

namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Watches items and reports changes of their properties.
    /// </summary>
    public interface IPropertyChangeListener<T>
    {
        /// <summary>
        /// Starts watching the given item.
        /// </summary>
        void StartListening(T item);

        /// <summary>
        /// Stops watching the given item.
        /// </summary>
        void StopListening(T item);

        /// <summary>
        /// Stops watching all items.
        /// </summary>
        void Clear();

        /// <summary>
        /// Gets the names of the properties whose changes this listener reports.
        /// </summary>
        IEnumerable<string> GetListeningProperties();

        /// <summary>
        /// Occurs when a property of a watched item changes; the sender is the item.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;
    }
}
