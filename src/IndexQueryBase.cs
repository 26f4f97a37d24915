/*
 * Base for filters answered through an index candidate. It holds the candidate and the order the
 * caller requested, and subclasses supply GetIndexQuery, whose result drives both enumeration and
 * the reported Order. It also derives sub-plans by registering a predicate as a subindex of the
 * candidate's definition, and it decides which order two merged queries can keep.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

/// <summary>
/// Base class for filters that are answered through an index.
/// </summary>
internal abstract class IndexQueryBase<T0> : FilterSource<T0>
{
    public readonly IndexCandidate<T0> IndexSource;
    public readonly C1.LiveLinq.Order RequestedOrder;

    public abstract Type KeyType { get; }

    public abstract IndexQuery<T0> GetIndexQuery();

    public abstract IEnumerator<T0> Enumerate(IndexQueryBase<T0> other);

    public Expression KeyBody
    {
        get { return IndexSource.definition.KeySelector.Body; }
    }

    public override OrderSpec<T0> Order
    {
        // Reading Order runs GetIndexQuery, which in a subclass may perform an index lookup.
        get { return this.GetIndexQuery().Order; }
    }

    protected C1.LiveLinq.Order CompareOrder(IndexQueryBase<T0> other)
    {
        // Example: this plan requested Ascending and other requested Descending, giving Unordered.
        // Equal requests keep that order.
        return this.ClampOrder(other.RequestedOrder);
    }

    protected C1.LiveLinq.Order ClampOrder(C1.LiveLinq.Order order)
    {
        if (order != RequestedOrder)
            return C1.LiveLinq.Order.Unordered;

        return order;
    }

    protected IndexQueryBase(IndexCandidate<T0> source, C1.LiveLinq.Order order)
    {
        IndexSource = source;
        RequestedOrder = order;
    }

    public override IEnumerator<T0> GetEnumerator()
    {
        return this.GetIndexQuery().GetEnumerator();
    }

    protected sealed override IndexCandidate<T0> CreatePlan(LambdaExpression predicate, bool temporary)
    {
        bool isTemporary = temporary;
        // FindOrCreate may change isTemporary, and the candidate records that value.
        Subindex<T0> def = IndexSource.definition.Subindexes.FindOrCreate(predicate, ref isTemporary);

        // FindOrCreate produced no subindex for this predicate, so the empty candidate is
        // returned.
        if (def == null)
            return IndexCandidate<T0>.Empty;

        // The scanner is built only when the candidate calls the delegate, from whatever
        // GetIndexQuery returns at that moment.
        return new IndexCandidate<T0>(new Func<IIndexScanner<T0>>(() => this.GetIndexQuery().Subindex(def)), def, this, isTemporary, IndexSource.definition.Subindexes);
    }

    public override void Refresh()
    {
        IndexCandidate<T0> source = IndexSource;
        source.Release();
    }

    protected Function<T0, bool> CreateFunction(Expression body)
    {
        // Bound to the key selector's own parameter, so bodies built from KeyBody resolve against
        // the item passed to the delegate.
        return new Function<T0, bool>(body, IndexSource.definition.KeySelector.Parameters[0]);
    }
}
