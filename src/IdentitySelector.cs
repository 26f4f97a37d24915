/// <summary>
/// Shared identity function for T that returns its argument unchanged. It is exposed as the
/// Function itself, as a delegate through AsDelegate, or as its expression tree.
/// </summary>
internal class IdentitySelector<T>
{
    public readonly static C1.LiveLinq.Expressions.Function<T, T> Identity
     = new C1.LiveLinq.Expressions.Function<T, T>(x => x);

    public static System.Func<T, T> Delegate
    {
        get { return Identity.AsDelegate(); }
    }

    public static System.Linq.Expressions.Expression<System.Func<T, T>> ExpressionTree
    {
        get { return Identity.Expression; }
    }
}
