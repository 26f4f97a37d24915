/*
 * Rewrites a logical operator tree from the inputs up, removing ordering work that no consumer
 * needs. The bool context says whether the caller ignores the order of the visited operator's
 * output. When true, orderings are dropped and selections and joins lose their ordering. When
 * false, order must be kept, but nested or implied orderings may still be folded away. After a
 * unary operator's input is rewritten, the nested IndexedSelectionRewriter tries to merge the two:
 * it combines selections, splits predicates across joins and products, and moves orderings into
 * joins, products or ordered selections. Visit records on each result the flag it was optimized
 * under, so repeated visits stop early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// A rewrite step that attempts to 
/// remove redundant ordering operations.
/// </summary>
class RedundantOrderRemover : OperatorRewriter<bool>
{
    private RedundantOrderRemover()
    {
    }

    /// <summary>
    /// Entry point; pass true when the order of the tree's result does not matter.
    /// </summary>
    public IOperator Optimize(IOperator a, bool b)
    {
        return Visit(a, b);
    }

    protected override IOperator Visit(IOperator a, bool b) // overridden to prevent looping when an optimization does not apply
    {
        // An operator already optimized is returned as is when order must now be kept, or when it
        // was already optimized with order removed. Only a node first handled with b false and now
        // asked with b true is processed again, because the true branches can drop more.
        if (a.IsOptimized)
        {
            if (!b || a.OrderIsRemoved)
                return a;
        }

        a = base.Visit(a, b);
        // The flags go on the operator the rewrite returned, which may differ from the one passed
        // in.
        a.IsOptimized = true;
        a.OrderIsRemoved = b;

        return a;
    }

    private IOperator RewriteUniformOrderedBinaryOp(IBinaryOperator a, bool b)
    {
        IOperator newn = Visit(a.Left, b);
        IOperator newo = Visit(a.Right, b);

        if (!ReferenceEquals(newn, a.Left) || !ReferenceEquals(newo, a.Right))
        {
            return a.Clone(newn, newo);
        }

        // Null means no input changed, so callers fall back to the base handler, which returns the
        // operator unchanged.
        return null;
    }

    protected override IOperator VisitCartesianProduct(IExpressionSource a, bool b)
    {
        // A product passes the caller's order requirement straight to both inputs.
        return this.RewriteUniformOrderedBinaryOp(a, b) ?? base.VisitCartesianProduct(a, b);
    }

    private IOperator RewriteNonUniformExactMembershipOp(IOrderableOperator a, bool b)
    {
        // Join inputs are always visited as if their order did not matter; only the join's own
        // SortOrder is adjusted for the caller.
        IOperator newn = this.RewriteUniformOrderedBinaryOp(a, true);
        if (newn != null) a = newn as IOrderableOperator;

        if (b)
        {
            // The caller ignores order, so a sorted join is switched to unordered output.
            if (a.SortOrder != Order.Unordered)
            {
                return a.WithOrder(Order.Unordered);
            }
        }

        // Null when neither input changed and no reordering was needed, letting VisitJoin or
        // VisitGroupJoin return the join unchanged.
        return newn;
    }

    protected override IOperator VisitGroupJoin(IOrderableOperator a, bool b)
    {
        return this.RewriteNonUniformExactMembershipOp(a, b) ?? base.VisitGroupJoin(a, b);
    }

    protected override IOperator VisitJoin(IOrderableOperator a, bool b)
    {
        return this.RewriteNonUniformExactMembershipOp(a, b) ?? base.VisitJoin(a, b);
    }

    private IOperator RewriteUniformOrderedUnaryOp(IUnaryOperator a, bool b)
    {
        IOperator a_n = Visit(a.Source, b);
        // And asks IndexedSelectionRewriter to merge the rewritten input with this parent. Getting
        // a itself back means no merge rule applied.
        IOperator merged = And(a_n, a);

        if (!ReferenceEquals(merged, a))
            return merged;

        if (!ReferenceEquals(a_n, a.Source))
            return a.Clone(a_n);

        // Nothing changed; OperatorRewriter's VisitDefault returns a itself.
        return this.VisitDefault(a, b);
    }

    protected override IOperator VisitOrdering(IOrderByOperator a, bool b)
    {
        IOperator n = this.Visit(a.Source, b);

        // The caller ignores order, so the sort is dropped and its rewritten source takes its
        // place.
        if (b)
            return n;

        if (n.OpType == OperatorType.Ordering)
        {
            IOrderByOperator ordering = n as IOrderByOperator;
            // Two orderings in a row: the outer keys are applied straight to the inner ordering's
            // source, skipping the inner sort.
            return a.Clone(ordering.Source);
        }

        return this.RewriteUniformOrderedUnaryOp(a, b);
    }

    protected override IOperator VisitGrouping(IKeyedOrderOperator a, bool b)
    {
        IOperator n = a.Source;
        IEnumerable<IKeyComponent> keys = a.Keys;

        // The first group key is unordered, so an ordering directly below may be absorbed by
        // giving the matching group keys its directions.
        if (a.Keys[0].Order == Order.Unordered)
        {
            var ordering = n as IOrderByOperator;
            if (ordering != null)
            {
                var x = TransformOrderingIntoUnordered(a, ordering);
                
                if (x != null)
                    return x;
            }

            // Absorption failed or there is no ordering below, so the source is visited under the
            // caller's requirement.
            n = Visit(n, b);
        }
        else
        {
            if (b) // make all keys unordered
            {
                var newkeys = new IKeyComponent[a.Keys.Count];
                for (int i = 0; i < a.Keys.Count; i++)
                    newkeys[i] = a.Keys[i].Clone(a.Keys[i].KeySelector, Order.Unordered);
                keys = newkeys;
                // With no group key ordered, the source's order is not needed either.
                n = Visit(n, true);
            }
            else
            {
                var selection = n as IFilterOperator;
                // An ordered selection below is handed the leading ordered keys, so it can produce
                // the order the grouping needs. TakeWhile stops at the first unordered key: keys
                // (A asc, B unordered, C desc) pass only A asc.
                if ((selection != null) && selection.IsOrdered)
                {
                    var tw = new KeyComponentOrder(keys.TakeWhile<IKeyComponent>((k) => k.Order != Order.Unordered));
                    n = selection.WithOrderBy(tw);
                    n = this.Visit(n, false);
                }
                else
                    n = this.Visit(n, true);
            }   
        }

        // Neither source nor keys changed, so the grouping goes through the shared unary path,
        // which can still merge it with its source.
        if (((object)n == (object)a.Source)
            && ((object)keys == (object)a.Keys))
            return this.RewriteUniformOrderedUnaryOp(a, b);

        // The source changed but the keys did not; each key is cloned with its own selector and
        // order before the grouping is rebuilt.
        if ((object)keys == (object)a.Keys)
        {
            keys = from k in keys
                   select k.Clone(k.KeySelector, k.Order);
        }

        return a.Clone(n, keys, a.FirstKeySelector);
    }

    static private IKeyedOrderOperator TransformOrderingIntoUnordered(IKeyedOrderOperator whole, IOrderByOperator part)
    {
        // Works on clones of the group keys. Selectors are matched by structure, with parameters
        // compared by position, so differing parameter names still match.
        IKeyComponent[] keys = whole.Keys.Select((x) => x.Clone(x.KeySelector, x.Order)).ToArray();
        
        var dict = new Dictionary<LambdaExpression, int>(new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex));

        for (int i = 0; i < whole.Keys.Count; i++)
            dict[whole.Keys[i].KeySelector] = i;

        // Each ordering key must match a distinct group key. A key with no match, or a second key
        // on an already used selector, makes the transform return null.
        foreach (var key in part.Keys)
        {
            int pos;
            LambdaExpression selector = key.KeySelector;

            if (!dict.TryGetValue(selector, out pos))
                return null;

            dict.Remove(selector);
            // The matched group key takes the ordering key's direction. Example: group keys (A,
            // B), both unordered, over an ordering by B descending become (A unordered, B
            // descending) over the ordering's source, and the ordering is removed.
            keys[pos] = keys[pos].Clone(selector, key.Order);
        }

        return whole.Clone(part.Source, keys, whole.FirstKeySelector);
    }
   
    protected override IOperator VisitProjection(IProjectionOperator a, bool b)
    {
        if (a.Selector.IsIdentityFunction())
        {
            // optimize away the projection if it is an identity function
            return a.Source;
        }

        return this.RewriteUniformOrderedUnaryOp(a, b);
    }

    protected override IOperator VisitExpansion(IKeyedOperator a, bool b)
    {
        return this.RewriteUniformOrderedUnaryOp(a, b);
    }

    protected override IOperator VisitSelection(IFilterOperator a, bool b)
    {
        // a selection always preserves the ordering, thus
        // we can forget about a redundant ordering by explicitly
        // removing it, i.e. setting the ordering to null
        if (b)
        {
            if (a.Order != null)
                a = a.WithOrderBy(null);
        }
        else
        {
            // Unless the selection's Order is the OrderMode.Preserved instance, compared by
            // reference, it does not rely on its source's order, so the source is visited with
            // true.
            if ((object)a.Order != (object)OrderMode.Preserved)
            {
                IOperator nsource = this.Visit(a.Source, true);

                if (!object.ReferenceEquals(nsource, a.Source))
                    a = ((IUnaryOperator)a).Clone(nsource) as IFilterOperator;
            }
        }

        // The source is visited again here with b false. If it was just optimized with true, the
        // memo check in Visit returns it at once, keeping that result.
        return this.RewriteUniformOrderedUnaryOp(a, b);
    }

    private static IOperator And(IOperator a, IOperator b)
    {
        // The input is passed as the visited operator and the parent as the context.
        return IndexedSelectionRewriter.Instance.Rewrite(a, b);
    }

    public static readonly RedundantOrderRemover Instance = new RedundantOrderRemover();

    /// <summary>
    /// Merges an operator with the operator above it, pushing
    /// selections and orderings into joins and products where possible.
    /// </summary>
    internal class IndexedSelectionRewriter : OperatorRewriter<IOperator>
    {
        private IndexedSelectionRewriter()
        {
        }

        public IOperator Rewrite(IOperator a, IOperator b)
        {
            return this.Visit(a, b);
        }

        /// <summary>
        /// No merge rule for this input kind, so the parent comes back unchanged; callers detect
        /// this by reference.
        /// </summary>
        protected override IOperator VisitDefault(IOperator a, IOperator b)
        {
            return b;
        }

        private static IOperator RewriteSubindexScan(IBinaryOperator a, LambdaExpression selA, LambdaExpression selB, IFilterOperator b, bool useIndexOnSource)
        {
            LambdaExpression newSelA, newSelB, remainder;
            // Conjuncts that can be restated over the left input go into newSelA, those over the
            // right input into newSelB, and the rest into remainder.
            SplitSelectionPredicate(b.Predicate, selA, selB, out newSelA, out newSelB, out remainder);

            IBinaryOperator newQ = a;
            if (newSelA != null || newSelB != null)
            {
                IOperator newn = a.Left;
                IOperator newo = a.Right;

                if (newSelA != null)
                    newn = IndexedQueryExtensions.OptimizeWith(a.Left.Where(newSelA, b.Order), useIndexOnSource);
                if (newSelB != null)
                    newo = IndexedQueryExtensions.OptimizeWith(a.Right.Where(newSelB, b.Order), useIndexOnSource);

                newQ = a.Clone(newn, newo);
            }

            // If nothing was pushed down, remainder holds the whole predicate, so the optimized
            // operator is still wrapped in the full selection.
            IOperator retval = IndexedQueryExtensions.Optimize(newQ);
            if (remainder != null)
                retval = b.Clone(retval, remainder);

            return retval;
        }

        private static IOperator RewriteProductOrdering(IExpressionSource a, LambdaExpression selA, LambdaExpression selB, IOrderByOperator ordering)
        {
            // The left input is tried first; the right input is tried only if some key cannot be
            // restated over the left.
            IOrderByOperator left = PushOrdering(a.Left, ordering, selA);
            if (left != null)
                return IndexedQueryExtensions.Optimize(a.Clone(left, a.Right));

            IOrderByOperator right = PushOrdering(a.Right, ordering, selB);
            if (right != null)
            {
                a = a.Clone(a.Left, right) as IExpressionSource;
                return IndexedQueryExtensions.Optimize(a.Simplify());
            }

            return null;
        }

        private static IOrderByOperator PushOrdering(IOperator source, IOrderByOperator ordering, LambdaExpression selector)
        {
            IKeyComponent[] keys = new IKeyComponent[ordering.Keys.Count];
            for (int i = 0; i < ordering.Keys.Count; i++)
            {
                // A null from InvertSubstitution means this key cannot be expressed over the
                // input, so the whole ordering cannot be pushed.
                LambdaExpression key = Lambda.InvertSubstitution(ordering.Keys[i].KeySelector, selector);
                if (key == null)
                    return null;

                keys[i] = source.CreateOrderingKey(key, ordering.Keys[i].Order);
            }

            return source.OrderBy(keys);
        }

        protected override IOperator VisitJoin(IOrderableOperator a, IOperator b)
        {
            return this.RewriteJoin(a, b);
        }

        protected override IOperator VisitGroupJoin(IOrderableOperator a, IOperator b)
        {
            return this.RewriteJoin(a, b);
        }

        private IOperator RewriteJoin(IOrderableOperator a, IOperator b)
        {
            // Positions 0 and 1 give the outer and inner input. Either selector may be null, and a
            // rewrite needs at least one.
            LambdaExpression selA = Lambda.Invert(a.ProjectionSelector, 0);
            LambdaExpression selB = Lambda.Invert(a.ProjectionSelector, 1);

            IOperator rewritten = null;
            if (selA != null || selB != null)
            {
                switch (b.OpType)
                {
                    case OperatorType.Selection:
                        rewritten = RewriteSubindexScan(a, selA, selB, b as IFilterOperator, true);
                        break;
                    case OperatorType.Ordering:
                        rewritten = RewriteJoinOrdering(a, selA, selB, b as IOrderByOperator);
                        break;
                    default: break;
                }
            }

            // The base handler returns the parent b, meaning no merge.
            return rewritten ?? base.VisitJoin(a, b);
        }

        private static IOperator RewriteJoinOrdering(IOrderableOperator a, LambdaExpression selA, LambdaExpression selB, IOrderByOperator c)
        {
            // Only a single-key ordering over a sorted join is handled.
            if (c.Keys.Count != 1 || !a.IsSorted)
                return null;

            IKeyComponent key = c.Keys[0];
            Order order = key.Order;

            // If the sort key is the outer key seen through selA, or the inner key seen through
            // selB, the join itself emits that direction and the ordering above it is dropped.
            if (MatchesKey(a.KeySelector, selA, key.KeySelector) || MatchesKey(a.SecondKeySelector, selB, key.KeySelector))
                return IndexedQueryExtensions.Optimize(a.WithOrder(order));

            return null;
        }

        private static bool MatchesKey(LambdaExpression joinKey, LambdaExpression selector, LambdaExpression key)
        {
            if (selector == null)
                return false;

            LambdaExpression inverted = Lambda.InvertSubstitution(key, selector);
            // Parameters are compared by position, so their names do not matter.
            return inverted != null && ExpressionExtensions.DeepEquals((Expression)inverted, (Expression)joinKey, ExpressionComparisonOptions.ParametersByIndex);
        }

        protected override IOperator VisitCartesianProduct(IExpressionSource a, IOperator b)
        {
            LambdaExpression selA = Lambda.Invert(a.Lambda, 0);
            LambdaExpression selB = Lambda.Invert(a.Lambda, 1);

            if (selA != null || selB != null)
            {
                switch (b.OpType)
                {
                    case OperatorType.Selection:
                        // Index use on the pushed-down inputs is turned off when the product is
                        // constant.
                        return RewriteSubindexScan(a, selA, selB, b as IFilterOperator, !a.IsConstant);
                    case OperatorType.Ordering:
                        // Orderings are pushed into a product only when it is constant.
                        if (a.IsConstant)
                        {
                            var result = RewriteProductOrdering(a, selA, selB, b as IOrderByOperator);
                            if (result != null)
                                return result;
                        }
                        break;
                    default: break;
                }
            }

            return base.VisitCartesianProduct(a, b);
        }

        private static Stack<Expression> Linearize(Expression expr)
        {
            var s = new Stack<Expression>();

            Expression n = expr;

            // Walks down the left side of logical-and chains, pushing each right operand, so pops
            // return the conjuncts left to right. Example: (A && B) && C pops A, B, C, while A &&
            // (B && C) pops A and then B && C as one conjunct.
            while (n.IsLogicalAnd())
            {
                BinaryExpression b = n as BinaryExpression;
                s.Push(b.Right);

                n = b.Left;
            }

            s.Push(n);

            return s;
        }

        private static bool Split(LambdaExpression expr, LambdaExpression sel, ref LambdaExpression matches)
        {
            if (sel == null)
                return false;

            LambdaExpression matchesExpr3 = Lambda.InvertSubstitution(expr, sel);

            if (matchesExpr3 == null)
                return false;

            // Each matched conjunct is and-ed onto what this side has already collected.
            matches = ExpressionExtensions.SafeAndAlso(matches, matchesExpr3);
            return true;
        }

        internal static void SplitSelectionPredicate(LambdaExpression expr, LambdaExpression selA, LambdaExpression selB, out LambdaExpression newSelA, out LambdaExpression newSelB, out LambdaExpression remainder)
        {
            // determine how much of the expression that can be matched by the two
            // selectors. Currently match from top-level and-ed sub-clause and down. We cannot split a single 
            // and sub-clause in two.

            newSelA = null;
            newSelB = null;

            var elm = Linearize(expr.Body);
            var param = expr.Parameters[0];

            // Conjuncts are taken in source order, and each is offered to the left side first. The
            // first that fits neither side is put back and stops the split, so later conjuncts
            // stay in the remainder even if they would fit. Example: A1 && X && B1 gives newSelA =
            // A1 and remainder X && B1.
            while (elm.Count > 0)
            {
                var e = elm.Pop();

                LambdaExpression l = Expression.Lambda(e, param);

                if (Split(l, selA, ref newSelA))
                    continue;

                if (Split(l, selB, ref newSelB))
                    continue;

                elm.Push(e);
                break;
            }

            remainder = null;
            if (elm.Count > 0)
            {
                remainder = SynthesizeRemainder(elm, param);
            }
        }

        private static LambdaExpression SynthesizeRemainder(Stack<Expression> s, ParameterExpression param)
        {
            Expression remainder = s.Pop();

            while (s.Count > 0)
            {
                // Rebuilds the remaining conjuncts in their original order, left-associated, over
                // the original parameter.
                remainder = Expression.AndAlso(remainder, s.Pop());
            }

            return Expression.Lambda(remainder, param);
        }

        protected override IOperator VisitSelection(IFilterOperator a, IOperator b)
        {
            switch (b.OpType)
            {
                case OperatorType.Selection:
                    return CombineSelectionSelection(a, b as IFilterOperator);
                case OperatorType.Ordering:
                    if (a.IsOrdered)
                    {
                        IOrderByOperator ordering = b as IOrderByOperator;
                        // An ordered input selection takes the parent ordering's keys as its order
                        // spec, and the ordering is rebuilt above the optimized selection.
                        var newsource = IndexedQueryExtensions.Optimize(a.WithOrderBy(new KeyComponentOrder(ordering.Keys)));
                        return ordering.Clone(newsource);
                    }
                    break;
            }
            return base.VisitSelection(a, b);
        }

        private static IOperator CombineSelectionSelection(IFilterOperator a, IFilterOperator b)
        {
            var andalso = ExpressionExtensions.AndAlso(a.Predicate, b.Predicate);
            // The input's predicate comes first in the conjunction. With no order spec on the
            // parent, the merged selection has none; otherwise the parent's spec is combined with
            // the input's.
            var order = b.Order == null ? null : b.Order.Combine(a.Order);
            return a.Clone(a.Source, andalso).WithOrderBy(order);
        }

        protected override IOperator VisitOrdering(IOrderByOperator a, IOperator b)
        {
            if (b.OpType == OperatorType.Selection)
            {
                IFilterOperator selection = b as IFilterOperator;
                if (selection.IsOrdered)
                {
                    // Same move as for a selection under an ordering: the ordered selection takes
                    // this ordering's keys, and the ordering is rebuilt above it.
                    IOperator newsource = IndexedQueryExtensions.Optimize(selection.WithOrderBy(new KeyComponentOrder(a.Keys)));
                    return a.Clone(newsource);
                }
            }

            return base.VisitOrdering(a, b);
        }

        public static readonly IndexedSelectionRewriter Instance = new IndexedSelectionRewriter();
    }
}
