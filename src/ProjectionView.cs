/*
 * Base for views that map each source row to one result row through a UnaryTransformation; the
 * constructor makes this view the transformation's owner. Result rows pair the source row with its
 * transformed value, and row updates are handed to the transformation. New items are made by
 * asking the source for an item and transforming it. The transformation's expression is exposed as
 * the projection selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Optimization.LogicalOperators;

internal abstract class ProjectionView<TSource, TResult> : UnaryView<TSource, TResult>, IProjectionOperator, IUnaryOperator, IOperator, IOperatorFactory
{
	internal readonly UnaryTransformation<TSource, TResult> transformation;
	
	public abstract void Refresh();

	public override C1.LiveLinq.LiveViews.Transformation.Transformation<TResult> Transformation { get { return transformation; } }

	public override OperatorType OpType { get { return OperatorType.Projection; } }

	internal override bool ProducesNewRows { get { return true; } }
	
	protected ProjectionView(UnaryViewArguments<TSource> arguments, UnaryTransformation<TSource, TResult> transformation) : base(arguments) {
		this.transformation = transformation;
		this.transformation.Owner = this;
	}
	
	protected void UpdateRow(NestedViewRow<TSource, TResult> row, int ordinal, bool findNewValue) {
		transformation.UpdateRow(row, ordinal, findNewValue);
	}
	
	/// <summary>
	/// A non-live query that passes the source items through the transformation delegate.
	/// </summary>
	protected override IEnumerable<TResult> CreateQuery() {
		return Source.View.AsItems().Select(transformation.AsDelegate());
	}

	protected virtual NestedViewRow<TSource, TResult> CreateResultRow2(ViewRow<TSource> sourceRow, TResult value) {
		return new NestedViewRow<TSource, TResult>(sourceRow, value, this);
	}
	
	protected NestedViewRow<TSource, TResult> TransformRow(ViewRow<TSource> sourceRow) {
		return CreateResultRow2(sourceRow, transformation.Transform(sourceRow.Item));
	}
	
	public override Func<TResult> CreateNewItem {
		get { 
			// With no creator in the source, the base behaviour applies.
			if(Source.View.CreateNewItem == null)
				return base.CreateNewItem;
			 
			return CreateNewItemImpl;
		}
	}
	
	TResult CreateNewItemImpl() {
		// The source creator is read again at call time; if it is null by then, the call throws
		// instead of returning a value.
		if(Source.View.CreateNewItem == null)
			throw new InvalidOperationException(EMCommon.CreateNew_IsDirty);
		
		return transformation.Transform(Source.View.CreateNewItem());
	}

	LambdaExpression IProjectionOperator.Selector { get { return transformation.Function.Expression; } }
}
