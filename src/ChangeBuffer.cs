using System;

using C1.LiveLinq;

/// <summary>
/// Folds the changes made during a batch into one notice: nothing, a single Modify when every
/// change was a Modify of the same item, or a full Reset for anything else.
/// </summary>
internal class ChangeBuffer<T>
{
	// Called with the accumulated change when the batch is flushed.
	private readonly Action<SourceChangeEventArgs<T>> onChanged;

	// Whether there are any changes to report.
	private ChangeState modifications;

	// Any single possible change to be reported.
	private SourceChangeEventArgs<T> change;

	// Number of pending BeginUpdate calls.
	private int updatesCount;

	// Whether the accumulated changes are currently being reported.
	private bool inEndUpdate;
	
	public ChangeBuffer(Action<SourceChangeEventArgs<T>> onChanged)
	{
		// While the callback runs, inEndUpdate stays set, so IsDeferred reads false. Changes that
		// handlers raise during a flush are then reported directly instead of going back into this
		// buffer.
		this.onChanged = e => ExecuteCallback(onChanged, e);
	}

	private static SourceChangeEventArgs<T> BoxDrawingEvent(SourceChangeEventArgs<T> args)
	{
		return args;
	}

	private void ExecuteCallback(Action<SourceChangeEventArgs<T>> callback, SourceChangeEventArgs<T> e)
	{
		this.inEndUpdate = true;

		try
		{
			callback(e);
		}
		finally
		{
			this.inEndUpdate = false;
		}
	}

	/// <summary>
	/// Reports the given change event.
	/// </summary>
	/// <param name="e">
	/// An event to report.
	/// </param>
	public void Apply(SourceChangeEventArgs<T> e)
	{
		switch (this.modifications)
		{
			case ChangeState.Idle:
				// Only a Modify can stay a single notice. A first Add or Remove goes straight to a
				// Reset, because positions may have shifted.
				if (e.ChangeType == SourceChangeType.Modify)
				{
					this.modifications = ChangeState.Pending;
					this.change = BoxDrawingEvent(e);
				}
				else
				{
					this.modifications = ChangeState.Suppressed;
				}

				break;
			case ChangeState.Pending:
				// A repeat Modify of the same item still fits one notice. Any other change forces
				// a Reset, for example a Modify of a second item.
				if (e.ChangeType == this.change.ChangeType && Equals(this.change.Item, e.Item))
				{
					break;
				}

				this.modifications = ChangeState.Suppressed;

				break;
			case ChangeState.Suppressed:
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Raises pending event for the size of batch that has been accumulated.
	/// </summary>
	public void Flush()
	{
		switch (this.modifications)
		{
			case ChangeState.Pending:
				this.onChanged(this.change);
				this.change = null;
				this.modifications = ChangeState.Idle;
				break;
			case ChangeState.Suppressed:
				this.onChanged(SourceChangeEventArgs<T>.Reset);
				this.modifications = ChangeState.Idle;
				break;
			case ChangeState.Idle:
				this.modifications = ChangeState.Idle;
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// The object is in batch mode if BeginUpdate but not yet EndUpdate, and nobody's trying to report an update.
	/// </summary>
	public bool IsDeferred
	{
		get
		{
			return this.updatesCount > 0 && !this.inEndUpdate;
		}
	}

	public static ChangeBuffer<T> operator ++(ChangeBuffer<T> update)
	{
		update.updatesCount++;
		return update;
	}

	public static ChangeBuffer<T> operator --(ChangeBuffer<T> update)
	{
		// Only the outermost EndUpdate flushes. Nested Begin/End pairs just move the count.
		update.updatesCount--;

		if (update.updatesCount == 0)
		{
			update.Flush();
		}

		return update;
	}

	// What to report when batching.
	private enum ChangeState
	{
		// Report nothing.
		Idle,
		
		// Report single modification.
		Pending,
		
		// Report full reset.
		Suppressed
	}
}
