using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// Serves as inner bits of #Join implementation.
/// </summary>
/// <remarks>This type should be regarded as implementation details only and is
/// therefore not part of the public API.</remarks>
internal class CartesianQuery<TLeft, TRight, TResultElement>
    : SourceBase<TResultElement>, IExpressionSource, IBinaryOperator, IOperator, IOperatorFactory
{
    /// <summary>
    /// The inverses are computed lazily; the separate flags record that inversion was tried,
    /// because a null result is a valid outcome and must not trigger another inversion.
    /// </summary>
    private Function<TResultElement, TLeft> _invLeftSelector;
    private bool _invertedLeftSelectorCreated;

    private Function<TResultElement, TRight> _invRightSelector;
    private bool _invertedRightSelectorCreated;

    public SourceBase<TLeft> Outer { get; private set; }

    IOperator IBinaryOperator.Left
    {
        get
        {
            return Outer;
        }
    }

    public SourceBase<TRight> Inner { get; private set; }

    IOperator IBinaryOperator.Right
    {
        get
        {
            return Inner;
        }
    }

    public Function<TLeft, TRight, TResultElement> ResultSelector { get; private set; }

    LambdaExpression IExpressionSource.Lambda
    {
        get
        {
            return ResultSelector.Expression;
        }
    }

    bool IExpressionSource.IsConstant
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Maps a result element back to its left element when the result selector can be inverted on
    /// argument 0; otherwise null.
    /// </summary>
    internal Function<TResultElement, TLeft> OuterInverse
    {
        get
        {
            if (!_invertedLeftSelectorCreated)
            {
                var ie = (Expression<Func<TResultElement, TLeft>>)Lambda.Invert(ResultSelector.Expression, 0);
                if (ie != null)
                    _invLeftSelector = new Function<TResultElement, TLeft>(ie);
                _invertedLeftSelectorCreated = true;
            }
            return _invLeftSelector;
        }
    }

    internal Function<TResultElement, TRight> InnerInverse
    {
        get
        {
            if (!_invertedRightSelectorCreated)
            {
                var ie = (Expression<Func<TResultElement, TRight>>)Lambda.Invert(ResultSelector.Expression, 1);
                if (ie != null)
                    _invRightSelector = new Function<TResultElement, TRight>(ie);
                _invertedRightSelectorCreated = true;
            }
            return _invRightSelector;
        }
    }

    ///<summary>
    /// Creates a new instance of CartesianQuery.
    ///</summary>
    ///<param name="left">The left data source.</param>
    ///<param name="right">The right data source.</param>
    ///<param name="resultSelector">The selector, creating a result element from a
    /// (left, right) pair.</param>
    public CartesianQuery(SourceBase<TLeft> left, SourceBase<TRight> right, Function<TLeft, TRight, TResultElement> resultSelector)
        : base(OperatorType.CartesianProduct)
    {
        this.ResultSelector = resultSelector;

        this.Outer = left;
        this.Inner = right;
    }

    ///<summary>
    /// Creates a new instance of CartesianQuery.
    ///</summary>
    ///<param name="left">The left data source.</param>
    ///<param name="right">The right data source.</param>
    ///<param name="resultSelector">The selector, creating a result element from a
    /// (left, right) pair.</param>
    public CartesianQuery(
        IEnumerable<TLeft> left,
        IEnumerable<TRight> right,
        Expression<Func<TLeft, TRight, TResultElement>> resultSelector)
        : base(OperatorType.CartesianProduct)
    {
        this.ResultSelector = new Function<TLeft, TRight, TResultElement>(resultSelector);

        this.Outer = IndexedQueryExtensions.ToIndexableSequence<TLeft>(left);
        this.Inner = IndexedQueryExtensions.ToIndexableSequence<TRight>(right);
    }

    /// <summary>
    /// Nested loop: every outer item is paired with every inner item, so 3 outer by 4 inner items
    /// yield 12 results, and an empty side yields none.
    /// </summary>
    public override IEnumerator<TResultElement> GetEnumerator()
    {
        var cp = ResultSelector.AsDelegate();
        // The inner side is enumerated once per outer item, so it is cached when it is a query
        // rather than re-run each time.
        var innerEnumerable = Sequence.CacheIfQuery<TRight>(Inner);
        foreach (var l in Outer)
            foreach (var r in innerEnumerable)
                yield return cp(l, r);
    }

    public IBinaryOperator Clone(IOperator newLeft, IOperator newRight)
    {
        // Returns the same instance when both inputs are unchanged, letting callers detect that
        // nothing was rewritten by reference comparison.
        if ((object)this.Outer == newLeft && (object)this.Inner == newRight)
            return this;
        else
            return new CartesianQuery<TLeft, TRight, TResultElement>(
                newLeft as SourceBase<TLeft>,
                newRight as SourceBase<TRight>,
                this.ResultSelector);
    }

    /// <summary>
    /// Produces an equivalent product with sides exchanged; the selector is swapped so each result
    /// element stays the same.
    /// </summary>
    IExpressionSource IExpressionSource.Simplify()
    {
        return new CartesianQuery<TRight, TLeft, TResultElement>(Inner, Outer, this.ResultSelector.Swap());
    }
}
