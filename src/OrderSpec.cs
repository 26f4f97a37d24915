/*
 * Holds an ordered list of sort keys for elements of type T. Constructors run the keys through
 * CheckKeyParam, which rejects an empty list and gives every key selector the first key's
 * parameter, so specs with the same keys get equal strings and compare equal. Derived specs come
 * from AppendKey, Project and the static inversion helpers, which build new instances and leave
 * this one unchanged. GetCultureComparer turns the keys into one comparer. The string form and the
 * KeyComponents adapter are each built once and cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;

// ToString() is needed for xml ordering (and debugging purposes

sealed class OrderSpec<T> : IEquatable<OrderSpec<T>>
{
    public ReadOnlyCollection<OrderKey<T>> Keys { get; private set; }
    string toStr;
    IList<IKeyComponent> toKeyComps;

    /// <summary>
    /// Set to true for every new instance; only WithOrdering gives a different value, and it does
    /// so on a copy.
    /// </summary>
    internal bool isOrdered = true;

    internal OrderSpec()
    {
    }

    private void Init(IList<OrderKey<T>> keys)
    {
        CheckKeyParam(keys);
        Keys = new ReadOnlyCollection<OrderKey<T>>(keys);
    }

    /// <summary>
    /// Rewrites entries of the list it is given, so the caller's list changes too. For example,
    /// with keys x =&gt; x.A and y =&gt; y.B, the second key is rebuilt as x =&gt; x.B through
    /// Replace and Create.
    /// </summary>
    private static void CheckKeyParam(IList<OrderKey<T>> keys)
    {
        if (keys.Count == 0)
        {
            throw new ArgumentException(EMCommon.ResultOrder_KeysSeqEmpty);
        }

        // ensure all key selectors use the same parameter name
        // to be able to check for equal orderings
        // in a string based manner
        var firstParam = keys[0].KeySelector.Parameters[0];
        for (int i = 1; i < keys.Count; i++)
        {
            var lexp = keys[i].KeySelector;

            if (firstParam.Name != lexp.Parameters[0].Name)
            {
                lexp = lexp.Replace(lexp.Parameters[0], firstParam) as LambdaExpression;
                keys[i] = keys[i].Create<T>(lexp);
            }
        }
    }

    /// <summary>
    /// Converts each component with ToOrderKey and casts it with as, so a key of a different
    /// element type becomes a null entry.
    /// </summary>
    internal OrderSpec(IEnumerable<IKeyComponent> keyComps) : this(keyComps.Select(x => x.ToOrderKey() as OrderKey<T>))
    {
    }

    /// <summary>
    /// These keys contain at least one key - else an exception is thrown.
    /// </summary>
    /// <param name="keys">Keys that these keys contain.</param>
    public OrderSpec(IEnumerable<OrderKey<T>> keys)
    {
        Argument.NotNull(keys, "keys");

        Init(keys.ToList());
    }

    internal OrderSpec(OrderedSource<T> orderingOperator)
    {
        Argument.NotNull(orderingOperator, "orderingOperator");

        Init(orderingOperator.KeyList);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OrderSpec{T}"/> class.
    /// </summary>
    /// <param name="keys">Order keys.</param>
    public OrderSpec(params OrderKey<T>[] keys) : this((IEnumerable<OrderKey<T>>)keys)
    {
    }

    /// <summary>
    /// Sets Keys directly without CheckKeyParam, since a single key has no other parameter name to
    /// match.
    /// </summary>
    public OrderSpec(OrderKey<T> singleKey)
    {
        Argument.NotNull(singleKey, "singleKey");
        Keys = new ReadOnlyCollection<OrderKey<T>>(new OrderKey<T>[] { singleKey });
    }

    internal static OrderSpec<T> FromExpression<K>(Expression<Func<T, K>> keySelectorExpression, bool ascending)
    {
        return new OrderSpec<T>(new OrderKey<T, K>(keySelectorExpression, ascending));
    }

    internal static OrderSpec<T> FromFunction<K>(Function<T, K> keySelector, bool ascending)
    {
        return new OrderSpec<T>(new OrderKey<T, K>(keySelector, ascending));
    }

    /// <summary>
    /// Returns null when no transformation is given; otherwise each key is projected in turn, so
    /// the new spec keeps the same key order and count.
    /// </summary>
    internal OrderSpec<E> Project<E>(Function<E, T> keySelectorTransformation)
    {
        var func = keySelectorTransformation;

        if (func == null)
            return null;
        
        return new OrderSpec<E>(Keys.Select(k => k.Project(func)));
    }

    internal OrderSpec<E> ProjectExpression<E>(Expression<Func<E, T>> keySelectorTransformation)
    {
        if (keySelectorTransformation == null)
            return null;

        return Project(keySelectorTransformation.ToFunc());
    }

    /// <summary>
    /// Gets a comparer that can be used for comparing ordered sequences.
    /// </summary>
    /// <returns>The comparer we compare with.</returns>
    public IComparer<T> GetComparer()
    {
        return GetCultureComparer(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Gets a comparer that can be used for comparing ordered sequences.
    /// </summary>
    /// <param name="culture">The culture used for string comparison.</param>
    /// <returns>The comparer we compare with.</returns>
    public IComparer<T> GetCultureComparer(CultureInfo culture)
    {
        // One comparer per key, kept in key order so that the first key sorts first within the
        // composite.
        var comparers = new IComparer<T>[Keys.Count];

        for (int i = 0; i < comparers.Length; i++)
        {
            comparers[i] = Keys[i].CreateComparer(culture);
        }
        return new ComparerExtensions.CompositeComparer<T>(comparers);
    }

    internal OrderSpec<T> ThenBy<K>(Function<T, K> selector, bool ascending)
    {
        Argument.NotNull(selector, "selector");

        return AppendKey(new OrderKey<T, K>(selector, ascending));
    }

    /// <summary>
    /// Creates a new instance were an additional key has been added.
    /// </summary>
    /// <param name="key">The key to add.</param>
    /// <returns>A new instance that ends with the added key.</returns>
    internal OrderSpec<T> AppendKey<K>(OrderKey<T, K> key)
    {
        Argument.NotNull(key, "orderKey");

        var keysClone = new OrderKey<T>[Keys.Count + 1];

        Keys.CopyTo(keysClone, 0);
        keysClone[keysClone.Length - 1] = key;

        var created = new OrderSpec<T>();
        created.Keys = new ReadOnlyCollection<OrderKey<T>>(keysClone);

        return created;
    }

    /// <summary>
    /// First tries to invert the projection at the given argument position into a TOut-to-TIn
    /// function and substitute it into the selector. If that fails, it asks Invert to rewrite the
    /// selector's expression directly. Returns null when neither works or when the selector is
    /// null.
    /// </summary>
    internal static Function<TOut, K> InvertFunction<TIn, TOut, K>(Function<TIn, K> selector, LambdaExpression lexp, int position)
    {
        if (selector == null)
            return null;

        var lexpi = lexp.Invert(position);
        if (lexpi != null)
            return selector.Substitute<TOut, TIn>(new Function<TOut, TIn>(lexpi));

        var fnex = lexp.Invert(position, selector.Expression);
        if (fnex != null)
            return new Function<TOut, K>(fnex);

        return null;
    }

    internal static Function<TOut, K> InvertFirstOrSecond<Arg1, Arg0, TOut, K>(
      Function<Arg0, K> selector0, Function<Arg1, K> selector1, Expression<Func<Arg0, Arg1, TOut>> projectLexp)
    {
        // Argument 0 is tried first; argument 1 is only tried when that inversion returns null.
        return InvertFunction<Arg0, TOut, K>(selector0, projectLexp, 0) ??
            InvertFunction<Arg1, TOut, K>(selector1, projectLexp, 1);
    }

    /// <summary>
    /// Returns null for Unordered or when neither argument can be inverted. Otherwise it builds a
    /// single-key spec that is ascending only for Order.Ascending and descending for any other
    /// value.
    /// </summary>
    internal static OrderSpec<TOut> Combine<TArg1, TArg0, TOut, K>(Order order, Function<TArg0, K> selector0, Function<TArg1, K> selector1, Function<TArg0, TArg1, TOut> projectFn)
    {
        if (order != Order.Unordered)
        {
            var sfunc = InvertFirstOrSecond<TArg1, TArg0, TOut, K>(selector0, selector1, projectFn.Expression);
            if (sfunc != null)
                return new OrderSpec<TOut>(new OrderKey<TOut, K>(sfunc, order == Order.Ascending));
        }
        return null;
    }

    public override string ToString()
    {
        // The non-XML form is cached after the first call; ToString(true) is rebuilt on every
        // call.
        if (toStr == null)
            toStr = ToString(false);

        return toStr;
    }

    public string ToString(bool forXml)
    {
        return LiveLinqExtensions.GroupByToString(KeyComponents, forXml);
    }

    public IList<IKeyComponent> KeyComponents
    {
        get
        {
            if (toKeyComps == null)
            {
                // Wraps the read-only Keys collection through its non-generic IList view rather
                // than copying it, and creates the wrapper only on first access.
                toKeyComps = new ListAdapter<IKeyComponent>((System.Collections.IList)Keys);
            }
            return toKeyComps;
        }
    }

    // IEquatable implementation

    public bool Equals(OrderSpec<T> other)
    {
        if ((object)other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        // Equality depends on each key's own equality and on the key order.
        return other.Keys.SequenceEqual(Keys);
    }

    public override bool Equals(object other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        // Requires the exact runtime type, so specs over different T are never equal.
        if (other.GetType() != typeof(OrderSpec<T>))
            return false;

        return Equals((OrderSpec<T>)other);
    }

    public override int GetHashCode()
    {
        if (Keys == null)
        {
            return 0;
        }

        // Mixes key hashes in order. For two keys with hashes 5 and 7: 17*31+5 = 532, then
        // 532*31+7 = 16499. Unchecked arithmetic lets the value wrap on overflow.
        int hash = 17;
        foreach (var key in Keys)
            hash = unchecked(hash * 31 + (key == null ? 0 : key.GetHashCode()));
        return hash;
    }

    public static bool operator ==(OrderSpec<T> left, OrderSpec<T> right)
    {
        // object.Equals handles null on either side before it calls the virtual Equals.
        return object.Equals(left, right);
    }

    public static bool operator !=(OrderSpec<T> left, OrderSpec<T> right)
    {
        return !object.Equals(left, right);
    }

    internal OrderSpec<T> WithOrdering(bool ordered)
    {
        // Goes through the enumerable constructor, so the keys are copied and checked again. The
        // cached string is not carried over.
        return new OrderSpec<T>(Keys) { isOrdered = ordered };
    }
}
