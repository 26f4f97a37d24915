/*
 * Dispatches on an operator's OpType to one virtual handler per kind, passing a context value of
 * type T0 through and returning a T1. Visit casts the operator with "as" to the interface that
 * kind is expected to implement, so an operator lacking that interface reaches its handler as
 * null. Every handler falls back to VisitDefault, which throws NotSupportedException. Subclasses
 * therefore override only the kinds they handle, plus VisitDefault to change the fallback. An
 * OpType outside the listed cases throws ArgumentOutOfRangeException.
 */
using System;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// Class that defines functions for dispatching on 
/// the type of an operator in a query operator tree.
/// </summary>
class OperatorVisitor<T0, T1>
{
    protected virtual T1 VisitDefault(IOperator a, T0 b)
    {
        // Reached by any kind a subclass does not override. OperatorRewriter replaces it to return
        // the operator unchanged instead of throwing.
        throw new NotSupportedException();
    }

    protected virtual T1 Visit(IOperator a, T0 b)
    {
        switch (a.OpType)
        {
            case OperatorType.Relation:
                // Relation and Other operators reach their handlers uncast.
                return this.VisitRelation(a, b);
            case OperatorType.Selection:
                return this.VisitSelection(a as IFilterOperator, b);
            case OperatorType.Projection:
                return this.VisitProjection(a as IProjectionOperator, b);
            case OperatorType.Join:
                // Join and GroupJoin share IOrderableOperator, while CartesianProduct arrives as
                // IExpressionSource.
                return this.VisitJoin(a as IOrderableOperator, b);
            case OperatorType.CartesianProduct:
                return this.VisitCartesianProduct(a as IExpressionSource, b);
            case OperatorType.Expansion:
                return this.VisitExpansion(a as IKeyedOperator, b);
            case OperatorType.Ordering:
                return this.VisitOrdering(a as IOrderByOperator, b);
            case OperatorType.Grouping:
                return this.VisitGrouping(a as IKeyedOrderOperator, b);
            case OperatorType.GroupJoin:
                return this.VisitGroupJoin(a as IOrderableOperator, b);
            case OperatorType.Aggregation:
                return this.VisitAggregation(a as IUnaryOperator, b);
            case OperatorType.Concat:
                return this.VisitConcat(a as IBinaryOperator, b);
            case OperatorType.Union:
                return this.VisitUnion(a as IBinaryOperator, b);
            case OperatorType.Other:
                return this.VisitOther(a, b);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    protected virtual T1 VisitUnion(IBinaryOperator a, T0 b)
    {
        // Each default forwards the operator, typed as its interface, to VisitDefault together
        // with the unchanged context.
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitConcat(IBinaryOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitAggregation(IUnaryOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitGrouping(IKeyedOrderOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitOrdering(IOrderByOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitExpansion(IKeyedOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitGroupJoin(IOrderableOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitSelection(IFilterOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitRelation(IOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitCartesianProduct(IExpressionSource a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitJoin(IOrderableOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitProjection(IProjectionOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    protected virtual T1 VisitOther(IOperator a, T0 b)
    {
        return VisitDefault(a, b);
    }

    public OperatorVisitor()
    {
    }
}
