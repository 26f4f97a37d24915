using System;
using System.Diagnostics;

using C1;
using C1.LiveLinq;

#if LIVELINQ
using C1.LiveLinq;
#endif

internal class Argument2
{
    [DebuggerStepThrough]
    // throws
    public static void ThrowIf(bool condition, string name)
    {
        if (condition) throw new ArgumentException(name);
    }

    // throws
    [DebuggerStepThrough]
    public static void ThrowIfParam(bool condition, string name, string message)
    {
        if (condition)
            throw new ArgumentException(message, name);
    }

    public static void RequireDelegate<T>(string name)
    {
        if (!typeof(T).IsDelegate())
            throw new ArgumentException(EMCommon.TypeArgument_NotDelegate, name);
    }
}
