/// <summary>
/// Shared do-nothing action and a function that returns 0 for any T.
/// </summary>
internal static class NoOpFunctions<T>
{
    public static System.Action<T> NoOp = _ => { };

    public static C1.LiveLinq.Expressions.Function<T, int> ReturnZero
        = new C1.LiveLinq.Expressions.Function<T, int>(_ => 0);
}
