/*
 * Answers filters of the form "the key list contains the item's key" through an index, and merges
 * such a filter with a second keyed plan over the same index. Predicate builds, once, a delegate
 * that calls ContainsMethod on the list expression and the index key. GetIndexQuery looks up the
 * list's current keys through the index scanner and caches the result for each list instance.
 * Merging is double dispatch: EnumerateWith hands this plan to the other plan's Dispatch. The
 * overloads defined here for another contains query, a range plan and a between plan combine both
 * plans' results so that a key covered by both is looked up only once.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

/// <summary>
/// An index query for a predicate of the form "list contains key".
/// </summary>
internal sealed class ContainsIndexQuery<T0, T1> : KeyedQuery<T0, T1>
{
    public readonly MethodInfo ContainsMethod;
    public readonly KeyAccessor<IEnumerable<T1>> Source;
    /// <summary>
    /// Built on the first read of Predicate and then kept for the life of the object.
    /// </summary>
    private Function<T0, bool> predicate;
    /// <summary>
    /// Paired with cachedKeys; GetIndexQuery reuses it while Source keeps yielding the same
    /// collection instance.
    /// </summary>
    private IndexQuery<T0> cachedQuery;
    private IEnumerable<T1> cachedKeys;

    public ContainsIndexQuery(IndexCandidate<T0> candidate, KeyAccessor<IEnumerable<T1>> source, MethodInfo containsMethod, C1.LiveLinq.Order order)
        : base(candidate, order)
    {
        this.Source = source;
        this.ContainsMethod = containsMethod;
    }

    public ContainsIndexQuery(IndexCandidate<T0> candidate, Expression source, MethodInfo containsMethod, C1.LiveLinq.Order order)
        : this(candidate, new KeyAccessor<IEnumerable<T1>>(source), containsMethod, order)
    {
    }

    public override Function<T0, bool> Predicate
    {
        get
        {
            // A static ContainsMethod, such as an extension method, takes the list as its first
            // argument. An instance method is called on the list itself. Both receive the index
            // key expression as the argument.
            if (this.predicate == null)
                this.predicate = this.CreateFunction(this.ContainsMethod.IsStatic
                    ? Expression.Call(this.ContainsMethod, this.Source.Expression, KeyBody)
                    : Expression.Call(this.Source.Expression, this.ContainsMethod, new Expression[] { KeyBody }));

            return this.predicate;
        }
    }

    public override IndexQuery<T0> GetIndexQuery()
    {
        IEnumerable<T1> keys = this.Source.GetValue();

        // Reuse is decided by reference only. A list object changed in place keeps the cached
        // query, while a new list instance, even with equal contents, causes a fresh index lookup.
        if (this.cachedQuery == null || !ReferenceEquals(keys, this.cachedKeys))
        {
            this.cachedQuery = this.GetIndexScanner().FindKeys(FilterKeys(keys), RequestedOrder);
            this.cachedKeys = keys;
        }

        return this.cachedQuery;
    }

    protected override IEnumerator<T0> EnumerateWith(KeyedQuery<T0, T1> other)
    {
        // Double dispatch: other selects the Dispatch overload for this plan's concrete type, so
        // the logic for each pairing lives in whichever class defines that overload.
        return other.Dispatch(this);
    }

    public override IEnumerator<T0> Dispatch(ContainsIndexQuery<T0, T1> other)
    {
        // keys first holds this list's distinct keys and then grows into the union with the other
        // list's keys. otherKeys only detects repeats within the other list.
        HashSet<T1> keys = new HashSet<T1>(), otherKeys = new HashSet<T1>();
        int ownCount, duplicates, otherCount;

        foreach (T1 key in this.Source.GetValue())
            keys.Add(key);

        ownCount = keys.Count;
        duplicates = 0;
        otherCount = 0;

        foreach (T1 key in other.Source.GetValue())
        {
            otherCount++;
            // A key repeated in the other list is counted as shared once.
            if (otherKeys.Add(key) && !keys.Add(key))
                duplicates++;
        }

        // No key in common, so the two result sets do not overlap and are simply concatenated.
        if (duplicates == 0)
            return this.ConcatWith(other);

        if (ownCount < duplicates)
        {
            if (otherCount >= duplicates)
                return other.GetEnumerator();
        }
        else if (otherCount <= duplicates)
        {
            // otherCount can reach duplicates only if every entry of the other list is distinct
            // and already in this list, so the other results are a subset of these. Example: this
            // [1,2,3] and other [2,3] give ownCount 3, duplicates 2, otherCount 2.
            return GetEnumerator();
        }

        // Partial overlap, such as this [1,2] and other [2,5]: the union {1,2,5} is looked up
        // once, so shared keys are not produced twice. The order is kept only if both plans
        // requested the same one.
        return this.GetIndexScanner().FindKeys(keys, this.CompareOrder(other)).GetEnumerator();
    }

    public override IEnumerator<T0> Dispatch(EqualityPlan<T0, T1> other)
    {
        // The equality plan holds the logic for this pairing.
        return other.Dispatch(this);
    }

    public override IEnumerator<T0> Dispatch(KeySetPlan<T0, T1> other)
    {
        // The key set plan holds the logic for this pairing.
        return other.Dispatch(this);
    }

    public override IEnumerator<T0> Dispatch(RangePlan<T0, T1> other)
    {
        T1 bound = other.Bound.GetValue();
        List<T1> outside = new List<T1>();

        foreach (T1 key in this.Source.GetValue())
        {
            int cmp = KeyedQuery<T0, T1>.PlanLambda(key, bound);
            bool inRange;

            // A key the range plan already returns needs no lookup here. With Descending the range
            // lies on the cmp > 0 side of the bound, otherwise on the cmp < 0 side, and Inclusive
            // adds cmp == 0.
            if (other.Descending)
            {
                if (other.Inclusive)
                    inRange = cmp >= 0;
                else
                    inRange = cmp > 0;
            }
            else if (other.Inclusive)
            {
                inRange = cmp <= 0;
            }
            else
            {
                inRange = cmp < 0;
            }

            if (!inRange)
                outside.Add(key);
        }

        // Every listed key falls inside the range, so the range plan alone yields the combined
        // result.
        if (outside.Count == 0)
            return other.GetEnumerator();

        // Items for keys outside the range come first, then the range results. The order is
        // Unordered unless both plans requested the same order.
        return Sequence.Concat<T0>((IEnumerable<T0>)this.GetIndexScanner().FindKeys(outside, this.CompareOrder(other)), other.GetEnumerator());
    }

    public override IEnumerator<T0> Dispatch(BetweenPlan<T0, T1> other)
    {
        T1 lower = other.LowerBound.GetValue();
        T1 upper = other.UpperBound.GetValue();
        List<T1> outside = new List<T1>();
        // The limits turn the inclusive flags into integer tests. An exclusive lower bound needs
        // cmp >= 1, that is cmp > 0, and an inclusive one needs cmp >= 0. An exclusive upper bound
        // needs cmp <= -1, and an inclusive one needs cmp <= 0.
        int lowerLimit = !other.LowerInclusive ? 1 : 0;
        int upperLimit = other.UpperInclusive ? 0 : -1;

        foreach (T1 key in this.Source.GetValue())
        {
            bool inRange = KeyedQuery<T0, T1>.PlanLambda(key, lower) >= lowerLimit
                && KeyedQuery<T0, T1>.PlanLambda(key, upper) <= upperLimit;

            if (!inRange)
                outside.Add(key);
        }

        if (outside.Count == 0)
            return other.GetEnumerator();

        return Sequence.Concat<T0>((IEnumerable<T0>)this.GetIndexScanner().FindKeys(outside, this.CompareOrder(other)), other.GetEnumerator());
    }
}
