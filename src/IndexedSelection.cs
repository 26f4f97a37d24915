/*
 * Implements a Where filter that tries to answer its predicate from the input's indexes.
 * EnsureCache builds the real FilterSource lazily. In filter-only mode that is a compiled
 * predicate over Input, built once. Otherwise it is a plan built by walking the predicate body,
 * rebuilt whenever the input's index change count or the current culture differs from the values
 * captured at the last build. For each node the walk tries comparisons (including DateTime.Year),
 * AndAlso, OrElse, Contains and string.StartsWith in turn, then falls back to a compiled
 * predicate. A sort-key position travels with the walk so index scans can yield rows in SortSpec
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization;
using C1.LiveLinq.Optimization.LogicalOperators;

internal class IndexedSelection<T> : SourcedQuery<T, T>, IFilterOperator, IUnaryOperator, IOperator, IOperatorFactory {
    /// <summary>
    /// Backing field of Predicate3, the normalized predicate whose Parameter and Body the planner
    /// inspects.
    /// </summary>
    private Function<T, bool> a;
    public Function<T, bool> Predicate3 {
        get {
            return a;
        }
        private set {
            a = value;
        }
    }
    LambdaExpression IFilterOperator.Predicate {
        get {
            return Predicate3.Expression;
        }
    }
    /// <summary>
    /// Backing field of FilterOnly; when set, no index planning is attempted.
    /// </summary>
    private bool d;
    public bool FilterOnly {
        get {
            return d;
        }
        private set {
            d = value;
        }
    }
    private OrderSpec<T> sortSpec;
    /// <summary>
    /// Snapshot of the input's index ChangeCount taken at the last plan build; EnsureCache compares
    /// it to decide whether to rebuild.
    /// </summary>
    private int _indexesVersion;
    private FilterSource<T> _cache;
    /// <summary>
    /// Culture captured at the last plan build; a different current culture also forces a rebuild.
    /// </summary>
    private CultureInfo _culture;
    /// <summary>
    /// Lazily filled by IFilterOperator.Order. Null means "not computed yet", but it is also the
    /// result when there are no sort keys, so that case is recomputed on each call.
    /// </summary>
    private OrderMode _orderMode;

    public IndexedSelection(SourceBase<T> source, Function<T, bool> f, bool alwaysUseSelect, OrderSpec<T> order)
        : base(OperatorType.Selection, source) {
        Initialize(ExpressionHelper.Normalize<T, bool>(f), order, alwaysUseSelect);
    }
    private void Initialize(Function<T, bool> preparedPredicate, OrderSpec<T> order, bool alwaysUseSelect) {
        Argument.NotNull(preparedPredicate, "preparedPredicate");
        Predicate3 = preparedPredicate;
        SortSpec = order;
        FilterOnly = alwaysUseSelect;
    }

    public IndexedSelection(
        IEnumerable<T> source, Expression<Func<T, bool>> predicate,
        bool alwaysUseSelect, OrderSpec<T> order)
        : base(OperatorType.Selection, IndexedQueryExtensions.ToIndexableSequence<T>(source)) {
        // A plain sequence is first wrapped by ToIndexableSequence so it can act as an indexable
        // source.
        Initialize(Lambda.ToFunc<T, bool>(ExpressionHelper.PreparePredicateFunction<T, bool>(predicate)), order, alwaysUseSelect);
    }

    public override IEnumerator<T> GetEnumerator() {
        // Each enumeration first checks whether the plan is stale.
        EnsureCache();
        return _cache.GetEnumerator();
    }

    public override IndexQuery<T> GetIndexQuery() {
        EnsureCache();
        var compiled = _cache as IndexQueryBase<T>;
        if (compiled != null) {
            // Only an index-backed plan can report an index query; any other cached source yields
            // null.
            return compiled.GetIndexQuery();
        }
        return null;
    }

    private bool HasParameter(Expression expression) {
        // True when the expression refers to the predicate's item parameter, meaning its value
        // depends on the item being filtered.
        return expression.Contains(Predicate3.Parameter);
    }

    private QueryOptimizationException ExceptionForForce(Expression forceNode) {
        return Hints.CreateForcedIndexingFailure(forceNode, Predicate3.Expression);
    }

    private FilteredSource<T> CreateCompiledWhere(IEnumerable<T> source, Expression predicate) {
        // Any indexing hint left in a node that reaches this fallback raises the forced-indexing
        // failure instead of scanning.
        if (Hints.ContainsIndexingHint(predicate)) {
            throw ExceptionForForce(predicate);
        }

        // When the source is already a compiled filter, the new condition is ANDed into its
        // predicate over that filter's own source rather than stacking a second filter. Example:
        // falling back on x.A > 1 and then on x.B < 2 yields one filter with x.A > 1 && x.B < 2.
        var compiled = source as FilteredSource<T>;
        if (compiled == null) {
            return new FilteredSource<T>(source, new Function<T, bool>(predicate, Predicate3.Parameter));
        }

        var and = Expression.AndAlso(compiled.Predicate2.Body, predicate);
        return new FilteredSource<T>(compiled.Source, new Function<T, bool>(and, Predicate3.Parameter));
    }

    /// <summary>
    /// The index key type is known only at run time, so the equality plan is closed over it and
    /// created by reflection. The same pattern applies to the Contains, range, between and OR plans
    /// below.
    /// </summary>
    private static IndexQueryBase<T> CreateCompiledWhere(IndexCandidate<T> meta, Expression value) {
        return ReflectionExtensions.CreateInstance<IndexQueryBase<T>>(
            typeof(EqualityPlan<,>).MakeGenericType(
                typeof(T), meta.KeyType), new object[] { meta, value });
    }

    /// <summary>
    /// The Contains method found in the predicate is passed along with the collection expression.
    /// </summary>
    private static IndexQueryBase<T> CreateCompiledWhere(IndexCandidate<T> meta,
        Expression value, MethodInfo comparer, C1.LiveLinq.Order sorting) {
        return ReflectionExtensions.CreateInstance<IndexQueryBase<T>>(
            typeof(ContainsIndexQuery<,>).MakeGenericType(
                typeof(T), meta.KeyType), new object[] { meta, value, comparer, sorting });
    }

    /// <summary>
    /// included says whether the bound value itself matches; isLowerLimit says whether it is a
    /// lower bound. Example: x.Age &gt; 5 gives value 5, included false, isLowerLimit true.
    /// </summary>
    private static IndexQueryBase<T> CreateCompiledWhere(
        IndexCandidate<T> meta, Expression value,
        bool included, bool isLowerLimit, C1.LiveLinq.Order sorting) {

        return ReflectionExtensions.CreateInstance<IndexQueryBase<T>>(
            typeof(RangePlan<,>).MakeGenericType(
                typeof(T), meta.KeyType), new object[] { meta, value, included, isLowerLimit, sorting });
    }

    private static IndexQueryBase<T> CreateCompiledWhere(
        IndexCandidate<T> meta,
        Expression lowerLimit, bool lowerIncluded,
        Expression upperLimit, bool upperIncluded, C1.LiveLinq.Order sorting) {

        return ReflectionExtensions.CreateInstance<IndexQueryBase<T>>(
            typeof(BetweenPlan<,>).MakeGenericType(
                typeof(T), meta.KeyType), new object[] { meta,
            lowerLimit, lowerIncluded,
            upperLimit, upperIncluded, sorting });
    }

    /// <summary>
    /// Unions two index queries, closed over the left query's key type.
    /// </summary>
    private static FilterSource<T> CreateCompiledWhere(IndexQueryBase<T> left, IndexQueryBase<T> right) {
        return ReflectionExtensions.CreateInstance<FilterSource<T>>(
            typeof(OrFilter<,>).MakeGenericType(typeof(T), left.KeyType),
            new object[] { left, right });
    }

    public OrderSpec<T> SortSpec {
        get {
            return sortSpec;
        }
        private set {
            sortSpec = value;
        }
    }

    private C1.LiveLinq.Order GetSorting(int completedComponents) {
        // completedComponents is the position of the sort key being served. Example: with keys [A
        // ascending, B descending], 0 gives Ascending, 1 gives Descending, and 2 or -1 gives
        // Unordered. With no SortSpec the result is also Unordered.
        if (SortSpec != null && completedComponents >= 0 && completedComponents < SortSpec.Keys.Count) {
            if (SortSpec.Keys[completedComponents].Ascending) {
                return C1.LiveLinq.Order.Ascending;
            } else {
                return C1.LiveLinq.Order.Descending;
            }
        }
        return C1.LiveLinq.Order.Unordered;
    }

    public override OrderSpec<T> Order {
        get {
            // The order actually delivered depends on the plan built, so the cache is brought up
            // to date first.
            EnsureCache();
            return _cache.Order;
        }
    }
    private void EnsureCache() {
        // A filter-only cache never depends on indexes, so it is built once and never rebuilt.
        if (FilterOnly) {
            if (_cache == null) {
                _cache = CreateCompiledWhere(Input, Predicate3.Body);
            }
        } else {
            // Rebuild when the indexes or the current culture change
            if (_cache == null || this.Input.Indexes.ChangeCount != _indexesVersion ||
                CultureInfo.CurrentCulture != _culture) {
                _cache = CreateResultCache();
                // The version and culture are recorded only after a successful build; if planning
                // throws, the next call retries.
                _indexesVersion = this.Input.Indexes.ChangeCount;
                _culture = CultureInfo.CurrentCulture;
            }
        }
    }
    /// <summary>
    /// Traverses the Where-expression and builds a source that uses the available indexes
    /// for the parts of the predicate they can answer.
    /// </summary>
    private FilterSource<T> CreateResultCache() {
        // The index-scan source over Input is the root context, and planning starts at sort
        // position 0.
        var cache = new IndexScanSource<T>(Input);
        return CreateCachedWhere(cache, Predicate3.Body, 0);
    }
    private FilterSource<T> CreateCachedWhere(FilterSource<T> context, Expression tree, int order) {
        // Each builder returns null when the node does not fit its pattern, so the order below is
        // the order of preference. Only the final compiled fallback always yields a source unless
        // it throws for a leftover hint.
        return
            CreateComparingWhere(context, tree, order) ??
                CreateConjunctedWhere(context, tree, order) ??
                CreateDisjunctedWhere(context, tree, order) ??
                CreateInWhere(context, tree, order) ??
                CreateStartsWithWhere(context, tree, order) ??
                CreateCompiledWhere(context, tree);
    }
    private FilterSource<T> CreateComparingWhere(FilterSource<T> context, Expression tree, int order) {
        ExpressionType opType = tree.NodeType;
        switch (opType) {
        // Only the five comparisons listed here are handled; every other node type is left to the
        // next builder.
        case ExpressionType.Equal:
        case ExpressionType.GreaterThan:
        case ExpressionType.GreaterThanOrEqual:
        case ExpressionType.LessThan:
        case ExpressionType.LessThanOrEqual:
            break;
        default:
            return null;
        }

        BinaryExpression binex = tree as BinaryExpression;
        Expression forcedNode, valueExpression;
        // The item-dependent side becomes forcedNode and the other side becomes the value. If both
        // sides or neither side depends on the item, this builder does not apply.
        if (HasParameter(binex.Left) && !HasParameter(binex.Right)) {
            forcedNode = binex.Left;
            valueExpression = binex.Right;
        } else if (HasParameter(binex.Right) && !HasParameter(binex.Left)) {
            forcedNode = binex.Right;
            valueExpression = binex.Left;
            // With the item on the right the comparison is mirrored, so 5 < x.Age is planned as
            // x.Age > 5. Equal needs no change.
            switch (opType) {
            case ExpressionType.GreaterThan:
                opType = ExpressionType.LessThan;
                break;
            case ExpressionType.GreaterThanOrEqual:
                opType = ExpressionType.LessThanOrEqual;
                break;
            case ExpressionType.LessThan:
                opType = ExpressionType.GreaterThan;
                break;
            case ExpressionType.LessThanOrEqual:
                opType = ExpressionType.GreaterThanOrEqual;
                break;
            }
        } else
            return null;

        // Strip casts that use no conversion method.
        while ((forcedNode.NodeType == ExpressionType.Convert || forcedNode.NodeType == ExpressionType.ConvertChecked)) {
            UnaryExpression unary = (UnaryExpression)forcedNode;
            if (unary.Method == null) {
                forcedNode = unary.Operand;
                // Only casts without a conversion method are removed. After each one, the value
                // side is brought to the unwrapped operand's type so both sides keep the same
                // type. Example: (long)x.Id == v is planned on x.Id with v brought to Id's type.
                valueExpression = valueExpression.EnsureType(forcedNode.Type);
            } else {
                break;
            }
        }

        // Removes a hint wrapper from forcedNode (hence ref). A Computed result means the node
        // must not use an index.
        ConverterResult hints = Hints.ExtractHint(ref forcedNode);
        if (hints == ConverterResult.Computed) {
            return null;
        }

        IndexCandidate<T> meta = context.PlanExpression(forcedNode, Hints.IsOptionalIndex(hints));
        if (meta.IsEmpty) {
            // When there is no index on the expression itself, a DateTime.Year comparison may
            // still be answered by an index on the date. A required hint with no plan at all is an
            // error.
            FilterSource<T> next = CreateComparingYearWhere(context, tree, forcedNode, opType, valueExpression, order);
            if (next == null && Hints.IsRequiredIndex(hints)) {
                throw ExceptionForForce(tree);
            }
            return next;
        }

        // A non-equality comparison needs an index that supports ranges. Without one, returning
        // null lets later builders and finally the compiled fallback handle the node, unless a
        // hint demands the index.
        if (opType != ExpressionType.Equal && !meta.definition.Algorithm.SupportsRangeQueries) {
            if (Hints.IsRequiredIndex(hints))
                throw new QueryOptimizationException(StringExtensions.InvariantFormat(
                    EMOptimization.LogOp_IndexDoesntSupportRangeSearch, forcedNode, meta.definition.Algorithm));
            return null;
        }

        C1.LiveLinq.Order sorting = GetSorting(order);
        // An index that cannot sort still answers the filter, but the rows come back unordered.
        if (sorting != C1.LiveLinq.Order.Unordered && !meta.definition.Algorithm.SupportsSorting)
            sorting = C1.LiveLinq.Order.Unordered;

        switch (opType) {
        case ExpressionType.Equal:
            // The equality plan takes no sorting argument.
            return CreateCompiledWhere(meta, valueExpression);
        case ExpressionType.GreaterThan:
            return CreateCompiledWhere(meta, valueExpression, false, true, sorting);
        case ExpressionType.GreaterThanOrEqual:
            return CreateCompiledWhere(meta, valueExpression, true, true, sorting);
        case ExpressionType.LessThan:
            return CreateCompiledWhere(meta, valueExpression, false, false, sorting);
        case ExpressionType.LessThanOrEqual:
            return CreateCompiledWhere(meta, valueExpression, true, false, sorting);
        default:
            throw ExceptionFactory.CreateUnexpectedEnumException(opType);
        }
    }
    private FilterSource<T> CreateComparingYearWhere(FilterSource<T> cache, Expression tree, Expression forcedExpr, ExpressionType opType, Expression valueExpression, int order) {
        // Applies only to an int-typed member access named Year or get_Year declared on DateTime.
        if (forcedExpr.NodeType != ExpressionType.MemberAccess || forcedExpr.Type != typeof(int)) {
            return null;
        }
        MemberExpression memberAccess = forcedExpr as MemberExpression;
        if (memberAccess.Member.DeclaringType != typeof(DateTime)) {
            return null;
        }
        if (memberAccess.Member.Name != "Year" && memberAccess.Member.Name != "get_Year") {
            return null;
        }

        // The index is looked up for the DateTime operand, not for its Year.
        forcedExpr = memberAccess.Expression;
        ConverterResult hints = Hints.ExtractHint(ref forcedExpr);
        if (hints == ConverterResult.Computed) {
            return null;
        }
        IndexCandidate<T> meta = cache.PlanExpression(forcedExpr, Hints.IsOptionalIndex(hints));
        if (meta.IsEmpty) {
            if (Hints.IsRequiredIndex(hints)) {
                throw ExceptionForForce(tree);
            }
            return null;
        }

        if (!meta.definition.Algorithm.SupportsRangeQueries) {
            if (Hints.IsRequiredIndex(hints))
                throw new QueryOptimizationException(StringExtensions.InvariantFormat(
                    EMOptimization.LogOp_IndexDoesntSupportRangeSearch, forcedExpr, meta.definition.Algorithm));
            return null;
        }

        C1.LiveLinq.Order sorting = GetSorting(order);

        switch (opType) {
        case ExpressionType.Equal:
            // Year comparisons become ranges on the date. Equal is the half-open range from
            // GetLowerLimit(v), included, to GetUpperLimit(v), excluded. Greater-than starts at
            // GetUpperLimit(v), included, and greater-or-equal starts at GetLowerLimit(v),
            // included. Less-than stops before GetLowerLimit(v), and less-or-equal stops before
            // GetUpperLimit(v).
            return CreateCompiledWhere(meta, ExpressionHelper.GetLowerLimit(valueExpression), true, ExpressionHelper.GetUpperLimit(valueExpression), false, sorting);
        case ExpressionType.GreaterThan:
            return CreateCompiledWhere(meta, ExpressionHelper.GetUpperLimit(valueExpression), true, true, sorting);
        case ExpressionType.GreaterThanOrEqual:
            return CreateCompiledWhere(meta, ExpressionHelper.GetLowerLimit(valueExpression), true, true, sorting);
        case ExpressionType.LessThan:
            return CreateCompiledWhere(meta, ExpressionHelper.GetLowerLimit(valueExpression), false, false, sorting);
        case ExpressionType.LessThanOrEqual:
            return CreateCompiledWhere(meta, ExpressionHelper.GetUpperLimit(valueExpression), false, false, sorting);
        default:
            throw ExceptionFactory.CreateUnexpectedEnumException(opType);
        }
    }
    private FilterSource<T> CreateConjunctedWhere(FilterSource<T> cache, Expression tree, int order) {
        // Handles AndAlso. The left side serves the current sort position and the right side the
        // next one.
        if (tree.NodeType != ExpressionType.AndAlso) {
            return null;
        }
        BinaryExpression binex = tree as BinaryExpression;
        var left = CreateCachedWhere(cache, binex.Left, order);
        var right = CreateCachedWhere(cache, binex.Right, order + 1);
        // First the two independently planned sides are asked to combine into one source.
        var cw = left.TryMerge(right, ToggleState.Enabled);
        if (cw != null) {
            return cw;
        }
        // When they cannot combine, the right plan is dropped via Refresh. The right side is then
        // planned again with left as its context, so it works on the left side's results.
        right.Refresh();

        return CreateCachedWhere(left, binex.Right, order + 1);
    }
    /// <summary>
    /// Plans both sides under the same context and sort position, then applies op. If op returns
    /// null or throws, the finally blocks Refresh both plans, the right one first. success marks
    /// whether the result was kept.
    /// </summary>
    private FilterSource<T> Compare(FilterSource<T> cache, BinaryExpression binex, int order, Func<FilterSource<T>, FilterSource<T>, FilterSource<T>> op) {
        FilterSource<T> success = null;
        FilterSource<T> left = CreateCachedWhere(cache, binex.Left, order);
        try {
            FilterSource<T> right = CreateCachedWhere(cache, binex.Right, order);
            try {
                return success = op(left, right);
            } finally {
                if (success == null) {
                    right.Refresh();
                }
            }
        } finally {
            if (success == null) {
                left.Refresh();
            }
        }

    }

    private FilterSource<T> CreateDisjunctedWhere(FilterSource<T> cache, Expression tree, int order) {
        if (tree.NodeType != ExpressionType.OrElse) {
            return null;
        }

        BinaryExpression binex = tree as BinaryExpression;
        // First try for OrElse: let the two side plans merge themselves, keeping the sort
        // position.
        FilterSource<T> success = Compare(cache, binex, order, (left, right) => left.TryMerge(right, ToggleState.Disabled));
        if (success == null) {
            // The second attempt passes order -1, so it is unordered. It only unions two index
            // queries over the same index definition under the same parent; anything else returns
            // null.
            success = Compare(cache, binex, -1, (left, right) => {
                var x = left as IndexQueryBase<T>;
                var y = right as IndexQueryBase<T>;
                if (x == null || y == null) {
                    return null;
                }
                // Both sides must come from the same index definition instance over the same items
                // instance before they are joined in an OR filter.
                if (!ReferenceEquals(x.IndexSource.definition, y.IndexSource.definition) || !ReferenceEquals(x.IndexSource.items, y.IndexSource.items)) {
                    return null;
                }
                return CreateCompiledWhere(x, y);
            });
        }
        return success;
    }
    private FilterSource<T> CreateStartsWithWhere(FilterSource<T> cache, Expression tree, int order) {
        // Hints can wrap the StartsWith call itself and, separately, the string it is called on;
        // both are unwrapped.
        ConverterResult hints = Hints.ExtractHint(ref tree);
        if (hints == ConverterResult.Computed) {
            return null;
        }

        if (tree.NodeType != ExpressionType.Call) {
            return null;
        }

        MethodCallExpression call = tree as MethodCallExpression;
        if (call.Method.DeclaringType != typeof(string) || call.Method.Name != "StartsWith") {
            return null;
        }

        tree = call.Object;
        hints = Hints.ExtractHint(ref tree);
        if (hints == ConverterResult.Computed) {
            return null;
        }
        IndexCandidate<T> meta = cache.PlanExpression(tree, Hints.IsOptionalIndex(hints));
        if (meta.IsEmpty) {
            if (Hints.IsRequiredIndex(hints)) {
                throw ExceptionForForce(tree);
            }
            return null;
        }

        // The chosen index must support prefix search; otherwise the node falls through unless a
        // hint requires the index.
        if (!meta.definition.Algorithm.PrefixSearch) {
            if (Hints.IsRequiredIndex(hints)) {
                throw new QueryOptimizationException(StringExtensions.InvariantFormat(
                    EMOptimization.LogOp_IndexDoesntSupportStartsWith, tree, meta.definition.Algorithm));
            }
            return null;
        }
        // The one-argument form is accepted. The two-argument form is accepted only with a
        // constant comparison of CurrentCulture, or of InvariantCulture when the index locale is
        // the invariant culture. The three-argument form is never planned.
        if (call.Arguments.Count == 2) {
            var expConst = call.Arguments[1] as ConstantExpression;
            if (expConst == null) {
                return null;
            }
            var compare = (StringComparison)expConst.Value;
            if (compare != StringComparison.CurrentCulture && (compare != StringComparison.InvariantCulture || meta.definition.Locale != CultureInfo.InvariantCulture)) {
                return null;
            }
        } else if (call.Arguments.Count == 3) {
            return null;
        }
        // The prefix argument is reduced to a string constant, and the scan follows the current
        // sort position.
        return new PrefixFilter<T>(meta, call.Arguments[0].ToConst<string>(), GetSorting(order));
    }
    private FilterSource<T> CreateInWhere(FilterSource<T> cache, Expression tree, int order) {

        if (tree.NodeType != ExpressionType.Call) {
            return null;
        }

        MethodCallExpression call = tree as MethodCallExpression;
        // Only the method name is checked here; the argument shapes below decide whether the call
        // is a membership test.
        if (call.Method.Name != "Contains") {
            return null;
        }

        Expression collection, element;
        // Instance form: the receiver must be an IEnumerable of the argument's type and must not
        // depend on the item, while the argument must. Example: ids.Contains(x.Id) with a
        // List<int> receiver.
        if (call.Object != null && call.Arguments.Count == 1
            && typeof(IEnumerable<>).MakeGenericType(call.Arguments[0].Type).IsAssignableFrom(call.Object.Type)
            && !HasParameter(call.Object)
            && HasParameter(call.Arguments[0])
        ) {
            // IEnumerable<Y>.Contains(x)
            // list.Contains(el)
            collection = call.Object;
            element = call.Arguments[0];
        } else if (call.Method.IsStatic && call.Arguments.Count == 2
            && typeof(IEnumerable<>).MakeGenericType(call.Arguments[1].Type).IsAssignableFrom(call.Arguments[0].Type)
            && !HasParameter(call.Arguments[0])
            && HasParameter(call.Arguments[1])
        ) {
            // Enumerable.Contains(IEnumerable<Y>, Y)
            // Queryable.Contains(IQueryable<Y>, Y)
            collection = call.Arguments[0];
            element = call.Arguments[1];
        } else {
            return null;
        }

        ConverterResult hints = Hints.ExtractHint(ref element);
        if (hints == ConverterResult.Computed) {
            return null;
        }
        IndexCandidate<T> meta = cache.PlanExpression(element, Hints.IsOptionalIndex(hints));
        if (meta.IsEmpty) {
            if (Hints.IsRequiredIndex(hints)) {
                throw ExceptionForForce(tree);
            }
            return null;
        }

        // The Contains method is passed along so the plan can use it for the membership check.
        return CreateCompiledWhere(meta, collection, call.Method, GetSorting(order));
    }

    OrderMode IFilterOperator.Order {
        get {
            // Filter-only mode preserves the input order. No sort keys means no order (null).
            // Otherwise the sort keys become a key-component order.
            if (_orderMode == null) {
                if (FilterOnly) {
                    _orderMode = OrderMode.Preserved;
                } else if (SortSpec == null || SortSpec.Keys.Count == 0) {
                    _orderMode = null;
                } else {
                    _orderMode = new KeyComponentOrder(new ReadOnlyCollection<IKeyComponent>(
                        SortSpec.Keys.Cast<IKeyComponent>().ToList()));
                }
            }
            return _orderMode;
        }
    }

    bool IFilterOperator.IsOrdered {
        get {
            return true;
        }
    }

    IFilterOperator IFilterOperator.Clone(IOperator source, LambdaExpression predicate) {
        // The existing function is reused when the same expression instance comes back, so an
        // unchanged source and predicate return this operator itself.
        Function<T, bool> function = predicate == Predicate3.Expression ? Predicate3 : new Function<T, bool>(predicate);
        if (source == Input && function == Predicate3) {
            return this;
        }
        return new IndexedSelection<T>(source as SourceBase<T>, function, FilterOnly, SortSpec);
    }

    IFilterOperator IFilterOperator.WithOrderBy(OrderMode order) {
        // A null order means: index-planned with no sort keys. A result equal to the current state
        // is returned as this.
        if (order == null) {
            if (!FilterOnly && SortSpec == null) {
                return this;
            }
            return new IndexedSelection<T>(Input, Predicate3, false, null);
        }
        // Preserved maps to filter-only mode, which keeps the input order.
        if (ReferenceEquals(order, OrderMode.Preserved)) {
            if (FilterOnly) {
                return this;
            }
            return new IndexedSelection<T>(Input, Predicate3, true, null);
        }
        // Any other order is taken as a KeyComponentOrder, and its components become the sort
        // spec.
        OrderSpec<T> spec = new OrderSpec<T>((order as KeyComponentOrder).KeyComponents);
        if (SortSpec == spec) {
            return this;
        }
        return new IndexedSelection<T>(Input, Predicate3, false, spec);
    }

    protected override SourceBase<T> Clone(SourceBase<T> newSource) {
        Argument.NotNull(newSource, "newSource");
        return new IndexedSelection<T>(newSource, Predicate3, FilterOnly, SortSpec);
    }
}
