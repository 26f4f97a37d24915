/*
 * Groups the items of an indexed source by a key that is split into components, one per leaf of
 * the key expression. Create breaks the key selector into those components and into a key-builder
 * lambda with one parameter per component. The constructors then move ordered components to the
 * front, build per-component comparers and the group order spec. Enumeration picks one of three
 * strategies, in turn: grouping straight from a chain of nested index queries, building such a
 * chain by scanning indexes, or an in-memory group-by. The chosen sequence is cached until the
 * culture or, for some keys, the source's index change count differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// A grouping operator whose key components may be ordered and may be served by indexes of the
/// input.
/// </summary>
internal class GroupByOperator<TSource, TKey, TElement> : SourcedQuery<IGrouping<TKey, TElement>, TSource>, IKeyedOrderOperator, IUnaryOperator, IOperator, IOperatorFactory
{
  // Fields
  private Function<TSource, TElement> _elementSelector;
  /// <summary>
  /// Composed selector from source item to full key, built by InitializeKeyBuilderInfos; used by
  /// the in-memory fallbacks.
  /// </summary>
  private Function<TSource, TKey> _keySelector;
  /// <summary>
  /// After construction the ordered components come first, and component i matches key-builder
  /// parameter i.
  /// </summary>
  private ReadOnlyCollection<KeyComponent> _keyComponents;
  /// <summary>
  /// Lambda whose parameters are the component values and whose body builds the TKey.
  /// </summary>
  private LambdaExpression _keyBuilder;
  private IList<IKeyComponent> _keys;
  /// <summary>
  /// Position of the first component whose hints require an index, or -1; FallbackGroupBy throws
  /// when it is set.
  /// </summary>
  private readonly int _requiredIndexIndex;
  /// <summary>
  /// Set when any component yields a string, so a culture change forces the string comparers to be
  /// rebuilt.
  /// </summary>
  private readonly bool _hasStringContentType;
  /// <summary>
  /// True only when every component carries the Computed hint; then both index strategies are
  /// skipped and index changes do not invalidate the cache.
  /// </summary>
  private readonly bool _hasCompareIndexedFlag;
  /// <summary>
  /// True when the key builder is a one-parameter identity such as k1 =&gt; k1, so the key is the
  /// single component value.
  /// </summary>
  private bool _sourceKey;
  private OrderSpec<IGrouping<TKey, TElement>> _orderKey;
  private IComparer<TKey> _comparer;
  /// <summary>
  /// Count of ordered components, which occupy the leading positions of _keyComponents.
  /// </summary>
  private int _orderedComponentsCount;
  /// <summary>
  /// Cached result of the last strategy run, returned by GetEnumerator until it is invalidated.
  /// </summary>
  private IEnumerable<IGrouping<TKey, TElement>> _enumerable;
  /// <summary>
  /// Input.Indexes.ChangeCount at the time _enumerable was built.
  /// </summary>
  private int _enumerableVersion;
  /// <summary>
  /// Culture under which _comparer was last built or adapted.
  /// </summary>
  private CultureInfo _comparerCulture;

  /// <summary>
  /// Read by CalcKeyBuilder to fetch a component value from an ancestor index group.
  /// </summary>
  private static readonly MethodInfo getAncestorGroupKeyMethod = typeof(IndexedGroup<TSource>).GetMethod("GetAncestorKey", BindingFlags.Instance | BindingFlags.NonPublic);
  /// <summary>
  /// Group Key property, used by ToGroupOrderKey to order groups by a component of their key.
  /// </summary>
  private static readonly PropertyInfo IGroupingKeyProp = typeof(IGrouping<TKey, TElement>).GetProperty("Key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.ExactBinding);

  // Properties
  public Function<TSource, TElement> ElementSelector
  {
    get { return _elementSelector; }
    private set { _elementSelector = value; }
  }

  /// <summary>
  /// The element selector's expression is reported as the second key selector of this keyed
  /// operator.
  /// </summary>
  LambdaExpression IKeyedOrderOperator.SecondKeySelector
  {
    get { return ElementSelector.Expression; }
  }

  /// <summary>
  /// Returns this when both the source and the key list are the same references. Otherwise it
  /// builds a new operator. Components owned by this operator are replaced by unowned copies from
  /// WithOrder, because the main constructor rejects components that already have an owner.
  /// </summary>
  public IKeyedOrderOperator Clone(IOperator source, IEnumerable<IKeyComponent> keys, LambdaExpression keyBuilder)
  {
    if (ReferenceEquals(source, Input) && ReferenceEquals(keys, _keys))
      return this;
    return new GroupByOperator<TSource, TKey, TElement>(source as SourceBase<TSource>, keys.Cast<KeyComponent>().Select(k => k != null && k.Owner == this ? k.WithOrder(k.Order) : k), keyBuilder, ElementSelector);
  }

  public Function<TSource, TKey> KeySelectorFunction
  {
    get { return _keySelector; }
    private set { _keySelector = value; }
  }

  public ReadOnlyCollection<KeyComponent> KeyComponents
  {
    get { return _keyComponents; }
    private set { _keyComponents = value; }
  }

  public LambdaExpression FirstKeySelector
  {
    get { return _keyBuilder; }
    private set { _keyBuilder = value; }
  }

  public IList<IKeyComponent> Keys
  {
    get
    {
      // The adapter is created on first access and reused afterwards.
      if (_keys == null)
        _keys = new ListAdapter<IKeyComponent>((IList)_keyComponents);
      return _keys;
    }
  }

  public override OrderSpec<IGrouping<TKey, TElement>> Order
  {
    get { return _orderKey; }
  }

  public bool HasOrderedKeys
  {
    // Ordered components sit in front, so a non-zero count means at least the first one is
    // ordered.
    get { return _orderedComponentsCount > 0; }
  }

  // Methods
  private void TryCalculateOrderBy()
  {
    // Only comparers for string components are rebuilt, under the current culture; the other
    // comparers are kept. For a composite comparer, sub-comparer i is paired with component i.
    if (HasOrderedKeys)
    {
      var comp = _comparer as ComparerExtensions.CompositeComparer<TKey>;
      if (comp == null)
        _comparer = AdaptOrderBy(_comparer, _keyComponents[0]);
      else
        for (int i = 0; i < comp._subComparers.Length; i++)
          comp._subComparers[i] = AdaptOrderBy(comp._subComparers[i], _keyComponents[i]);
      // Records the culture so that TryHandleGroupByEnumerator can detect a later change.
      _comparerCulture = CultureInfo.CurrentCulture;
    }
  }
  private static IComparer<TKey> AdaptOrderBy(IComparer<TKey> comp, KeyComponent info)
  {
    // Non-string values compare independently of culture, so only string components get a new
    // comparer.
    if (info.KeyType != typeof(string))
      return comp;
    else
      return info.CreateComparer();
  }
  private void TryCalculateComparer()
  {
    // For every component, ordered or not, KeyLambda is set from Lambda.Invert of the key builder
    // at position i. This gives a function from TKey to that component's value, on which the
    // component's comparer works. A null inversion means the component cannot be read back from a
    // key, and construction fails.
    if (HasOrderedKeys)
    {
      var keyComparers = new IComparer<TKey>[_keyComponents.Count];
      for (int i = 0; i < _keyComponents.Count; i++)
      {
        var info = _keyComponents[i];
        info.KeyLambda = Lambda.Invert(_keyBuilder, i);
        if (info.KeyLambda == null)
          throw new ArgumentException(StringExtensions.InvariantFormat(EMOptimization.Grouping_KeyIsNotInvertable, info, _keyBuilder));
        keyComparers[i] = info.CreateComparer();
      }
      // A single component uses its comparer directly; several are combined in component order, so
      // the ordered components, which come first, decide first.
      if (keyComparers.Length == 1)
        _comparer = keyComparers[0];
      else
        _comparer = new ComparerExtensions.CompositeComparer<TKey>(keyComparers);
      _comparerCulture = CultureInfo.CurrentCulture;
    }
  }
  private void InitializeKeyBuilderInfos()
  {
    // Replaces each key-builder parameter with the body of its component's selector over one
    // shared parameter. For example, (k1, k2) => new { A = k1, B = k2 } with components x => x.A
    // and x => x.B becomes x => new { A = x.A, B = x.B }.
    var keyBuilderParametersAsKeyInfoKeyExpression = Expression.Parameter(typeof(TSource), "x");
    var keyExp = _keyBuilder.Body.Replace(exp => exp.NodeType == ExpressionType.Parameter,
      exp =>
      {
        int index = _keyBuilder.Parameters.IndexOf(exp as ParameterExpression);
        // Parameters that do not belong to the key builder, such as inner lambda parameters, are
        // left untouched.
        if (index == -1) return exp;
        return _keyComponents[index].KeySelector.ExtractBody(keyBuilderParametersAsKeyInfoKeyExpression);
      });
    _keySelector = new Function<TSource, TKey>(keyExp, keyBuilderParametersAsKeyInfoKeyExpression);
  }

  private void CheckKeyBuilderValidity()
  {
    // Each component needs exactly one key-builder parameter.
    if (_keyBuilder.Parameters.Count != _keyComponents.Count)
      throw new ArgumentException(EMOptimization.Grouping_InvalidKeyBuilderParameterCount, "keyBuilder");
    if (!typeof(TKey).IsAssignableFrom(_keyBuilder.Body.Type))
      throw new ArgumentException(EMOptimization.Grouping_InvalidKeyBuilderBodyType);
    // Reference equality of body and parameter detects k1 => k1, so CalcKeyBuilder can read the
    // group's own key.
    _sourceKey = _keyBuilder.Parameters.Count == 1 && _keyBuilder.Body == _keyBuilder.Parameters[0];
    // Composite keys must be built by a constructor call.
    if (_keyBuilder.Parameters.Count > 1 && !(_keyBuilder.Body is NewExpression))
      throw new NotSupportedException(EMOptimization.Grouping_InvalidCompositeKeyBuilderBody);
  }

  /// <summary>
  /// Moves ordered components to the front while swapping the key-builder parameters in step, so
  /// that parameter i still names component i. For the orders [Unordered, Asc, Desc]: i=1 swaps 1
  /// and 0, giving [Asc, U, Desc] with the marker at 1; i=2 swaps 2 and 1, giving [Asc, Desc, U].
  /// Ordered components keep their relative order, but unordered ones may be permuted.
  /// </summary>
  private IList<KeyComponent> CheckKeyComponentsValidity(IEnumerable<KeyComponent> keyComponentsCollection)
  {
    var keyComponents = new List<KeyComponent>(keyComponentsCollection);
    if (keyComponents.Count == 0)
      throw new ArgumentException(EMOptimization.Grouping_KeyCollectionIsEmpty, "keyComponents");
    var keyBuilderParameters = _keyBuilder.Parameters.ToArray();
    int rearrangeIndex = -1;
    for (int i = 0; i < keyComponents.Count; i++)
    {
      var key = keyComponents[i];
      if (key == null)
        throw new ArgumentException(EMOptimization.Grouping_KeyCollectionContainsNull, "keyComponents");
      if (key.Order == C1.LiveLinq.Order.Unordered)
      {
        if (rearrangeIndex == -1)
          rearrangeIndex = i;
      }
      else
      {
        _orderedComponentsCount++;
        if (rearrangeIndex != -1)
        {
          keyComponents.Swap(i, rearrangeIndex);
          keyBuilderParameters.Swap(i, rearrangeIndex);
          rearrangeIndex++;
        }
      }
    }
    if (_orderedComponentsCount > 0)
    {
      // The body is unchanged and only the parameter list is reordered, so the key still builds
      // the same way.
      _keyBuilder = Expression.Lambda(_keyBuilder.Body, keyBuilderParameters);
    }
    return keyComponents;
  }

  private void CalculateOrderKeys()
  {
    // Without ordered components the groups have no defined order.
    if (_orderedComponentsCount == 0)
    {
      _orderKey = null;
      return;
    }
    var orderkeys = new OrderKey<IGrouping<TKey, TElement>>[_orderedComponentsCount];
    for (int i = 0; i < _orderedComponentsCount; i++)
    {
      // Only the leading ordered components contribute, each reading its value from the group key
      // through KeyLambda. KeyLambda is therefore set by TryCalculateComparer before this runs.
      orderkeys[i] = _keyComponents[i].ToGroupOrderKey();
    }
    _orderKey = new OrderSpec<IGrouping<TKey, TElement>>(orderkeys);
  }

  /// <summary>
  /// Used by Clone(newSource). It copies each component, takes ownership of the copies, and shares
  /// selectors, key builder, comparer and order spec with the other operator.
  /// </summary>
  public GroupByOperator(SourceBase<TSource> source, GroupByOperator<TSource, TKey, TElement> other)
      : base(OperatorType.Grouping, source)
  {
    Argument.NotNull(other, "other");
    _keyComponents = new ReadOnlyCollection<KeyComponent>(
      other._keyComponents.Select(k => global::ShallowCopy.Of<KeyComponent>(k)).ToArray());
    foreach (var component in _keyComponents)
      component.Owner = this;
    _sourceKey = other._sourceKey;
    _hasCompareIndexedFlag = other._hasCompareIndexedFlag;
    _orderedComponentsCount = other._orderedComponentsCount;
    _requiredIndexIndex = other._requiredIndexIndex;
    _hasStringContentType = other._hasStringContentType;
    _elementSelector = other._elementSelector;
    _keySelector = other._keySelector;
    _keyBuilder = other._keyBuilder;
    
    _comparer = other._comparer;
    _orderKey = other._orderKey;

    _comparer = other._comparer;
    // String comparers are adapted only if the culture moved since the other operator last built
    // them.
    if (other._comparerCulture != CultureInfo.CurrentCulture)
      TryCalculateOrderBy();
    other._comparerCulture = CultureInfo.CurrentCulture;
  }

  /// <summary>
  /// The order of steps matters. Components are reordered first, the key builder is checked against
  /// the reordered lambda, and each component is then adopted and inspected. After that the
  /// composed selector, the comparers and finally the order keys are built, and the order keys need
  /// the KeyLambda set while the comparers are built.
  /// </summary>
  public GroupByOperator(SourceBase<TSource> source, IEnumerable<KeyComponent> keyComponents, LambdaExpression keyBuilder, Function<TSource, TElement> elementSelector)
      : base(OperatorType.Grouping, source)
  {
    Argument.NotNull(keyComponents, "keyComponents");
    Argument.NotNull(keyBuilder, "keyBuilder");
    Argument.NotNull(elementSelector, "elementSelector");
    _keyBuilder = keyBuilder;
    _elementSelector = elementSelector;
    _keyComponents = new ReadOnlyCollection<KeyComponent>(CheckKeyComponentsValidity(keyComponents));
    this.CheckKeyBuilderValidity();
    _hasCompareIndexedFlag = true;
    _requiredIndexIndex = -1;
    // Parameter count equals component count here, as CheckKeyBuilderValidity has just confirmed.
    for (int i = 0; i < _keyBuilder.Parameters.Count; i++)
    {
      var keyInfo = _keyComponents[i];
      // A component already owned by another operator is refused; Clone and the copy constructor
      // supply unowned copies.
      if (keyInfo.Owner != null)
        throw new InvalidOperationException(StringExtensions.InvariantFormat(EMOptimization.Grouping_ForeignGroupKey, keyInfo));
      keyInfo.Owner = this;
      // The parameter must accept the component's value type.
      if (!_keyBuilder.Parameters[i].Type.IsAssignableFrom(keyInfo.KeyType))
        throw new ArgumentException(StringExtensions.InvariantFormat(EMOptimization.Grouping_InvalidKeyBuilderParameterType, _keyBuilder.Parameters[i], keyInfo.KeySelector), "keyBuilder");
      if (keyInfo.KeyType == typeof(string))
        _hasStringContentType = true;
      // Only the first component that requires an index is remembered, for the error raised in
      // FallbackGroupBy.
      if (C1.LiveLinq.Hints.IsRequiredIndex(keyInfo.Hints) && _requiredIndexIndex == -1)
        _requiredIndexIndex = i;
      // A single component without the Computed hint clears the flag.
      if (keyInfo.Hints != ConverterResult.Computed)
        _hasCompareIndexedFlag = false;
    }
    this.InitializeKeyBuilderInfos();
    this.TryCalculateComparer();
    this.CalculateOrderKeys();
  }
  /// <summary>
  /// The identity key builder makes _sourceKey true.
  /// </summary>
  public GroupByOperator(SourceBase<TSource> source, TypedKeyComponent<TKey> keyInfo, Function<TSource, TElement> elementSelector)
    : this(source, new[] { keyInfo }, IdentitySelector<TKey>.Identity.Expression, elementSelector) { }

  /// <summary>
  /// A single component with the given order.
  /// </summary>
  public GroupByOperator(SourceBase<TSource> source, Function<TSource, TKey> keySelector, Order order, Function<TSource, TElement> elementSelector)
    : this(source, new TypedKeyComponent<TKey>(keySelector, order), elementSelector) { }

  /// <summary>
  /// Same, with no ordering of groups.
  /// </summary>
  public GroupByOperator(SourceBase<TSource> source, Function<TSource, TKey> keySelector, Function<TSource, TElement> elementSelector)
    : this(source, keySelector, C1.LiveLinq.Order.Unordered, elementSelector) { }


  /// <summary>
  /// Entry point that decomposes an arbitrary key selector into components before construction.
  /// </summary>
  public static GroupByOperator<TSource, TKey, TElement> Create(SourceBase<TSource> source, Function<TSource, TKey> keySelector, Function<TSource, TElement> elementSelector)
  {
    Argument.NotNull(source, "source");
    Argument.NotNull(keySelector, "keySelector");
    Argument.NotNull(elementSelector, "elementSelector");

    // Hints in the key are brought to their form with a constant action, as for Where and Join.
    keySelector = ExpressionHelper.Normalize(keySelector);
    var keyComponents = new List<KeyComponent>();
    var keyParam = new List<ParameterExpression>();
    // For x => new { A = x.A, L = x.B.Length } this yields components x => x.A and x => x.B.Length
    // and the builder (k1, k2) => new { A = k1, L = k2 }, all unordered. A key such as x => x.Name
    // gives one component and k1 => k1.
    var lambdaGroupExpression = Expression.Lambda(CalcKey(keySelector.Parameter, keySelector.Body, keyComponents, keyParam), keyParam.ToArray());
    return new GroupByOperator<TSource, TKey, TElement>(source, keyComponents, lambdaGroupExpression, elementSelector);
  }

  /// <summary>
  /// Recurses into constructor calls that carry member lists, so nested such constructions are
  /// flattened into more components. Any other expression becomes one leaf component and is
  /// replaced by a new parameter.
  /// </summary>
  private static Expression CalcKey(ParameterExpression keyBuilderParameter, Expression keyBuilderBody, ICollection<KeyComponent> keyComponentsCollection, ICollection<ParameterExpression> keyBuilderParameters)
  {
    var keyBuilderNewParameters = keyBuilderParameters;
    var newExp = keyBuilderBody as NewExpression;
    if (newExp != null && newExp.Members != null)
    {
      Expression[] arguments = new Expression[newExp.Members.Count];
      for (int i = 0; i < newExp.Arguments.Count; i++)
      {
        arguments[i] = CalcKey(keyBuilderParameter, newExp.Arguments[i], keyComponentsCollection, keyBuilderParameters);
      }
      // The key type's first public constructor is used with the rebuilt arguments and the
      // original members.
      return Expression.New(keyBuilderBody.Type.GetConstructors()[0], arguments, newExp.Members);
    }
    else
    {
      // The leaf expression is wrapped into a lambda over the original source parameter to form
      // the component selector.
      var lambda = keyBuilderBody.Function(new[] { keyBuilderParameter });
      keyComponentsCollection.Add(KeyComponent.CreateComponent(keyBuilderBody.Type, lambda, C1.LiveLinq.Order.Unordered));
      // The check uses the count before adding, so it fires once 21 parameters already exist, when
      // a 22nd leaf is reached; the leaf's component has been added already.
      if (keyBuilderNewParameters.Count > 20)
        throw new NotSupportedException("Grouping has more than 20 keys");
      // Parameters are named k1, k2, and so on, in the order the leaves are reached.
      var paramName = "k" + (keyBuilderNewParameters.Count + 1).ToString();
      var param = Expression.Parameter(keyBuilderBody.Type, paramName);
      keyBuilderNewParameters.Add(param);
      return param;
    }
  }

  public override IEnumerator<IGrouping<TKey, TElement>> GetEnumerator()
  {
    // May rebuild the cached sequence before enumerating it.
    this.TryHandleGroupByEnumerator();

    return _enumerable.GetEnumerator();
  }

  private void TryHandleGroupByEnumerator()
  {
    // The cache is rebuilt when missing, when the culture changed, or, unless every component is
    // Computed, when the input's indexes changed.
    if (_enumerable == null
      || _comparerCulture != CultureInfo.CurrentCulture
      || (!_hasCompareIndexedFlag && Input.Indexes.ChangeCount != _enumerableVersion))
    {
      // Comparers are re-adapted only when a string component exists.
      if (_hasStringContentType && _comparerCulture != CultureInfo.CurrentCulture)
        TryCalculateOrderBy();

      // Each index strategy returns null when it does not apply; the fallback either returns a
      // sequence or throws.
      _enumerable = TryGroupByAndSort() ?? TryGroupByScanningIndexes() ?? FallbackGroupBy();

      _enumerableVersion = Input.Indexes.ChangeCount;
      _comparerCulture = CultureInfo.CurrentCulture;
    }
  }

  private IEnumerable<IGrouping<TKey, TElement>> TryGroupByAndSort()
  {
    // First, check if we are dealing with a tree of index queries (i.e. nested subindexes).
    // If so, we can try to retrieve the results of the index searches and construct the
    // key directly from the index groups, avoiding the need to group any results.
    // We also use the same search to obtain a sorted sequence.
    if (_hasCompareIndexedFlag)
      return null;
    // Null when the input is not backed by an index query, so there is no level chain to group
    // from.
    var source = Input.GetIndexQuery();
    if (source == null)
      return null;
    // The stack has the root query on top, so popping walks from the root down.
    var levels = TryGetLevels(source);
    if (levels == null)
      return null;
    // Selectors are matched structurally with parameters compared by position, so x => x.A and y
    // => y.A find the same component.
    var indexedComponents = new Dictionary<LambdaExpression, KeyBinding>(new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex));
    // Map the key selectors to their components
    for (int i = 0; i < _keyComponents.Count; ++i)
      indexedComponents[_keyComponents[i].KeySelector] = new KeyBinding() { Component = _keyComponents[i], Index = i };
    var keyInfos = new List<KeyComponent>();
    IndexQuery<TSource> orderedQuery = null;
    // This will contain the parameter index mapping, which we need to solve the key group expression
    var mapping = new int[_keyComponents.Count];
    int position = 0;
    // Loop through the query levels looking for an appropriate order for each key component
    while (levels.Count > 0)
    {
      // A level is accepted only if it supports key iteration and its key selector is one of the
      // components. Its index must also support sorting when that component is ordered. When the
      // component at this position is ordered, the level must serve that same component, and the
      // query's order key at this position must have the same direction.
      source = levels.Peek();
      KeyBinding mapInfo;
      if (!source.Definition2.Algorithm.SupportsKeyIteration ||
          !indexedComponents.TryGetValue(source.Definition2.KeySelector, out mapInfo) ||
          mapInfo.Component.Order != C1.LiveLinq.Order.Unordered && !source.Definition2.Algorithm.SupportsSorting ||
          _keyComponents[position].Order != C1.LiveLinq.Order.Unordered && (
            position != mapInfo.Index ||
            source.Order == null ||
            position >= source.Order.Keys.Count ||
            source.Order.Keys[position].Ascending != _keyComponents[position].IsAscending))
        break;
      levels.Pop();
      mapping[mapInfo.Index] = position;
      orderedQuery = source;
      ++position;
      keyInfos.Add(mapInfo.Component);
    }
    // Every component must be served by a level. Levels left on the stack, such as filters below
    // the grouping levels, are passed on as cloners.
    if (keyInfos.Count != _keyComponents.Count)
      return null;
    // Groups are taken at the deepest matched level, so each group corresponds to one combination
    // of component values.
    var grouping = orderedQuery.GroupByUntypedKey();
    return this.TryGroupByAndOrderMappingInfo(grouping, levels, mapping);
  }

  private IEnumerable<IGrouping<TKey, TElement>> TryGroupByAndOrderMappingInfo(
    IEnumerable<IndexedGroup<TSource>> groups, 
    IEnumerable<IndexQuery<TSource>> cloners,
    int[] mapping)
  {
    // The key builder is compiled once per strategy run, not once per group.
    var keyBuilder = CalcKeyBuilder(mapping);
    var scanner = cloners == null ? null : cloners.ToArray();
    return TryGroupByAndOrderMappingInfoDeferred(groups, scanner, keyBuilder.Compile());
  }

  private IEnumerable<IGrouping<TKey, TElement>> TryGroupByAndOrderMappingInfoDeferred(
    IEnumerable<IndexedGroup<TSource>> groups, 
    IndexQuery<TSource>[] cloners, 
    Func<IndexedGroup<TSource>, TKey> keyBuilder)
  {
    // With an identity element selector the group's query is used directly as the element
    // sequence.
    bool identityFunction = _elementSelector.IsIdentityFunction();

    foreach (var group in groups)
    {
      TKey groupKey = keyBuilder(group);
      IndexQuery<TSource> deferredQuery = group;
      if (cloners != null)
      {
        // Each leftover level is replayed inside the group: its subindex is applied under the
        // group and the level's query is cloned onto the result, so lower filters act within each
        // group.
        for (int i = 0; i < cloners.Length; ++i)
        {
          var subIndex = cloners[i].Definition2 as Subindex<TSource>;
          var scanner = deferredQuery.Subindex(subIndex);
          deferredQuery = cloners[i].Clone(scanner);
        }
      }

      IEnumerable<TElement> elements;
      if (identityFunction)
        elements = (object)deferredQuery as IndexQuery<TElement>;
      else
        elements = deferredQuery.Select(_elementSelector.AsDelegate());

      // With cloners, groups left empty by the replayed filters are skipped; without cloners every
      // group is yielded.
      if (cloners != null && !deferredQuery.Any())
        continue;

      yield return new Grouping2(groupKey, elements);
    }
  }

  private Expression<Func<IndexedGroup<TSource>, TKey>> CalcKeyBuilder(int[] mapping)
  {
    Expression<Func<IndexedGroup<TSource>, TKey>> keyBuilder;
    var groupParam = Expression.Parameter(typeof(IndexedGroup<TSource>), "g");
    Expression keyBuilderExpression;
    if (_sourceKey)
    {
      // The index group itself carries the single key, read through its typed IGrouping Key.
      var obj = (Expression)groupParam;
      if (obj.Type.IsOfGenericType(typeof(IndexedGroup<>)))
      {
        Type igType = typeof(IndexedGroup<,>).MakeGenericType(_keyComponents[0].KeyType, typeof(TSource));
        obj = Expression.Convert(obj, igType);
      }
      // The index groups hold source items, so the key is that of IGrouping<key type, TSource>,
      // not of the resulting IGrouping<TKey, TElement>.
      keyBuilderExpression = Expression.Property(obj, typeof(IGrouping<,>).MakeGenericType(_keyComponents[0].KeyType, typeof(TSource)).GetProperty("Key"));
    }
    else
    {
      #region Body calculation

      var methodCallArgs = new Expression[_keyComponents.Count];
      for (int i = 0; i < methodCallArgs.Length; i++)
      {
        var type = _keyComponents[i].KeySelector.Body.Type;
        // Positions count from the deepest level upward. With three levels, the component at depth
        // 0 gets 2 and the one at depth 2 gets 0.
        int calculatedPosition = mapping.Length - 1 - mapping[i];
        methodCallArgs[i] = Expression.Call((Expression)groupParam, getAncestorGroupKeyMethod.MakeGenericMethod(type),
          Expression.Constant(calculatedPosition));
      }

      #endregion

      // The ancestor-key calls are put in place of the key-builder parameters.
      keyBuilderExpression = CalcKeyBuilderFromArgs(methodCallArgs);
    }
    keyBuilder = keyBuilderExpression.Function<IndexedGroup<TSource>, TKey>(groupParam);
    return keyBuilder;
  }

  private Expression CalcKeyBuilderFromArgs(Expression[] parameters)
  {
    // An identity key builder needs no rebuilding.
    if (_sourceKey)
      return parameters[0];
    return _keyBuilder.Body.Replace(exp => exp.NodeType == ExpressionType.Parameter,
                                    p =>
                                    {
                                      // Parameters that do not belong to the key builder stay as
                                      // they are.
                                      int index = _keyBuilder.Parameters.IndexOf(p as ParameterExpression);
                                      if (index == -1) return p;
                                      return parameters[index];
                                    });
  }

  /// <summary>
  /// Returns the chain of index queries from the root down to the given query.
  /// </summary>
  private static Stack<IndexQuery<TSource>> TryGetLevels(IndexQuery<TSource> last)
  {
    // Pushing from the given query up to its parents leaves the root on top.
    var levels = new Stack<IndexQuery<TSource>>();
    levels.Push(last);
    while (last.Parent != null)
    {
      last = last.Parent;
      if (last == null)
        return null;
      levels.Push(last);
    }
    return levels;
  }

  private IEnumerable<IGrouping<TKey, TElement>> TryGroupByScanningIndexes()
  {
    // Builds a chain of full index scans, one per component, each running on the result of the
    // previous one. It is skipped when every component is Computed.
    if (_hasCompareIndexedFlag)
      return null;
    IIndexedSource<TSource> source = Input;
    IndexQuery<TSource> query = null;
    var mapping = new int[_keyComponents.Count];
    if (_orderedComponentsCount > 0)
    {
      for (int i = 0; i < _orderedComponentsCount; i++)
      {
        // Resetting query each pass means a component that is Computed or has no index leaves
        // query null, so every ordered component must be served by an index.
        query = null;
        var component = _keyComponents[i];
        if (component.Hints == ConverterResult.Computed)
          break;
        var scanner = component.FindIndex(source);
        if (scanner == null)
          break;
        // The scan follows the component's order and becomes the source for the next component.
        source = query = scanner.All(component.Order);
        mapping[i] = i;
      }
      if (query == null)
        return null;
    }
    if (_orderedComponentsCount < _keyComponents.Count)
    {
      // Maps each unordered component to its original position for mapping.
      var remaining = new Dictionary<KeyComponent, int>();
      int position = _orderedComponentsCount;
      for (; position < _keyComponents.Count; position++)
        remaining.Add(_keyComponents[position], position);
      position = _orderedComponentsCount;
      // Unordered components may be matched in any order; each pass takes the first remaining one
      // that has an index, and records the next depth at the component's original position.
      while (remaining.Count > 0)
      {
        query = null;
        foreach (var pair in remaining)
        {
          if (pair.Key.Hints != ConverterResult.Computed)
          {
            var scanner = pair.Key.FindIndex(source);
            if (scanner != null)
            {
              source = query = scanner.All(pair.Key.Order);
              // Removing is followed by an immediate break, so the enumeration does not continue
              // over the changed dictionary.
              remaining.Remove(pair.Key);
              mapping[pair.Value] = position++;
              break;
            }
          }
        }
        // No remaining component has an index, so this strategy is abandoned.
        if (query == null)
          return null;
      }
    }
    // A scanner under a query that is no grouping level (a CompositeSearch under a filter) gives
    // its groups per key of that query, so a key could come in several groups.
    if (TryGetLevels(query).Count != _keyComponents.Count)
      return null;
    // No cloners are passed, so every group is yielded, including empty ones.
    return this.TryGroupByAndOrderMappingInfo(query.GroupByUntypedKey(), null, mapping);
  }

  private IEnumerable<IGrouping<TKey, TElement>> FallbackGroupBy()
  {
    // A component that requires an index cannot be served without one, so the fallback throws
    // instead of scanning.
    if (_requiredIndexIndex != -1)
      throw C1.LiveLinq.Hints.CreateForcedIndexingFailure(_keyComponents[_requiredIndexIndex].KeySelector, null);
    if (!HasOrderedKeys)
      return this.NotIndexGroupBy();
    // Ascending is passed because each comparer already encodes its direction through
    // CreateComparer.
    return Algorithms.RBGroupBy<TKey, TElement, TSource, IGrouping<TKey, TElement>>(Input, _keySelector.AsDelegate(), _elementSelector.AsDelegate(), C1.LiveLinq.Order.Ascending, _comparer,
      (k, elems) => new Grouping2(k, elems));
  }

  private IEnumerable<IGrouping<TKey, TElement>> NotIndexGroupBy()
  {
    // Plain LINQ grouping over the composed key selector when no group order is needed.
    return Input.GroupBy(_keySelector.AsDelegate(), _elementSelector.AsDelegate());
  }

  #region Clone

  protected override SourceBase<IGrouping<TKey, TElement>> Clone(SourceBase<TSource> newSource)
  {
    Argument.NotNull(newSource, "newSource");
    // The copy constructor reuses this operator's analysis for the new source.
    return new GroupByOperator<TSource, TKey, TElement>(newSource, this);
  }

  #endregion

  #region Key info

  /// <summary>
  /// Ordering information for a grouping key component.
  /// </summary>
  public abstract class KeyComponent : IEquatable<KeyComponent>, IKeyComponent
  {
    /// <summary>
    /// Set by the operator that adopts the component; a non-null owner stops adoption by another
    /// operator.
    /// </summary>
    internal GroupByOperator<TSource, TKey, TElement> Owner;
    private ConverterResult _hints;

    internal KeyComponent(LambdaExpression keyExpression, Order order)
    {
      var body = keyExpression.Body;
      // ExtractHint takes the hint out of the body through the ref argument. The original lambda
      // is kept when the body comes back unchanged.
      Hints = C1.LiveLinq.Hints.ExtractHint(ref body);
      if (body == keyExpression.Body)
        KeySelector = keyExpression;
      else
        KeySelector = Expression.Lambda(body, keyExpression.Parameters[0]);
      Order = order;
    }

    #region Comparison

    /// <summary>
    /// Two components are equal when order, hints and selector structure, with parameters compared
    /// by position, are equal; owner and KeyLambda play no part.
    /// </summary>
    public bool Equals(KeyComponent other)
    {
      if (ReferenceEquals(other, null))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      return other.Order == Order && other.Hints == Hints &&
             KeySelector.DeepEquals(other.KeySelector, ExpressionComparisonOptions.ParametersByIndex);
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      var other = obj as KeyComponent;
      if (ReferenceEquals(other, null))
        return false;
      return Equals(other);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Combines the same three parts that Equals compares, so equal components hash alike.
        int hashCode = KeySelector.DeepGetHashCode(ExpressionComparisonOptions.ParametersByIndex);
        hashCode = (hashCode * 397) ^ Order.GetHashCode();
        hashCode = (hashCode * 397) ^ Hints.GetHashCode();
        return hashCode;
      }
    }

    public static bool operator ==(KeyComponent left, KeyComponent right)
    {
      // Routes through object.Equals, which handles nulls before calling the overridden Equals.
      return Equals(left, right);
    }

    public static bool operator !=(KeyComponent left, KeyComponent right)
    {
      return !Equals(left, right);
    }

    #endregion

    #region Properties

    internal Type KeyType
    {
      // The type of the selector body after the hints were stripped.
      get { return KeySelector.Body.Type; }
    }

    public Order Order { get; set; }

    internal ConverterResult Hints
    {
      get { return _hints; }
      private set { _hints = value; }
    }

    public bool IsAscending
    {
      get { return Order == Order.Ascending; }
    }

    public LambdaExpression KeySelector { get; private set; }

    #endregion

    #region To Strings

    private string _toString;
    public override string ToString()
    {
      // The text is built once and cached.
      if (_toString == null)
        _toString = ToString(false);
      return _toString;
    }

    public string ToString(bool forXml)
    {
      var ret = new StringBuilder();
      // The XML form uses the selector's XML-friendly rendering; unordered components get no
      // suffix.
      ret.Append(forXml ? KeySelector.ToXmlFriendlyString() : KeySelector.ToString());
      if (Order == Order.Ascending)
        ret.Append(" asc");
      else if (Order == Order.Descending)
        ret.Append(" desc");
      return ret.ToString();
    }

    #endregion

    #region Factory methods

    internal static KeyComponent CreateComponent(Type type, LambdaExpression keySelector, Order order)
    {
      // Reflection creates a TypedKeyComponent for a component type that is known only at run
      // time, as needed by CalcKey.
      return Activator.CreateInstance(typeof(GroupByOperator<,,>.TypedKeyComponent<>).MakeGenericType(typeof(TSource), typeof(TKey), typeof(TElement), type),
                                          keySelector, order) as KeyComponent;
    }

    internal abstract IIndexScanner<TSource> FindIndex(IIndexedSource<TSource> source);

    #endregion

    #region Internal
    internal KeyComponent WithOrder(Order orderingInfo)
    {
      // Returns a new component with no owner that keeps this selector.
      return this.Clone(KeySelector, orderingInfo);
    }

    #endregion

    #region Abstract

    /// <summary>
    /// Function from a full key to this component's value, set by TryCalculateComparer.
    /// </summary>
    internal abstract LambdaExpression KeyLambda { get; set; }

    internal abstract OrderKey<IGrouping<TKey, TElement>> ToGroupOrderKey();
    internal abstract OrderKey<TSource> ToElementOrderKey();

    internal abstract IComparer<TKey> CreateComparer();

    internal abstract KeyComponent Clone(LambdaExpression keySelector, Order orderingInfo);

    public abstract object ToOrderKey();

    IKeyComponent IKeyComponent.Clone(LambdaExpression LambdaExpression, Order order)
    {
      return Clone(LambdaExpression, order);
    }
    #endregion
  }

  /// <summary>
  /// Component whose value type is TResult. It holds the source-side selector and the function that
  /// reads the value back from a key.
  /// </summary>
  public class TypedKeyComponent<TResult> : KeyComponent
  {
    private Function<TKey, TResult> _keyInverter;
    public TypedKeyComponent(Function<TSource, TResult> keySelector, Order order)
      : base(keySelector.AsLambdaSafe("keySelector"), order)
    {
      // The caller's function is reused when no hint was stripped from its body.
      if (keySelector.Expression == KeySelector)
        SourceKeySelector = keySelector;
      else
        SourceKeySelector = new Function<TSource, TResult>(KeySelector);
    }
    public TypedKeyComponent(LambdaExpression keySelector, Order order)
      : this(new Function<TSource, TResult>(keySelector), order) { }

    #region Properties (specifics)

    internal override LambdaExpression KeyLambda
    {
      get { return _keyInverter.Expression; }
      set { _keyInverter = new Function<TKey, TResult>(value); }
    }

    public Function<TSource, TResult> SourceKeySelector { get; private set; }

    #endregion

    #region Virtual and Abstract
    internal override IIndexScanner<TSource> FindIndex(IIndexedSource<TSource> source)
    {
      // Looks up an index on the input by the source selector; a null result means no index was
      // found.
      var idx = source.Indexes.Find<TResult>(SourceKeySelector.Expression);
      if (idx == null && C1.LiveLinq.Hints.IsRequiredIndex(Hints))
        throw C1.LiveLinq.Hints.CreateForcedIndexingFailure(SourceKeySelector.Expression, null);

      if (idx != null)
      {
        // A required index that cannot iterate keys cannot provide groups.
        if (!idx.Definition.Algorithm.SupportsKeyIteration && C1.LiveLinq.Hints.IsRequiredIndex(Hints))
        {
          throw new QueryOptimizationException(StringExtensions.InvariantFormat(
            EMOptimization.LogOp_IndexDoesntSupportGroupBy, this, idx.Definition.Algorithm));
        }

        // An ordered component needs an index that can sort.
        if (Order != Order.Unordered && !idx.Definition.Algorithm.SupportsSorting)
        {
          throw new QueryOptimizationException(StringExtensions.InvariantFormat(
            EMOptimization.LogOp_IndexDoesntSupportOrdering, this, idx.Definition.Algorithm));
        }

        // String indexes must use the current culture's locale, or their order would differ from
        // the comparers.
        if (SourceKeySelector.Expression.Body.Type == typeof(string) && !object.Equals(idx.Definition.Locale, CultureInfo.CurrentCulture))
        {
          throw new QueryOptimizationException(
            StringExtensions.InvariantFormat(EMOptimization.FindIndex_InvalidLocale, idx.Definition));
        }
      }

      return idx;
    }

    internal override OrderKey<IGrouping<TKey, TElement>> ToGroupOrderKey()
    {
      // If KeyLambda is k => k.A, the result orders groups by g => g.Key.A.
      var keyExp = this.KeyLambda as Expression<Func<TKey, TResult>>;
      var param = Expression.Parameter(typeof(IGrouping<TKey, TElement>), "g");
      Expression item = Expression.Property(param, IGroupingKeyProp);
      return new OrderKey<IGrouping<TKey, TElement>, TResult>(
        new Function<IGrouping<TKey, TElement>, TResult>(keyExp.Body.Replace(keyExp.Parameters[0], item), param),
        Order == Order.Ascending);
    }

    internal override OrderKey<TSource> ToElementOrderKey()
    {
      return new OrderKey<TSource, TResult>(this.SourceKeySelector, Order == Order.Ascending);
    }

    internal override IComparer<TKey> CreateComparer()
    {
      // Every order except Descending compares ascending, so unordered components sort ascending.
      return _keyInverter.CreateItemComparer(
        Order != Order.Descending,
        CultureInfo.CurrentCulture);
    }

    internal override KeyComponent Clone(LambdaExpression keySelector, Order orderingInfo)
    {
      Function<TSource, TResult> copyKeySelector;
      // The existing function is reused when the same selector expression is passed in.
      if (keySelector == SourceKeySelector.Expression)
        copyKeySelector = SourceKeySelector;
      else
        copyKeySelector = new Function<TSource, TResult>(keySelector);
      return new TypedKeyComponent<TResult>(copyKeySelector, orderingInfo);
    }

    public override object ToOrderKey()
    {
      // Orders source items, not groups, by this component.
      return new OrderKey<TSource, TResult>(this.SourceKeySelector, Order == Order.Ascending);
    }
    #endregion
  }

  /// <summary>
  /// Pairs a matched component with its position in _keyComponents during TryGroupByAndSort.
  /// </summary>
  private struct KeyBinding
  {
    public KeyComponent Component;
    public int Index;
  }

  #endregion

  #region Grouping types

  [DebuggerDisplay(@"\{ Key = {Key} \}")]
  private class Grouping2 : IGrouping<TKey, TElement>
  {
    internal readonly IEnumerable<TElement> Elements;
    private readonly TKey _key;

    public TKey Key { get { return _key; } }

    public Grouping2(TKey key, IEnumerable<TElement> enumerable)
    {
      // The element sequence is wrapped with WithCaching before it is stored.
      Elements = enumerable.WithCaching();
      _key = key;
    }

    #region GetEnumerator

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<TElement> GetEnumerator()
    {
      return Elements.GetEnumerator();
    }

    #endregion
  }
  #endregion
}
