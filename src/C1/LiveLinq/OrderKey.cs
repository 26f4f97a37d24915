using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

namespace C1.LiveLinq
{
    /// <summary>
    /// One sort key of an <see cref="OrderSpec{T}"/>: a key selector over T and a direction.
    /// Two keys are equal when they have the same direction and equivalent selectors (parameters
    /// matched by position).
    /// </summary>
    internal abstract class OrderKey<T> : IKeyComponent, IEquatable<OrderKey<T>>
    {
        protected OrderKey(bool ascending)
        {
            Ascending = ascending;
        }

        public bool Ascending { get; private set; }

        /// <summary>
        /// The direction of this key as an <see cref="Order"/>: Descending for a descending key,
        /// otherwise Ascending.
        /// </summary>
        public Order Descending
        {
            get { return Ascending ? Order.Ascending : Order.Descending; }
        }

        public abstract LambdaExpression KeySelector { get; }

        /// <summary>A key with the same key type and direction over another selector.</summary>
        public abstract OrderKey<E> Create<E>(LambdaExpression keySelector);

        /// <summary>This key carried back through a function that maps E to T.</summary>
        public abstract OrderKey<E> Project<E>(Function<E, T> keySelectorTransformation);

        public abstract IComparer<T> CreateComparer(CultureInfo culture);

        /// <summary>The index of the source on this key, or null when it has none.</summary>
        public abstract IIndexScanner<T> FindIndex(IIndexedSource<T> source);

        public abstract IOrderedEnumerable<T> OrderBy(IEnumerable<T> items);

        public abstract IOrderedEnumerable<T> ThenBy(IOrderedEnumerable<T> items);

        protected abstract OrderKey<T> WithSelector(LambdaExpression keySelector, bool ascending);

        Order IKeyComponent.Order
        {
            get { return Descending; }
        }

        IKeyComponent IKeyComponent.Clone(LambdaExpression keySelector, Order order)
        {
            return WithSelector(keySelector, order != Order.Descending);
        }

        object IKeyComponent.ToOrderKey()
        {
            return this;
        }

        public bool Equals(OrderKey<T> other)
        {
            if ((object)other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return other.Ascending == Ascending
                && KeySelector.DeepEquals(other.KeySelector, ExpressionComparisonOptions.ParametersByIndex);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OrderKey<T>);
        }

        public override int GetHashCode()
        {
            return KeySelector.DeepGetHashCode(ExpressionComparisonOptions.ParametersByIndex) ^ (Ascending ? 1 : 0);
        }
    }

    /// <summary>
    /// A sort key whose selector returns K.
    /// </summary>
    internal sealed class OrderKey<T, K> : OrderKey<T>
    {
        public OrderKey(Function<T, K> keySelector, bool ascending)
            : base(ascending)
        {
            Argument.NotNull(keySelector, "keySelector");
            KeyFunction = keySelector;
        }

        public OrderKey(LambdaExpression keySelector, bool ascending)
            : this(new Function<T, K>(keySelector), ascending)
        {
        }

        public Function<T, K> KeyFunction { get; private set; }

        public override LambdaExpression KeySelector
        {
            get { return KeyFunction.Expression; }
        }

        public override OrderKey<E> Create<E>(LambdaExpression keySelector)
        {
            return new OrderKey<E, K>(keySelector, Ascending);
        }

        public override OrderKey<E> Project<E>(Function<E, T> keySelectorTransformation)
        {
            return new OrderKey<E, K>(KeyFunction.Substitute<E, T>(keySelectorTransformation), Ascending);
        }

        public override IComparer<T> CreateComparer(CultureInfo culture)
        {
            return KeyFunction.CreateItemComparer(Ascending, culture);
        }

        public override IIndexScanner<T> FindIndex(IIndexedSource<T> source)
        {
            return source.Indexes.Find<K>(KeyFunction.Expression);
        }

        public override IOrderedEnumerable<T> OrderBy(IEnumerable<T> items)
        {
            if (Ascending)
                return items.OrderBy(KeyFunction.AsDelegate());
            return items.OrderByDescending(KeyFunction.AsDelegate());
        }

        public override IOrderedEnumerable<T> ThenBy(IOrderedEnumerable<T> items)
        {
            if (Ascending)
                return items.ThenBy(KeyFunction.AsDelegate());
            return items.ThenByDescending(KeyFunction.AsDelegate());
        }

        protected override OrderKey<T> WithSelector(LambdaExpression keySelector, bool ascending)
        {
            if (keySelector == KeySelector)
                return new OrderKey<T, K>(KeyFunction, ascending);
            return new OrderKey<T, K>(keySelector, ascending);
        }
    }
}
