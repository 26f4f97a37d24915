namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Live aggregate over a source view: a view of a single row whose <see cref="Value"/> follows
	/// the items of the source.
	/// </summary>
	/// <typeparam name="TSource">Type of the items of the source view.</typeparam>
	/// <typeparam name="TResult">Type of the aggregated value.</typeparam>
	public class AggregationView<TSource, TResult> : View<TResult>
	{
		bool valueChangeHooked;

		internal AggregationView(AggregationViewBase<TSource, TResult> impl)
			: base(impl)
		{
		}

		/// <summary>
		/// Gets the current value of the aggregate; reading it brings the aggregate up to date.
		/// </summary>
		public TResult Value
		{
			get { return ((AggregationViewBase<TSource, TResult>)RootOp).Value; }
		}

		/// <summary>
		/// Besides the row handlers, a change of the single row is reported as a change of
		/// <see cref="Value"/> to PropertyChanged listeners. A replaced value arrives as a Remove
		/// followed by an Add, so the Remove half is not reported.
		/// </summary>
		internal override void AttachRowHandlers(bool listenToPropertyChanged)
		{
			base.AttachRowHandlers(listenToPropertyChanged);
			if (!valueChangeHooked)
			{
				valueChangeHooked = true;
				Changed += (sender, e) =>
				{
					if (e.ChangeType != SourceChangeType.Remove)
						OnPropertyChanged("Value");
				};
			}
		}
	}
}
