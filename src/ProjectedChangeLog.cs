/*
 * Keeps a list of input items and reports changes to it as notifications that carry each item
 * converted through a projection function. CreateChange builds those notifications, RaiseChange
 * also drops the removed entry before forwarding, and ProjectedEnumerator walks the stored items
 * and yields their projected values.
 */
using C1.LiveLinq;
using System;
using System.Collections;
using System.Collections.Generic;

internal class ProjectedChangeLog<TIn, TOut> : ObservableListBase<TIn, SourceChangeEventArgs<TOut>>
	{
	private readonly Func<TIn, TOut> _convert;

	/// <summary>
	/// A reset carries no item, so the shared Reset instance is returned without calling the
	/// converter. Every other change type projects the item and keeps its type and index.
	/// </summary>
	internal override SourceChangeEventArgs<TOut> CreateChange(TIn item, SourceChangeType type, int itemIndex)
		{
		if (type == SourceChangeType.Reset)
			return SourceChangeEventArgs<TOut>.Reset;
		return new SourceChangeEventArgs<TOut>(_convert(item), type, itemIndex);
		}

	public ProjectedChangeLog(Func<TIn, TOut> convert, Action<SourceChangeEventArgs<TOut>> onChange) :
		this(convert, onChange, 4)
		{
		}

	public ProjectedChangeLog(Func<TIn, TOut> convert, Action<SourceChangeEventArgs<TOut>> onChange, int initialCapacity) :
		base(onChange, initialCapacity)
		{
		_convert = convert;
		}

	public new void RaiseChange(SourceChangeEventArgs<TOut> args)
		{
		// For a removal, removes the entry at the change's ordinal without its own notification, so only the
		// notification passed in is raised.
		if (args.ChangeType == SourceChangeType.Remove)
			RemoveAtWithNotify(args.Ordinal, false);
		base.RaiseChange(args);
		}

	public ProjectedEnumerator CreateEnumerator()
		{
		return new ProjectedEnumerator(this);
		}

	public struct ProjectedEnumerator : IEnumerator<TOut>, IDisposable, IEnumerator
		{
		readonly ProjectedChangeLog<TIn, TOut> _owner;
		readonly ObservableListBase<TIn, SourceChangeEventArgs<TOut>>.ListEnumerator _source;
		TOut _current;

		internal ProjectedEnumerator(ProjectedChangeLog<TIn, TOut> owner)
			{
			_owner = owner;
			_source = _owner.GetListEnumerator();
			_current = default(TOut);
			}

		public void Dispose()
			{
			_source.Dispose();
			}

		public bool MoveNext()
			{
			if (!_source.MoveNext())
				return false;
			// The converter runs on each step, so the projected value is computed again for every
			// item visited and is not stored in the log.
			_current = _owner._convert(_source.Current);
			return true;
			}

		public void Reset()
			{
			_source.Reset();
			}

		public TOut Current
			{
			get
				{
				return _current;
				}
			}

		object IEnumerator.Current
			{
			get
				{
				return _current;
				}
			}
		}
	}
