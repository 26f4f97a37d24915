/*
 * Picks and builds, per item type, a listener that reports property changes of tracked items. On
 * first use of a closed PropertyChangeListener<T>, ChooseFactory tests T against a fixed order of
 * kinds (value type, DataRow, DataRowView, IObservableSource, INotifyCollectionChanged,
 * IBindingList, XContainer, INotifyPropertyChanged) and caches a creator delegate built by
 * reflection over CreateInstance. CreateListener calls that delegate. When no kind matched, it
 * falls back to ListSourceAwareListener or to an event-and-property-set composite, and it wraps
 * every result except ListSourceAwareListener in ListenerWrapper. The non-generic
 * PropertyChangeListener class reaches the same path for a Type known only at runtime and adapts
 * the result to object items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;

namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Provides an abstract base class for listeners of property changes.
    /// </summary>
    public abstract class PropertyChangeListener<T> : IPropertyChangeListener<T>
    {
        /// <inheritdoc/>
        public abstract void StartListening(T item);

        /// <inheritdoc/>
        public abstract void StopListening(T item);

        /// <inheritdoc/>
        public abstract void Clear();

        /// <inheritdoc/>
        public abstract IEnumerable<string> GetListeningProperties();

        /// <inheritdoc/>
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed on another thread between the
        /// null check and the call can't cause a NullReferenceException; subclasses raise their
        /// notifications through here.
        /// </summary>
        internal virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var evt = PropertyChanged;

            if (evt != null)
            {
                evt(sender, e);
            }
        }

        #region factories

        /// <summary>
        /// Shared do-nothing listener; the value-type factory hands out this same instance on every
        /// call rather than a new one.
        /// </summary>
        internal static readonly PropertyChangeListener<T> NullInstance = new NullPropertyChangeListener();

        /// <summary>
        /// Computed once per closed T; CreateListener calls it each time, so each call yields a new
        /// listener except in the value-type case, which returns NullInstance, and the no-match
        /// case, which returns null.
        /// </summary>
        private static readonly Func<PropertyChangeListener<T>> listenerFactory = ChooseFactory();

        private class NullPropertyChangeListener : PropertyChangeListener<T>
        {
            public override void StartListening(T a) { }
            public override void StopListening(T a) { }
            public override void Clear() { }

            public override string ToString()
            {
                return string.Format("PropertyChangeListener<{0}>.Null", typeof(T).Name);
            }
            public override IEnumerable<string> GetListeningProperties()
            {
                return emptyProperties;
            }

            private static readonly string[] emptyProperties = new string[0];
            /// <summary>
            /// Add and remove discard the handler, so subscribers are never retained and never
            /// called.
            /// </summary>
            public override event PropertyChangedEventHandler PropertyChanged
            {
                add { }
                remove { }
            }
        }
        /// <summary>
        /// Checks run in the order written and stop at the first match, so a type that is both
        /// INotifyCollectionChanged and INotifyPropertyChanged gets only the collection listener. A
        /// factory that returns null tells CreateListener that no specialized listener applies.
        /// </summary>
        private static Func<PropertyChangeListener<T>> ChooseFactory()
        {
            if (typeof(T).IsValueType)
            {
                return () => NullInstance;
            }

            var factoryTypes = new List<Type>();

            // we have a DataRow
            if (typeof(DataRow).IsAssignableFrom(typeof(T)))
            {
                factoryTypes.Add(typeof(DataRowPropertyChangeListener<>));
            }
            // we have a DataRowView
            else if (typeof(DataRowView).IsAssignableFrom(typeof(T)))
            {
                factoryTypes.Add(typeof(DataRowViewPropertyChangeListener<>));
            }
            // we have an IObservableSource
            else if (typeof(T).ImplementsInterface(typeof(IObservableSource<>)))
            {
                // This type is already closed, so the Select below skips MakeGenericType for it
                // and only closes CreateInstance.
                factoryTypes.Add(typeof(ObservableSourceListener<,>).MakeGenericType(typeof(T), typeof(T).GetSequenceElementType()));
            }
            // we have a INotifyCollectionChanged
            else if (typeof(T).ImplementsInterface(typeof(INotifyCollectionChanged)))
            {
                factoryTypes.Add(typeof(CollectionChangedListener<,>));
            }
            // we have a IBindingList
            else if (typeof(T).ImplementsInterface(typeof(IBindingList)))
            {
                factoryTypes.Add(typeof(BindingListListener<,>));
            }
            // we have XML
            else if (typeof(System.Xml.Linq.XContainer).IsAssignableFrom(typeof(T)))
            {
                factoryTypes.Add(typeof(XContainerListener<>));
            }
            // we have a INotifyPropertyChanged
            else if (typeof(INotifyPropertyChanged).IsAssignableFrom(typeof(T)))
            {
                factoryTypes.Add(typeof(NotifyPropertyChangedListener<>));
            }
            if (!factoryTypes.Any())
            {
                return () => null;
            }

            // Looked up by name among non-public statics; renaming CreateInstance leaves proto
            // null and makes every later step throw.
            var proto = typeof(PropertyChangeListener<T>).GetMethod("CreateInstance", BindingFlags.Static | BindingFlags.NonPublic);

            var factories = factoryTypes.Select(listenerType =>
            {
                if (listenerType.IsGenericTypeDefinition)
                {
                    // One-parameter listeners are closed over T; two-parameter ones also get the
                    // element type GetSequenceElementType reports, or object when it reports null.
                    var listenerTypeArgs = listenerType.GetGenericArguments().Length == 1
                        ? new[] { typeof(T) }
                        : new[] { typeof(T), typeof(T).GetSequenceElementType() ?? typeof(object) };

                    listenerType = listenerType.MakeGenericType(listenerTypeArgs);
                }

                // MakeGenericMethod enforces the new() constraint, so a listener type without a
                // public parameterless constructor throws here. The delegate binds to
                // Func<PropertyChangeListener<T>> because its return type is a reference type
                // derived from PropertyChangeListener<T>.
                var method = proto.MakeGenericMethod(listenerType);

                var listenerCreator = (Func<PropertyChangeListener<T>>)method.CreateDelegate(typeof(Func<PropertyChangeListener<T>>));

                return listenerCreator;
            }).ToArray();

            // With one factory its delegate is returned as is, without a composite around it.
            if (factories.Length == 1)
            {
                return factories.Single();
            }

            // Each call runs every factory, so every composite owns fresh inner listeners.
            return () => new CompositePropertyChangeListener<T>(factories.Select(f => f()).ToArray());
        }
        internal static T2 CreateInstance<T2>() where T2 : new()
        {
            return new T2();
        }

        #endregion

        #region probing

        /// <summary>
        /// Pairs reflection over &lt;Name&gt;Changed events with PropertySetListener. The event
        /// listener goes into the composite first, so it keeps the names it reports and the second
        /// listener keeps only names the first did not report.
        /// </summary>
        internal static PropertyChangeListener<T2> CreateFallbackListener<T2>()
        {
            var reflectionListener = new EventPropertyChangeListener<T2>();
            var listeningProperties = new HashSet<string>(reflectionListener.GetListeningProperties());

            // When no such events exist, PropertySetListener alone is used, built without a
            // property set.
            if (listeningProperties.Count == 0)
            {
                return new PropertySetListener<T2>();
            }

            var dataContextListener = new PropertySetListener<T2>(listeningProperties);

            return new CompositePropertyChangeListener<T2>(reflectionListener, dataContextListener);
        }

        #endregion

        #region public interface

        /// <summary>
        /// Creates the default <see cref="PropertyChangeListener{T}"/> for the given type.
        /// </summary>
        /// <returns>A default listener instance.</returns>
        public static PropertyChangeListener<T> CreateDefault()
        {
            return CreateListener(true);
        }

        /// <summary>
        /// With allowDynamic true, as CreateDefault passes, the result is an unwrapped
        /// ListSourceAwareListener. With false, as used when that listener asks for per-type
        /// listeners, it never yields another ListSourceAwareListener, which keeps the lookup from
        /// recursing.
        /// </summary>
        internal static PropertyChangeListener<T> CreateListener(bool allowDynamic)
        {
            // try provided facilities
            var res = listenerFactory();

            if (res == null)
            {
                // Fallback to dynamic
                if (allowDynamic)
                {
                    return new ListSourceAwareListener<T>();
                }
                res = CreateFallbackListener<T>();
            }

            // Specialized, NullInstance and fallback listeners all leave through ListenerWrapper.
            return new ListenerWrapper<T>(res);
        }

        #endregion
    }

    /// <summary>
    /// Bridges a runtime Type to the generic CreateListener through reflection.
    /// </summary>
    internal static class PropertyChangeListener
    {
        internal static PropertyChangeListener<object> CreateDefaultLateBound<T>(bool allowDynamic)
        {
            var listener = PropertyChangeListener<T>.CreateListener(allowDynamic);

            // The adapter casts each object item back to T before forwarding it.
            return new LateBoundListenerAdapter<T, object>(listener);
        }

        internal static PropertyChangeListener<object> CreateDefault(Type type, bool allowDynamic)
        {
            // Invoke wraps any exception thrown inside CreateDefaultLateBound in a
            // TargetInvocationException.
            return (PropertyChangeListener<object>)
                _createDefault.MakeGenericMethod(type).Invoke(null, new object[] { allowDynamic });
        }

        /// <summary>
        /// Creates the default <see cref="PropertyChangeListener"/> for the given type.
        /// </summary>
        /// <returns>A default listener instance.</returns>
        public static PropertyChangeListener<object> CreateDefault(Type type)
        {
            return CreateDefault(type, true);
        }

        /// <summary>
        /// Resolved once by name among non-public statics; the method stays an open generic
        /// definition and is closed per call above.
        /// </summary>
        private static MethodInfo _createDefault = typeof(PropertyChangeListener).GetMethod(
            "CreateDefaultLateBound", BindingFlags.Static | BindingFlags.NonPublic);
    }
}
