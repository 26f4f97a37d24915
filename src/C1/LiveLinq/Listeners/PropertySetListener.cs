/*
 * Reports value changes of writable properties made through their PropertyDescriptors. The
 * constructor picks the properties once and builds a parallel array of handlers, one per property,
 * each raising PropertyChanged with that property's name and the item as sender. StartListening
 * hooks every handler on an item and records the item in items. StopListening and Clear unhook
 * only items found in that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Hears property values set through their <see cref="PropertyDescriptor"/>s (as data binding does),
    /// through <see cref="PropertyDescriptor.AddValueChanged"/>.
    /// </summary>
    internal class PropertySetListener<T> : PropertyChangeListener<T>
    {
        private readonly PropertyDescriptor[] properties;
        private readonly EventHandler[] handlers;
        private readonly List<T> items = new List<T>();

        /// <summary>
        /// Listens to all the properties of <typeparamref name="T"/>.
        /// </summary>
        public PropertySetListener()
            : this(null)
        {
        }

        /// <summary>
        /// Listens to the given properties of <typeparamref name="T"/> only; null means all.
        /// </summary>
        public PropertySetListener(HashSet<string> propertyNames)
        {
            // Read-only properties are skipped; with a name set, only writable properties whose
            // names are in it are kept, so names that match no property are ignored.
            this.properties = TypeDescriptor.GetProperties(typeof(T)).Cast<PropertyDescriptor>()
                .Where(p => !p.IsReadOnly && (propertyNames == null || propertyNames.Contains(p.Name)))
                .ToArray();
            this.handlers = this.properties
                .Select(p =>
                {
                    // Made once per property, so every notification for that property reuses the
                    // same args.
                    var args = new PropertyChangedEventArgs(p.Name);
                    return new EventHandler((s, e) => OnPropertyChanged(s, args));
                })
                .ToArray();
        }

        public override void StartListening(T item)
        {
            if (item == null)
            {
                return;
            }

            // handlers[i] belongs to properties[i]; both arrays share indexes, since they are
            // built from the same sequence.
            for (int i = 0; i < this.properties.Length; i++)
            {
                this.properties[i].AddValueChanged(item, this.handlers[i]);
            }
            this.items.Add(item);
        }

        public override void StopListening(T item)
        {
            // An item not in the list is left alone; List.Remove drops one occurrence, compared
            // with Equals, and only then are the handlers taken off.
            if (item == null || !this.items.Remove(item))
            {
                return;
            }

            for (int i = 0; i < this.properties.Length; i++)
            {
                this.properties[i].RemoveValueChanged(item, this.handlers[i]);
            }
        }

        public override void Clear()
        {
            // Copied first because StopListening removes from items while the loop runs.
            foreach (var item in this.items.ToArray())
            {
                StopListening(item);
            }
        }

        public override IEnumerable<string> GetListeningProperties()
        {
            return this.properties.Select(p => p.Name);
        }
    }
}
