namespace C1.LiveLinq.LiveViews
{
	/// <summary>Handles a change raised by a <see cref="WeakChangeEvent{TEventData}"/>.</summary>
	public delegate void ChangeHandler<TEventData>(object sender, TEventData data);
}
