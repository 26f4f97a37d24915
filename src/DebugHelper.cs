/*
 * Debug-only helpers whose calls compile away unless the caller defines DEBUG. DebugNoOp does
 * nothing.
 */
using System.Diagnostics;

internal static class DebugHelper
{
    [Conditional("DEBUG")]
    public static void BreakIfAttached()
    {
        if (Debugger.IsAttached) Debugger.Break();
    }

    [Conditional("DEBUG")]
    public static void DebugNoOp(bool condition)
    {
    }
}
