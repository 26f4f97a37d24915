using System;
using System.Diagnostics;

using C1;
using C1.LiveLinq;

#if LIVELINQ
using C1.LiveLinq;
#endif

internal static class Guard
{
    // throws if argument is null
    // throws
    [DebuggerStepThrough]
    public static void RequireNonNull<T>(T value, string name)
    {
        if (value == null) throw new InvalidOperationException(EMCommon.Errors_ObjIsNull.InvariantFormat(name));
    }

    // throws if argument is null or empty
    // throws
    [DebuggerStepThrough]
    public static void RequireNonEmpty(string value, string name)
    {
        if (string.IsNullOrEmpty(value)) throw new InvalidOperationException(EMCommon.Errors_StringIsNull.InvariantFormat(name));
    }

    // throws
    [DebuggerStepThrough]
    public static void ThrowInvalidOperationIf(bool condition, string message)
    {
        if (condition) throw new InvalidOperationException(message);
    }
}
