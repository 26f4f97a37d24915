using System.Collections.Generic;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Listener that hands subscriptions to an inner listener and raises the inner listener's
	/// notifications as its own.
	/// </summary>
	internal sealed class ForwardingPropertyChangeListener<T> : PropertyChangeListener<T>
	{
		private readonly PropertyChangeListener<T> _inner;

		internal ForwardingPropertyChangeListener(PropertyChangeListener<T> inner)
		{
			_inner = inner;
			_inner.PropertyChanged += OnPropertyChanged;
		}

		public override void StartListening(T item)
		{
			_inner.StartListening(item);
		}

		public override void StopListening(T item)
		{
			_inner.StopListening(item);
		}

		public override void Clear()
		{
			_inner.Clear();
		}

		public override IEnumerable<string> GetListeningProperties()
		{
			return _inner.GetListeningProperties();
		}
	}
}
