using System;
using System.Collections.Generic;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Utils;

internal static class FunctionExtensions
{
    #region Memoizes

    /// <summary>
    /// Creates a new <see cref="Func{T}"/> that evaluates the provided <paramref name="func"/> only the first time it is invoked.
    /// The result of <paramref name="func"/> invocation is cached and returned in subsequent invocations.
    /// </summary>
    /// <param name="func">The <see cref="Func{T}"/> that initializes the memoized value.</param>
    /// <returns>A <see cref="Func{T}"/> that encapsulates an evaluation of the specified <paramref name="func"/> function.</returns>
    public static Func<TResult> Memoize<TResult>(this Func<TResult> func)
    {
        // result and _cached are captured and shared by every call of the returned delegate. There
        // is no locking, so concurrent first calls may each run func.
        var result = default(TResult);

        // A null func fails when Memoize is called, not on the first invocation.
        C1.Argument.NotNull(func, "func");

        var _cached = false;
        return () =>
        {
            if (!_cached)
            {
                // If func throws, _cached stays false and the next call tries again.
                result = func();
                _cached = true;
            }
            return result;
        };
    }

    /// <summary>
    /// Creates a new <see cref="Func{T1,TResult}"/> that evaluates the provided <paramref name="func"/> when a new value of T1 is provided or when a <paramref name="func"/> invocation throws an exception.
    /// The result of <paramref name="func"/> invocation is cached and returned in subsequent invocations with the same argument value.
    /// </summary>
    /// <param name="func">The <see cref="Func{T1,TResult}"/> that initializes the memoized value.</param>
    /// <returns>A <see cref="Func{T1,TResult}"/> that encapsulates an evaluation of the specified <paramref name="func"/> function.</returns>
    public static Func<T1, TResult> Memoize2<T1, TResult>(
      this Func<T1, TResult> func)
    {
        var result = default(TResult);
        var arg = default(T1);

        C1.Argument.NotNull(func, "func");

        var _cached = false;
        return x =>
        {
            // Only the last argument is remembered, so calls with a, b, a run func three times.
            // _cached makes the first call run func even when x equals default(T1).
            if (!_cached || !EqualityComparer<T1>.Default.Equals(x, arg))
            {
                result = func(x);
                // The argument and the flag change only after func returns. A throw keeps the
                // previous pair, and the next call with the new argument retries.
                arg = x;
                _cached = true;
            }
            return result;
        };
    }

    /// <summary>
    /// Creates a new <see cref="Func{T1,T2,TResult}"/> that evaluates the provided <paramref name="func"/> when a new value of either T1 or T2 is provided or when a <paramref name="func"/> invocation throws an exception.
    /// The result of <paramref name="func"/> invocation is cached and returned in subsequent invocations with the same argument values.
    /// </summary>
    /// <param name="func">The <see cref="Func{T1,T2,TResult}"/> that initializes the memoized value.</param>
    /// <returns>A <see cref="Func{T1,T2,TResult}"/> that encapsulates an evaluation of the specified <paramref name="func"/> function.</returns>
    public static Func<T1, T2, TResult> Memoize3<T1, T2, TResult>(
      this Func<T1, T2, TResult> func)
    {
        var result = default(TResult);
        var arg = default(T1);
        var arg2 = default(T2);

        C1.Argument.NotNull(func, "func");

        var _cached = false;
        return (T1 x, T2 y) =>
        {
            // A change in either argument re-evaluates, and only the latest pair is cached.
            if (!_cached
                || !EqualityComparer<T1>.Default.Equals(x, arg)
                || !EqualityComparer<T2>.Default.Equals(y, arg2))
            {
                result = func(x, y);
                arg = x;
                arg2 = y;
                _cached = true;
            }
            return result;
        };
    }

    #endregion

    /// <summary>
    /// Modifies the specified function by inverting its order of arguments.
    /// </summary>
    /// <param name="func">The function to invert.</param>
    /// <returns>A <see cref="Func{T1,T2,TResult}"/> that encapsulates the inverted function.</returns>
    public static Func<T2, T1, TResult> Flip<T1, T2, TResult>(this Func<T1, T2, TResult> func)
    {
        // For f(a, b), the flipped function is called as flipped(b, a).
        return (T2 x, T1 y) => func(y,x);
    }
}
