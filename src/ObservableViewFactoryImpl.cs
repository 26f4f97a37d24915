/*
 * Adapts functions written over plain items so they can be applied to view rows. KeySelectorCache
 * turns a one-argument function on X into one on ViewRow<X>. It builds the new expression from the
 * item expression's body together with ViewRow<X>'s indexing expression and function.
 * ViewInPlaceObservableViewFactory does the same for two-argument functions over a pair of rows.
 * Each class keeps the original function in a property.
 */
using System;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

internal class KeySelectorCache<X, Y> : Function<ViewRow<X>, Y>
{
    private Function<X, Y> _selectFunction;
    public Function<X, Y> WrappedFunction { get { return _selectFunction; } private set { _selectFunction = value; } }

    /// <summary>
    /// The answer comes from the wrapped item function.
    /// </summary>
    public override bool IsIdentityFunction(bool checkSelect)
    {
        return WrappedFunction.IsIdentityFunction(checkSelect);
    }

    /// <summary>
    /// Static because it runs inside the base constructor call, before the instance exists.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<ViewRow<X>, Y>> MakeExpression(System.Linq.Expressions.Expression<Func<X, Y>> exp)
    {
        return Lambda.Function<ViewRow<X>, Y>(
            Lambda.ExtractBody(exp, ViewRow<X>.IndexingExpression),
            ViewRow<X>.IndexingFunction);
    }

    public KeySelectorCache(Function<X, Y> selectFunction) : base( MakeExpression(selectFunction.Expression))
    {
        this.WrappedFunction = selectFunction;
    }

    /// <summary>
    /// Compiles the item function and applies it to each row's Item instead of compiling the
    /// row-level expression; for example, a selector x =&gt; x.Id on a row holding item i returns
    /// i.Id.
    /// </summary>
    protected override Func<ViewRow<X>, Y> Compile()
    {
        Func<X, Y> compiled = WrappedFunction.AsDelegate();
        return delegate(ViewRow<X> row) {
            return compiled(row.Item);
        };
    }
}

internal class ViewInPlaceObservableViewFactory<SelectKey, SelectItem, T> : Function<ViewRow<SelectKey>, ViewRow<SelectItem>, T>
{
    private Function<SelectKey, SelectItem, T> _selectFunctionInPlace;
    public Function<SelectKey, SelectItem, T> WrappedBinaryFunction { get { return _selectFunctionInPlace; } private set { _selectFunctionInPlace = value; } }

    /// <summary>
    /// Static because it runs inside the base constructor call; each row parameter gets its own
    /// indexing expression and function.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<ViewRow<SelectKey>, ViewRow<SelectItem>, T>> MakeExpressionInPlace(System.Linq.Expressions.Expression<Func<SelectKey, SelectItem, T>> exp)
    {
        return Lambda.Function<ViewRow<SelectKey>, ViewRow<SelectItem>, T>(
            Lambda.ExtractBody(exp, ViewRow<SelectKey>.IndexingExpression, ViewRow<SelectItem>.IndexingExpression),
            ViewRow<SelectKey>.IndexingFunction, ViewRow<SelectItem>.IndexingFunction);
    }

    public ViewInPlaceObservableViewFactory(Function<SelectKey, SelectItem, T> selectFunctionInPlace) : base(MakeExpressionInPlace(selectFunctionInPlace.Expression))
    {
        this.WrappedBinaryFunction = selectFunctionInPlace;
    }
}
