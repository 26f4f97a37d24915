using System;
using System.ComponentModel;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// Represents the aggregation over the source view
/// </summary>
/// <typeparam name="TSource">Type of items in the source view</typeparam>
/// <typeparam name="TAggregated">Type of the aggregated result</typeparam>
internal abstract class AggregationViewBase<TSource, TAggregated> : UnaryView<TSource, TAggregated>, IConvertibleValue<TAggregated>, IValueProvider
{
	Func<Object, TAggregated> _deserializer;
	Object _result;

	#region Construction

	/// <summary>
	/// Initializes a new instance of the <see cref="AggregationViewBase&lt;TSource, TAggregated&gt;"/> class.
	/// </summary>
	/// <param name="args">arguments.</param>
	protected AggregationViewBase(ViewArgument<TSource> args) : base(new UnaryViewArguments<TSource> { Source = args }) { }

    /// <summary>
    /// Creates the wrapper for this view implementation.
    /// </summary>
    /// <returns>the wrapper.</returns>
    public override View<TAggregated> CreateWrapper()
	{
		return new C1.LiveLinq.LiveViews.AggregationView<TSource, TAggregated>(this);
	}
	internal C1.LiveLinq.LiveViews.AggregationView<TSource, TAggregated> Wrapper { get { return (C1.LiveLinq.LiveViews.AggregationView<TSource, TAggregated>)base.Wrapper; } }

	#endregion

	#region Implementation

	#region Rebuild

	internal override bool ProducesNewRows
	{
		get { return true; }
	}
	#endregion

	public Func<object, TAggregated> Converter
	{
		get { return _deserializer; }
		set { _deserializer = value; }
	}

	public object RawValue
	{
		get { return _result; }
		set { _result = value; }
	}

	/// <summary>
	/// Gets the value.
	/// </summary>
	/// <value>value.</value>
	public TAggregated Value { get { return GetValue(); } }
	object IValueProvider.Value { get { return Value; } }
	#endregion

	#region Defaults

	protected override PropertyDescriptorCollection CreateItemPropertyCollection()
	{
		var properties = new PropertyDescriptor[]
		{				
			new SelfPropertyDescriptor(typeof(TAggregated), "Value"),
		};
		return new PropertyDescriptorCollection(properties);
	}

	public override OperatorType OpType
	{
		get { return OperatorType.Aggregation; }
	}
	#endregion

	#region UnaryView<TSource, TAggregated> Members

	/// <summary>
	/// Aggregations cannot be update targets. Otherwise it delegates to the abstract Clone that
	/// takes the ViewArgument.
	/// </summary>
	protected override UnaryView<TSource, TAggregated> Clone(UnaryViewArguments<TSource> args)
	{
		if (args.IsUpdateTarget)
			throw new InvalidOperationException(EMLiveViews.AggregationView_CantBeUpdateTarget);

		return Clone(args.Source);
	}
	#endregion
	#region ViewImpl Members

	internal override ViewImpl UpdateTarget
	{
		get { return null; }
	}

	#endregion

    /// <summary>
    /// Value calls this with allowExceptions set to true.
    /// </summary>
    public abstract TAggregated GetValue(Boolean allowExceptions = true);

	protected abstract UnaryView<TSource, TAggregated> Clone(ViewArgument<TSource> args);

    internal override bool MarkRowsAsDetachedBeforeRebuild
    {
        get { return false; }
    }
}
