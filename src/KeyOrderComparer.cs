/*
 * Compares and sorts T0 values by the T1 key that a function computes, in ascending or descending
 * order. It uses the default T1 comparer for the current culture. Compare, OrderBy and ThenBy all
 * follow the same direction flag. The instance also serves as its own index key component: Clone
 * ignores its arguments and ToOrderKey returns this instance.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;
using System.Linq;

/// <summary>
/// This is an ascending/descending comparer that checks only functions on
/// the object that it was given.
/// </summary>
internal sealed class KeyOrderComparer<T0, T1> : FunctionIndexKey<T0, T1>, IOrderedKeyComponent<T0>, IIndexKeyProvider<T0>, IComparer<T0>, IKeyComponent<T0>, IKeyComponent
{
	readonly IComparer<T1> _comparer;
	readonly bool _ascending;
	IComparer<object> _boxedComparer;
	
	IComparer<object> IOrderedKeyComponent<T0>.OrderComparer {
		get {
			// Built on first request and then reused; each object key is cast to T1 before it is
			// compared.
			if(_boxedComparer == null)
				_boxedComparer = _comparer.Project<object, T1>(k => (T1)k);
			
			return _boxedComparer;
		}
	}
	
	/// <summary>
	/// True when the key sorts in ascending order.
	/// </summary>
	public bool IsAscending { get { return _ascending; } }

	public Order Order { get { return _ascending ? Order.Ascending : Order.Descending; } }
	
	public KeyOrderComparer(Function<T0, T1> func, bool ascending) : base(func) {
		_ascending = ascending;
		_comparer = ComparerExtensions.GetDefaultComparer<T1>(true, CultureInfo.CurrentCulture);
	}

	public IOrderedEnumerable<T0> OrderBy(IEnumerable<T0> items) {
		if(_ascending)
			return items.OrderBy(Function.AsDelegate());
		else
			return items.OrderByDescending(Function.AsDelegate());
	}
	
	public IOrderedEnumerable<T0> ThenBy(IOrderedEnumerable<T0> items) {
		if(_ascending)
			return items.ThenBy(Function.AsDelegate());
		else
			return items.ThenByDescending(Function.AsDelegate());
	}
	
	/// <summary>
	/// Descending flips the sign of the key comparison. If the keys compare as 1 (5 against 3),
	/// descending returns -1.
	/// </summary>
	public int Compare(T0 x, T0 y) {
		var result = _comparer.Compare(Function.Invoke(x), Function.Invoke(y));
		
		if(!_ascending)
			result *= -1;
		
		return result;
	}

	IKeyComponent IKeyComponent.Clone(LambdaExpression func, Order order) {
		return this;
	}

	LambdaExpression IKeyComponent.KeySelector {
		get {
			return Function.Expression;
		}
	}

	object IKeyComponent.ToOrderKey() {
		return this;
	}
}
