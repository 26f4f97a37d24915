using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// Builds the operators that the optimizer puts on top of a node.
/// </summary>
internal interface IOperatorFactory
{
    IFilterOperator Where(LambdaExpression predicate, OrderMode order);
    IOrderByOperator OrderBy(IList<IKeyComponent> keys);
    IKeyComponent CreateOrderingKey(LambdaExpression keySelector, Order order);
}

/// <summary>
/// A node of a query operator tree.
/// </summary>
internal interface IOperator : IOperatorFactory
{
    OperatorType OpType { get; }
    Type ItemType { get; }
    bool IsOptimized { get; set; }
    bool OrderIsRemoved { get; set; }
}

/// <summary>
/// An operator over one input.
/// </summary>
internal interface IUnaryOperator : IOperator
{
    IOperator Source { get; }
    IUnaryOperator Clone(IOperator source);
}

/// <summary>
/// An operator over two inputs.
/// </summary>
internal interface IBinaryOperator : IOperator
{
    IOperator Left { get; }
    IOperator Right { get; }
    IBinaryOperator Clone(IOperator arg1View, IOperator arg2View);
}

/// <summary>
/// A filter (Where); Order tells which order of the source the filter must keep.
/// </summary>
internal interface IFilterOperator : IUnaryOperator
{
    LambdaExpression Predicate { get; }
    OrderMode Order { get; }
    bool IsOrdered { get; }
    IFilterOperator Clone(IOperator _s, LambdaExpression f);
    IFilterOperator WithOrderBy(OrderMode o);
}

/// <summary>
/// A sort (OrderBy / ThenBy) by the given keys.
/// </summary>
internal interface IOrderByOperator : IUnaryOperator
{
    IList<IKeyComponent> Keys { get; }
}

/// <summary>
/// A join of two inputs whose result may be sorted by the join key.
/// </summary>
internal interface IOrderableOperator : IBinaryOperator
{
    bool IsSorted { get; }
    Order SortOrder { get; }
    LambdaExpression KeySelector { get; }
    LambdaExpression SecondKeySelector { get; }
    LambdaExpression ProjectionSelector { get; }
    IOrderableOperator WithOrder(Order order);
}

/// <summary>
/// A grouping by key components, some of which may be ordered.
/// </summary>
internal interface IKeyedOrderOperator : IUnaryOperator
{
    IList<IKeyComponent> Keys { get; }
    LambdaExpression FirstKeySelector { get; }
    LambdaExpression SecondKeySelector { get; }
    IKeyedOrderOperator Clone(IOperator source, IEnumerable<IKeyComponent> keys, LambdaExpression keyBuilder);
}

/// <summary>
/// An expansion (SelectMany) of each item into a sequence.
/// </summary>
internal interface IKeyedOperator : IUnaryOperator
{
    LambdaExpression Predicate { get; }
    LambdaExpression KeySelector { get; }
}

/// <summary>
/// A projection (Select).
/// </summary>
internal interface IProjectionOperator : IUnaryOperator
{
    LambdaExpression Selector { get; }
}
