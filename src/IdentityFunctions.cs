/// <summary>
/// Shared two-argument functions that ignore their inputs: AlwaysTrue returns true and ReturnZero
/// returns 0, with one instance per pair of types.
/// </summary>
internal static class IdentityFunctions<T1, T2>
{
    public static C1.LiveLinq.Expressions.Function<T1, T2, bool> AlwaysTrue
        = new C1.LiveLinq.Expressions.Function<T1, T2, bool>((x, y) => true);

    public static C1.LiveLinq.Expressions.Function<T1, T2, int> ReturnZero
        = new C1.LiveLinq.Expressions.Function<T1, T2, int>((x, y) => 0);
}
