using System;

using C1;
using C1.LiveLinq;

#if LIVELINQ
using C1.LiveLinq;
#endif

internal static class ThrowHelper
{
    // throws
    public static void ThrowArgumentFormat(string name, string message, params object[] args)
    {
        throw new ArgumentException(message.InvariantFormat(args), name);
    }

    // throws
    public static void ThrowInvalidOperation(string message, params object[] args)
    {
        throw new InvalidOperationException(message.InvariantFormat(args));
    }
}
