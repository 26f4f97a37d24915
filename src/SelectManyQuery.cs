/*
 * Flattens a source: for each element, every item of its collection is combined with that element
 * through the result selector. For the optimizer, the collection selector is exposed as the keyed
 * Predicate and the result selector as KeySelector. The order is derived lazily from the input's
 * order, mapped back through the inverse of the result selector's first argument.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization.LogicalOperators;

internal sealed class SelectManyQuery<TSRC, TCollection, TResultType>
    : SourcedQuery<TResultType, TSRC>, IKeyedOperator, IUnaryOperator, IOperator, IOperatorFactory
{
    private OrderSpec<TResultType> _order;
    private bool _orderCalculated;

    public Function<TSRC, IEnumerable<TCollection>> CollectionSelector { get; private set; }

    public Function<TSRC, TCollection, TResultType> ResultSelector { get; private set; }

    LambdaExpression IKeyedOperator.Predicate
    {
        get
        {
            return CollectionSelector.Expression;
        }
    }

    LambdaExpression IKeyedOperator.KeySelector
    {
        get
        {
            return ResultSelector.Expression;
        }
    }

    public SelectManyQuery(SourceBase<TSRC> source, Function<TSRC, IEnumerable<TCollection>> collectionSelector, Function<TSRC, TCollection, TResultType> resultSelector)
        : base(OperatorType.Expansion, source)
    {
        Argument.NotNull(collectionSelector, "collectionSelector");
        Argument.NotNull(resultSelector, "resultSelector");
        this.CollectionSelector = collectionSelector;
        this.ResultSelector = resultSelector;
    }

    public SelectManyQuery(IEnumerable<TSRC> source, Expression<Func<TSRC, IEnumerable<TCollection>>> collectionSelector, Expression<Func<TSRC, TCollection, TResultType>> resultSelector)
        : base(OperatorType.Expansion, IndexedQueryExtensions.ToIndexableSequence<TSRC>(source))
    {
        Argument.NotNull(collectionSelector, "collectionSelector");
        Argument.NotNull(resultSelector, "resultSelector");
        this.CollectionSelector = new Function<TSRC, IEnumerable<TCollection>>(collectionSelector);
        this.ResultSelector = new Function<TSRC, TCollection, TResultType>(resultSelector);
    }

    /// <summary>
    /// Selectors are compiled once for each enumeration. For a source [a, b] where a gives [1, 2]
    /// and b gives an empty collection, the output is rs(a,1), rs(a,2); b contributes nothing.
    /// </summary>
    public override IEnumerator<TResultType> GetEnumerator()
    {
        var cs = CollectionSelector.AsDelegate();
        var rs = ResultSelector.AsDelegate();
        foreach (TSRC src in Input)
            foreach (var collItem in cs(src))
                yield return rs(src, collItem);
    }

    /// <summary>
    /// The new query takes the new source and keeps the same two selectors.
    /// </summary>
    protected override SourceBase<TResultType> Clone(SourceBase<TSRC> newSource)
    {
        Argument.NotNull(newSource, "newSource");
        return new SelectManyQuery<TSRC, TCollection, TResultType>(newSource, CollectionSelector, ResultSelector);
    }

    /// <summary>
    /// Computed once and cached, even when null. It stays null when the input has no order; later
    /// changes to the input's order are not picked up.
    /// </summary>
    public override OrderSpec<TResultType> Order
    {
        get
        {
            if (!_orderCalculated)
            {
                if (Input.Order != null)
                    _order = Input.Order.Project<TResultType>(ResultSelector.InvertFirst());
                _orderCalculated = true;
            }
            return _order;
        }
    }
}
