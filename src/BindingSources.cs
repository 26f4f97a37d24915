/// <summary>
/// Shared functions that pick one argument out of a pair, with one static instance per pair of
/// types. FirstFunction returns the first argument and ignores the second, and SecondFunction does
/// the reverse. The properties expose each function either as a delegate obtained through
/// AsDelegate or as its expression tree.
/// </summary>
internal class BindingSources<T1, T2>
{
    public static readonly C1.LiveLinq.Expressions.Function<T1, T2, T1> FirstFunction
        = new C1.LiveLinq.Expressions.Function<T1, T2, T1>((x, y) => x);

    public static readonly C1.LiveLinq.Expressions.Function<T1, T2, T2> SecondFunction
        = new C1.LiveLinq.Expressions.Function<T1, T2, T2>((x, y) => y);

    public static System.Func<T1, T2, T1> FirstSelector
    {
        get { return FirstFunction.AsDelegate(); }
    }

    public static System.Linq.Expressions.Expression<System.Func<T1, T2, T1>> FirstExpression
    {
        get { return FirstFunction.Expression; }
    }

    public static System.Func<T1, T2, T2> SecondSelector
    {
        get { return SecondFunction.AsDelegate(); }
    }

    public static System.Linq.Expressions.Expression<System.Func<T1, T2, T2>> SecondExpression
    {
        get { return SecondFunction.Expression; }
    }
}
