/*
 * Joins two sources on equal keys, picking a strategy each time the cached result must be rebuilt.
 * If neither side has a usable index scanner, it uses a LINQ hash join, or a merge join when a
 * sort order is requested; otherwise it drives the join from one or both scanners. JoinBase holds
 * the two JoinInput structs (source plus normalized key selector) and the requested order, and
 * Prepare turns each one into a PreparedInput with an optional scanner. The built sequence and its
 * order are cached until either source's index change count moves or the current culture changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

using C1;
using C1.LiveLinq;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// Serves as inner bits of #Join implementation.
/// </summary>
/// <remarks>This type should be regarded as implementation details only and is
/// therefore not part of the public API.</remarks>
internal sealed class JoinQuery<TOuter, TInner, TKeyType, TResultElement>
    : JoinBase<TOuter, TInner, TKeyType, TResultElement>, IOrderableOperator, IBinaryOperator, IOperator, IOperatorFactory
{
    /// <summary>
    /// Built on first use by SwappedResultSelector and reused; needed when only the inner side has
    /// a scanner, because the scanner's element type must come first in the selector.
    /// </summary>
    private Function<TInner, TOuter, TResultElement> _swappedResultSelector;
    private Function<TResultElement, TOuter> _invOuterKeySelector;
    /// <summary>
    /// A separate flag rather than a null check, so a null inverse is also remembered and inversion
    /// is attempted only once.
    /// </summary>
    private bool _invertedOuterKeySelectorCreated;
    private Function<TResultElement, TInner> _invInnerKeySelector;
    private bool _invertedInnerKeySelectorCreated;
    /// <summary>
    /// Cached join result; InitializeEnumeration replaces it when the indexes or the culture
    /// change.
    /// </summary>
    private IEnumerable<TResultElement> _sequence;
    /// <summary>
    /// Culture that was current when _sequence was built; string keys compare differently under
    /// another culture.
    /// </summary>
    private CultureInfo _culture;
    /// <summary>
    /// Comparer last used by the merge join path; rebuilt on every merge join build.
    /// </summary>
    private IComparer<TKeyType> innerKeyComparer;
    /// <summary>
    /// Order of the cached result, or null when the chosen strategy gives no known order.
    /// </summary>
    private OrderSpec<TResultElement> _resultOrder;

    public Function<TOuter, TInner, TResultElement> ResultSelector { get; private set; }

    /// <summary>
    /// Also exposed through IOrderableOperator.ProjectionSelector in JoinBase.
    /// </summary>
    public override LambdaExpression BuildResultExpression()
    {
        return ResultSelector.Expression;
    }

    private Function<TInner, TOuter, TResultElement> SwappedResultSelector
    {
        get
        {
            if (_swappedResultSelector == null)
                _swappedResultSelector = ResultSelector.Swap();
            return _swappedResultSelector;
        }
    }

    internal override Function<TResultElement, TOuter> OuterInverse
    {
        get
        {
            if (!_invertedOuterKeySelectorCreated)
            {
                // Runs once; the flag is set even when InvertFirst yields null.
                _invOuterKeySelector = ResultSelector.InvertFirst();
                _invertedOuterKeySelectorCreated = true;
            }
            return _invOuterKeySelector;
        }
    }

    internal override Function<TResultElement, TInner> InnerInverse
    {
        get
        {
            if (!_invertedInnerKeySelectorCreated)
            {
                _invInnerKeySelector = ResultSelector.InvertSecond();
                _invertedInnerKeySelectorCreated = true;
            }
            return _invInnerKeySelector;
        }
    }

    /// <summary>
    /// Rejects null arguments before wrapping the enumerables as indexable sequences and turning
    /// the expressions into Function objects, then defers to the SourceBase overload.
    /// </summary>
    public JoinQuery(
        IEnumerable<TOuter> outer,
        IEnumerable<TInner> inner,
        Expression<Func<TOuter, TKeyType>> outerKeySelector,
        Expression<Func<TInner, TKeyType>> innerKeySelector,
        Expression<Func<TOuter, TInner, TResultElement>> resultSelector,
        Order order)
        : this(
            IndexedQueryExtensions.ToIndexableSequence<TOuter>(Argument.ArgNotNull(outer, "outer")),
            IndexedQueryExtensions.ToIndexableSequence<TInner>(Argument.ArgNotNull(inner, "inner")),
            Lambda.ToFunc<TOuter, TKeyType>(Argument.ArgNotNull(outerKeySelector, "outerKeySelector")),
            Lambda.ToFunc<TInner, TKeyType>(Argument.ArgNotNull(innerKeySelector, "innerKeySelector")),
            Lambda.ToFunc<TOuter, TInner, TResultElement>(Argument.ArgNotNull(resultSelector, "resultSelector")),
            order)
    {
    }

    /// <summary>
    /// Besides these null checks, the JoinBase constructor also throws when either JoinInput is not
    /// valid.
    /// </summary>
    public JoinQuery(SourceBase<TOuter> outer, SourceBase<TInner> inner, Function<TOuter, TKeyType> outerKeySelector, Function<TInner, TKeyType> innerKeySelector, Function<TOuter, TInner, TResultElement> resultSelector, Order order)
        : base(OperatorType.Join,
            new JoinInput<TOuter>(Argument.ArgNotNull(outer, "outer"), Argument.ArgNotNull(outerKeySelector, "outerKeySelector")),
            new JoinInput<TInner>(Argument.ArgNotNull(inner, "inner"), Argument.ArgNotNull(innerKeySelector, "innerKeySelector")),
            order)
    {
        Argument.NotNull(resultSelector, "resultSelector");
        this.ResultSelector = resultSelector;
    }

    /// <summary>
    /// Reuses existing JoinInput values, for example from WithOrder. Because they are structs, they
    /// are copied, and their index versions come along.
    /// </summary>
    internal JoinQuery(JoinInput<TOuter> outer, JoinInput<TInner> inner, Function<TOuter, TInner, TResultElement> selector, Order order)
        : base(OperatorType.Join, outer, inner, order)
    {
        this.ResultSelector = selector;
    }

    /// <summary>
    /// Forces a build first, because _resultOrder is only set by BuildSequence for the strategy
    /// that was actually chosen.
    /// </summary>
    public override OrderSpec<TResultElement> Order
    {
        get
        {
            this.InitializeEnumeration();
            return _resultOrder;
        }
    }

    public override IEnumerator<TResultElement> GetEnumerator()
    {
        this.InitializeEnumeration();
        return _sequence.GetEnumerator();
    }

    /// <summary>
    /// Rebuilds when nothing is cached yet, when either source's index change count differs from
    /// the recorded version, or when the current culture changed. For example, after an index is
    /// added to the outer source, the next call re-prepares and may switch from a hash join to an
    /// index join. Versions are marked after building, so any index change made during Prepare
    /// counts as already seen. outerInput and innerInput are struct fields, so MarkIndexVersion
    /// must be called on the fields themselves; on a copy the update would be lost.
    /// </summary>
    private void InitializeEnumeration()
    {
        if (_sequence == null || outerInput.IsIndexStale || innerInput.IsIndexStale || _culture != CultureInfo.CurrentCulture)
        {
            _sequence = BuildSequence();
            outerInput.MarkIndexVersion();
            innerInput.MarkIndexVersion();
            _culture = CultureInfo.CurrentCulture;
        }
    }

    /// <summary>
    /// Clears _resultOrder first so that a stale order never survives a strategy change; each
    /// branch below sets it again when it can.
    /// </summary>
    private IEnumerable<TResultElement> BuildSequence()
    {
        _resultOrder = null;
        PreparedInput<TOuter> outer = outerInput.Prepare();
        PreparedInput<TInner> inner = innerInput.Prepare();
        IEnumerable<TResultElement> result;
        if (outer.indexScanner == null)
        {
            if (inner.indexScanner == null)
            {
                // With no scanners and no requested order, a plain hash join is used, and its
                // order stays null.
                if (SortOrder == C1.LiveLinq.Order.Undefined)
                    return Enumerable.Join<TOuter, TInner, TKeyType, TResultElement>(outer.items, inner.items, outer.keySelector.AsDelegate(), inner.keySelector.AsDelegate(), ResultSelector.AsDelegate());

                // The merge join's output order is derived from both key selectors and the result
                // selector.
                _resultOrder = OrderSpec<TResultElement>.Combine<TInner, TOuter, TResultElement, TKeyType>(SortOrder, outerInput.KeySelector, innerInput.KeySelector, ResultSelector);

                // The key comparer comes from the outer key expression under the current culture;
                // the merge join receives it together with the ascending flag (false means
                // descending).
                innerKeyComparer = ComparerExtensions.CreateKeyComparer<TOuter, TKeyType>(outerInput.KeySelector.Expression, true, CultureInfo.CurrentCulture);
                return Algorithms.MergeJoin<TOuter, TInner, TKeyType, TResultElement>(Enumerable.AsEnumerable<TOuter>(outerInput.Source), innerInput.Source, outerInput.KeySelector.AsDelegate(), innerInput.KeySelector.AsDelegate(), innerKeyComparer, SortOrder == C1.LiveLinq.Order.Ascending, ResultSelector.AsDelegate());
            }
            // Only the inner side is indexed: the inner scanner is probed with each outer item's
            // key. This is why the swapped selector (inner, outer) is passed.
            result = IndexScanExtensions.JoinScannerWithSequence<TInner, TOuter, TKeyType, TResultElement>(inner.indexScanner, outer.items, outer.keySelector, SwappedResultSelector, JoinOperator.Equal, SortOrder);
        }
        else if (inner.indexScanner == null)
        {
            // Only the outer side is indexed: the outer scanner is probed with the inner items.
            result = IndexScanExtensions.JoinScannerWithSequence<TOuter, TInner, TKeyType, TResultElement>(outer.indexScanner, inner.items, inner.keySelector, ResultSelector, JoinOperator.Equal, SortOrder);
        }
        else
        {
            // Both sides have scanners, so they are joined with each other directly.
            result = IndexScanExtensions.JoinScannersWithOperator<TOuter, TInner, TKeyType, TResultElement>(outer.indexScanner, inner.indexScanner, ResultSelector, JoinOperator.Equal, SortOrder);
        }

        // An order is reported only when the scanner join returns an IOrderedSequence.
        IOrderedSequence<TResultElement> ordered = result as IOrderedSequence<TResultElement>;
        if (ordered != null)
            _resultOrder = ordered.Order;
        return result;
    }

    /// <summary>
    /// Returns this instance when the order is unchanged; otherwise it returns a new query over the
    /// same inputs, which builds its sequence afresh.
    /// </summary>
    public override IOrderableOperator WithOrder(Order order)
    {
        if (order == this.SortOrder)
            return this;
        return new JoinQuery<TOuter, TInner, TKeyType, TResultElement>(outerInput, innerInput, ResultSelector, order);
    }

    /// <summary>
    /// Returns this instance only when both sources are the same references; any other pair gets a
    /// new query with the same key selectors, result selector and order.
    /// </summary>
    public override IBinaryOperator Clone(IOperator outer, IOperator inner)
    {
        if ((object)OuterInput.Source == outer)
            if ((object)InnerInput.Source == inner)
                return this;

        return new JoinQuery<TOuter, TInner, TKeyType, TResultElement>(outer as SourceBase<TOuter>, inner as SourceBase<TInner>, OuterInput.KeySelector, InnerInput.KeySelector, this.ResultSelector, this.SortOrder);
    }
}

/// <summary>
/// Shared state of join operators: the two inputs, the requested sort order and lazily computed
/// inverses, which are null unless a subclass overrides them.
/// </summary>
internal abstract class JoinBase<TOuter, TInner, TKeyType, TResultElement>
    : SourceBase<TResultElement>, IOrderableOperator, IBinaryOperator, IOperator, IOperatorFactory
{
    internal JoinInput<TOuter> outerInput;
    internal JoinInput<TInner> innerInput;

    public abstract IBinaryOperator Clone(IOperator outer, IOperator inner);

    public abstract LambdaExpression BuildResultExpression();

    public abstract IOrderableOperator WithOrder(Order order);

    public JoinInput<TOuter> OuterInput
    {
        get { return outerInput; }
    }

    public JoinInput<TInner> InnerInput
    {
        get { return innerInput; }
    }

    IOperator IBinaryOperator.Left
    {
        get { return OuterInput.Source; }
    }

    LambdaExpression IOrderableOperator.KeySelector
    {
        get { return OuterInput.KeySelector.Expression; }
    }

    IOperator IBinaryOperator.Right
    {
        get { return InnerInput.Source; }
    }

    LambdaExpression IOrderableOperator.SecondKeySelector
    {
        get { return InnerInput.KeySelector.Expression; }
    }

    LambdaExpression IOrderableOperator.ProjectionSelector
    {
        get { return BuildResultExpression(); }
    }

    public Order SortOrder { get; private set; }

    internal virtual Function<TResultElement, TOuter> OuterInverse
    {
        get { return null; }
    }

    internal virtual Function<TResultElement, TInner> InnerInverse
    {
        get { return null; }
    }

    protected JoinBase(OperatorType opType, JoinInput<TOuter> outer, JoinInput<TInner> inner, Order order)
        : base(opType)
    {
        // Both the source and the key selector of each input must be present.
        Argument.ThrowIf(!outer.IsValid, "outer");
        Argument.ThrowIf(!inner.IsValid, "inner");
        outerInput = outer;
        innerInput = inner;
        this.SortOrder = order;
    }

    /// <summary>
    /// Removes a hint from the key selector's body. The lambda is rebuilt only when the body
    /// changed, and it reuses the original parameter so that references in the body still bind.
    /// Returns what the hint asked for.
    /// </summary>
    private static ConverterResult ApplyHints<TSource>(ref Expression<Func<TSource, TKeyType>> keySelector)
    {
        Expression body = keySelector.Body;
        ConverterResult result = Hints.ExtractHint(ref body);
        if (body != keySelector.Body)
            keySelector = Expression.Lambda<Func<TSource, TKeyType>>(body, keySelector.Parameters[0]);
        return result;
    }

    /// <summary>
    /// Updates keySelector to its hint-free form through ref. A Computed hint means no index is
    /// used. Otherwise a scanner is found or created; an optional-index hint allows creation only
    /// when the source is already indexed. When a required-index hint gets no scanner, an exception
    /// is thrown.
    /// </summary>
    private static IIndexScanner<TSource, TKeyType> FindIndexScanner<TSource>(SourceBase<TSource> source, ref Function<TSource, TKeyType> keySelector)
    {
        Expression<Func<TSource, TKeyType>> expression = keySelector.Expression;
        ConverterResult result = ApplyHints(ref expression);
        if (expression != keySelector.Expression)
            keySelector = Lambda.ToFunc<TSource, TKeyType>(expression);

        if (result == ConverterResult.Computed)
            return null;

        IIndexScanner<TSource, TKeyType> scanner = source.Indexes.FindOrCreateScanner<TKeyType>(keySelector, Hints.IsOptionalIndex(result) && source.Indexes.IsIndexed);
        if (scanner == null && Hints.IsRequiredIndex(result))
            throw Hints.CreateForcedIndexingFailure(keySelector.Expression, null);
        return scanner;
    }

    /// <summary>
    /// Always reported as sorted, whatever SortOrder is.
    /// </summary>
    bool IOrderableOperator.IsSorted
    {
        get { return true; }
    }

    ///<summary>
    /// Represents a join input, consisting of a Source as well as a key selector.
    ///</summary>
    public struct JoinInput<TSource>
    {
        /// <summary>
        /// Starts at -1 to mean never marked, which makes IsIndexStale compare against a value no
        /// marking has recorded.
        /// </summary>
        internal int indexVersion;
        private IComparer<TSource> _comparer;

        public SourceBase<TSource> Source { get; private set; }
        public Function<TSource, TKeyType> KeySelector { get; private set; }

        internal JoinInput(SourceBase<TSource> source, Function<TSource, TKeyType> keySelector)
            : this()
        {
            Source = source;
            // The key selector is stored normalized, so later comparisons and index lookups use
            // the normalized form.
            KeySelector = ExpressionHelper.Normalize<TSource, TKeyType>(keySelector);
            indexVersion = -1;
        }

        /// <summary>
        /// items is always the whole source. The scanner is dropped if its algorithm cannot join,
        /// or if the key is a string and the index's locale differs from the current culture, since
        /// string order depends on culture. The returned key selector is the hint-free one even
        /// when no scanner is kept.
        /// </summary>
        internal PreparedInput<TSource> Prepare()
        {
            PreparedInput<TSource> prepared = new PreparedInput<TSource> { items = Source };
            Function<TSource, TKeyType> keySelector = KeySelector;
            prepared.indexScanner = FindIndexScanner(Source, ref keySelector);
            if (prepared.indexScanner != null)
            {
                if (!prepared.indexScanner.Definition.Algorithm.SupportsJoin
                    || KeySelector.Expression.Body.Type == typeof(string) && prepared.indexScanner.Definition.Locale != CultureInfo.CurrentCulture)
                    prepared.indexScanner = null;
            }
            prepared.keySelector = keySelector;
            return prepared;
        }

        internal bool IsIndexStale
        {
            get { return Source.Indexes.ChangeCount != indexVersion; }
        }

        internal void MarkIndexVersion()
        {
            indexVersion = Source.Indexes.ChangeCount;
        }

        public bool IsValid
        {
            get { return Source != null && KeySelector != null; }
        }

        /// <summary>
        /// Unwraps one ordering layer, then optimizes the source. Returns true and replaces Source
        /// only when the result is a different object. As a struct method, it must run on the
        /// stored field to take effect.
        /// </summary>
        internal bool AdvanceSource()
        {
            // Unwrap any ordering first, if present.
            SourceBase<TSource> source = Source;
            if (source.OpType == OperatorType.Ordering)
                source = (source as OrderedSource<TSource>).Input;

            source = source.GetOptimized();

            // no change, return false
            if (Source == source)
                return false;

            Source = source;
            return true;
        }

        internal void SetComparer(IComparer<TSource> comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// Buffers the whole source and sorts it with the comparer set through SetComparer; count
        /// is the number of valid entries in items.
        /// </summary>
        internal void BuildSortedArray(out TSource[] items, out int count)
        {
            ItemBuffer<TSource> buffer = new ItemBuffer<TSource>((IEnumerable<TSource>)Source);
            buffer.Sort(_comparer);
            items = buffer.Items;
            count = buffer.Count;
        }
    }

    /// <summary>
    /// Per-build result of Prepare: a null indexScanner means the join must work from items with
    /// keySelector.
    /// </summary>
    internal struct PreparedInput<TSource>
    {
        public Function<TSource, TKeyType> keySelector;
        public IIndexScanner<TSource, TKeyType> indexScanner;
        public IEnumerable<TSource> items;
    }
}
