/*
 * Pairs a view argument with a typed function over that view's items, so callers can evaluate it
 * on single items or rows and reuse a lazily built key-selector cache. The base receives the view
 * after DestroyOrder, and Copy and CloneCore build a new argument from a view plus the same
 * function.
 */
using System;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

/// <summary>
/// View argument together with a function applied to its items
/// </summary>
internal class FunctionArgument<TSource, TResult> : ViewArgument<TSource>
{
	private Function<TSource, TResult> function;
	private KeySelectorCache<TSource, TResult> keySelectorCache;

	public Function<TSource, TResult> Function
	{
		get { return function; }
		private set { function = value; }
	}

	public Func<TSource, TResult> GetDelegate()
	{
		return Function.AsDelegate();
	}

	public KeySelectorCache<TSource, TResult> KeySelectorCache
	{
		get
		{
			// The cache is built from the function on first access and reused afterwards; the
			// function itself is only set in the constructor.
			if (keySelectorCache == null)
				keySelectorCache = new KeySelectorCache<TSource, TResult>(Function);
			return keySelectorCache;
		}
	}

	public FunctionArgument(ViewImpl<TSource> view, Function<TSource, TResult> function)
		: base(view.DestroyOrder())
	{
		Function = function;
	}

	public TResult Select(TSource item)
	{
		Func<TSource, TResult> selector = GetDelegate();
		// Any exception from the selector is rethrown as an InvalidOperationException whose
		// message is formatted with the failing item, with the original exception kept as the
		// inner one.
		try
		{
			return selector(item);
		}
		catch (Exception ex)
		{
			throw new InvalidOperationException(StringExtensions.InvariantFormat(EMCommon.ExceptionInKeySelector, item), ex);
		}
	}

	public TResult SelectRow(ViewRow<TSource> row)
	{
		return Select(row.Item);
	}

	public FunctionArgument<TSource, TResult> Copy()
	{
		return new FunctionArgument<TSource, TResult>(View, Function);
	}

	protected override ViewArgument<TSource> CloneCore(ViewImpl<TSource> view)
	{
		return new FunctionArgument<TSource, TResult>(view, Function);
	}

	public bool HasCompatibleResult()
	{
		return LiveViewExtensions.IsResultPreservingFunction<TSource, TResult>(Function, View.ResultInfo);
	}
}
