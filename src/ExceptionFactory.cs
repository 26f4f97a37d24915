using System;
using C1.LiveLinq;
using C1;

#if LIVELINQ
using C1.LiveLinq;
#endif

internal static class ExceptionFactory
{
    public static UnexpectedEnumValueException<T> CreateUnexpectedEnumException<T>(T value) where T : struct, IComparable
    {
        return new UnexpectedEnumValueException<T>(value);
    }

    public static Exception CreateNotSupportedException(bool supported)
    {
        if (!supported) return new NotSupportedException();
        else return new NotImplementedException();
    }
}
