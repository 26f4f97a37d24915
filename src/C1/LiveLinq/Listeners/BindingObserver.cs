using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Use this class to subscribe to notifications from a <see cref="DependencyProperty"/> using
    /// a <see cref="Binding"/>. Dispose the observer to stop listening.
    /// </summary>
    /// <remarks>
    /// WPF doesn't allow direct subscription to property changes. This observer class can be used
    /// to subscribe via a <see cref="Binding"/> with an implicit conversion to type <c>object</c>.
    /// </remarks>
    /// <example>
    /// <code lang="cs">
    /// var observer = new BindingObserver(new Binding("ActualWidth") { Source = _element });
    /// observer.Changed += (sender, e) => Console.WriteLine("New width: " + observer.Value);
    /// observer.Dispose();
    /// </code>
    /// </example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class BindingObserver : DependencyObject, IDisposable
    {
        /// <summary>
        /// Occurs when the value of the bound source is changed.
        /// </summary>
        public event EventHandler Changed = (s, e) => { };

        /// <summary>
        /// Set before the value is cleared, so the change raised by ClearValue in Dispose does not
        /// reach subscribers.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Gets or sets the observed value.
        /// </summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Value"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value",
            typeof(object), typeof(BindingObserver), new PropertyMetadata(OnValuePropertyChanged));

        /// <summary>
        /// Initializes with the given <paramref name="binding"/> to observe.
        /// </summary>
        /// <param name="binding">The binding to observe.</param>
        public BindingObserver(Binding binding)
        {
            // Binding the Value property is what drives OnValuePropertyChanged; a binding that
            // resolves at once may raise Changed here, before any handler is attached by the
            // caller.
            BindingOperations.SetBinding(this, ValueProperty, binding);
        }

        /// <summary>
        /// Releases all observation related resources.
        /// </summary>
        public void Dispose()
        {
            // Must come before ClearValue: clearing resets Value to its default and would
            // otherwise fire Changed one last time.
            _disposed = true;
            // Removing the local value also removes the binding, so later source changes no longer
            // reach this observer.
            ClearValue(ValueProperty);
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var observer = d as BindingObserver;

            // The callback is static and shared by every instance, so it must find the observer
            // from the sender and drop calls after disposal.
            if (observer != null && !observer._disposed)
            {
                observer.Changed(observer, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="BindingObserver"/> class with the specified parameters.
        /// </summary>
        /// <typeparam name="T">The type of data to observe.</typeparam>
        /// <param name="source">Object to observe a property on.</param>
        /// <param name="propertyPath">Property path of the observation.</param>
        /// <param name="onNext">The action to execute with each emitted value.</param>
        /// <returns>A <see cref="BindingObserver"/> instance that has to be disposed to unsubscribe.</returns>
        public static BindingObserver Subscribe<T>(DependencyObject source, string propertyPath, Action<T> onNext)
        {
            return Subscribe(new Binding(propertyPath) { Source = source }, onNext);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="BindingObserver"/> class with the specified parameters.
        /// </summary>
        /// <typeparam name="T">The type of data to observe.</typeparam>
        /// <param name="binding">The observation binding.</param>
        /// <param name="onNext">The action to execute with each emitted value.</param>
        /// <returns>A <see cref="BindingObserver"/> instance that has to be disposed to unsubscribe.</returns>
        public static BindingObserver Subscribe<T>(Binding binding, Action<T> onNext)
        {
            var observer = new BindingObserver(binding);

            // The cast runs on each change; a value of another type, or null when T is a value
            // type, throws inside the change callback.
            observer.Changed += (sender, args) => onNext((T)observer.Value);

            return observer;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="BindingObserver"/> class with the specified parameters.
        /// </summary>
        /// <param name="source">Object to observe a property on.</param>
        /// <param name="propertyPath">Property path of the observation.</param>
        /// <param name="onChanged">The action to execute whenever the value changes.</param>
        /// <returns>A <see cref="BindingObserver"/> instance that has to be disposed to unsubscribe.</returns>
        public static BindingObserver Subscribe(DependencyObject source, string propertyPath, Action onChanged)
        {
            return Subscribe(new Binding(propertyPath) { Source = source }, onChanged);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="BindingObserver"/> class with the specified parameters.
        /// </summary>
        /// <param name="binding">The observation binding.</param>
        /// <param name="onChanged">The action to execute whenever the value changes.</param>
        /// <returns>A <see cref="BindingObserver"/> instance that has to be disposed to unsubscribe.</returns>
        public static BindingObserver Subscribe(Binding binding, Action onChanged)
        {
            var observer = new BindingObserver(binding);

            observer.Changed += (sender, args) => onChanged();

            return observer;
        }
    }
}
