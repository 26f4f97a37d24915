using C1.LiveLinq;
using System;
using System.Collections;
#if !NET20
using System.Collections.Generic;
#endif
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace C1
{
    /// <summary>
    /// Checks a condition, which must hold.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Ensure
    {
        [DebuggerStepThrough]
        public static void NotNull<T>(T value)
        {
            Not(ReferenceEquals(value, null));
        }

        [DebuggerStepThrough]
        public static void IsNull<T>(T value)
        {
            That(ReferenceEquals(value, null));
        }

        [DebuggerStepThrough]
        public static void IsNull(params object[] values)
        {
            if (values != null) foreach (var value in values) IsNull<object>(value);
        }

        [DebuggerStepThrough]
        public static void NotNullOrEmpty(string value)
        {
            Not(string.IsNullOrEmpty(value));
        }

        [DebuggerStepThrough]
        public static void NotNullOrEmpty(Array value)
        {
            NotNull(value);
            That(value.Length > 0);
        }

#if !SILVERLIGHT && !WINDOWS_PHONE && !NETFX_CORE
        [DebuggerStepThrough]
        public static void NotNull(params object[] values)
        {
            That(values != null);
            foreach (var value in values)
            {
                That(value != null);
            }
        }

        [DebuggerStepThrough]
        public static void NotNull(object value, string message)
        {
            That(value != null, message);
        }
#endif

        [DebuggerStepThrough]
        public static void Fail()
        {
            LiveLinq.Trace.FlushBuffer();
            throw new AssertionException();
        }

        [DebuggerStepThrough]
        public static void Fail(string message)
        {
            LiveLinq.Trace.FlushBuffer();
            throw new AssertionException(message);
        }

        [DebuggerStepThrough]
        public static void Fail(string messageFormat, object arg1)
        {
            Fail(messageFormat.InvariantFormat(arg1));
        }

        [DebuggerStepThrough]
        public static void Fail(string messageFormat, object arg1, object arg2)
        {
            Fail(messageFormat.InvariantFormat(arg1, arg2));
        }

        [DebuggerStepThrough]
        public static void Fail(string messageFormat, object arg1, object arg2, object arg3)
        {
            Fail(messageFormat.InvariantFormat(arg1, arg2, arg3));
        }

        [DebuggerStepThrough]
        public static void Fail(string messageFormat, params object[] args)
        {
            Fail(messageFormat.InvariantFormat(args));
        }

        [DebuggerStepThrough]
        public static void Not(bool condition)
        {
            if (condition) Fail();
        }

        [DebuggerStepThrough]
        public static void Not(bool condition, string message)
        {
            if (condition) Fail(message);
        }

        [DebuggerStepThrough]
        public static void Not(bool condition, string messageFormat, object arg1)
        {
            if (condition) Fail(messageFormat, arg1);
        }

        [DebuggerStepThrough]
        public static void Not(bool condition, string messageFormat, object arg1, object arg2)
        {
            if (condition) Fail(messageFormat, arg1, arg2);
        }

        [DebuggerStepThrough]
        public static void Not(bool condition, string messageFormat, object[] args)
        {
            if (condition) Fail(messageFormat, args);
        }

        [DebuggerStepThrough]
        public static void IsOneOf<T>(T item, params T[] variants)
        {
            NotNull(variants);
            That(variants.Any(v => EqualityComparer<T>.Default.Equals(item, v)));
        }

        [DebuggerStepThrough]
        public static void IsNoneOf<T>(T item, params T[] variants)
        {
            NotNull(variants);
            That(variants.All(v => !EqualityComparer<T>.Default.Equals(item, v)));
        }

        [DebuggerStepThrough]
        public static void That(bool condition)
        {
            if (!condition) Fail();
        }

        [DebuggerStepThrough]
        public static void That(bool condition, string message)
        {
            if (!condition) Fail(message);
        }

        [DebuggerStepThrough]
        public static void That(bool condition, string messageFormat, object arg1)
        {
            if (!condition) Fail(messageFormat, arg1);
        }

        [DebuggerStepThrough]
        public static void That(bool condition, string messageFormat, object arg1, object arg2)
        {
            if (!condition) Fail(messageFormat, arg1, arg2);
        }

        [DebuggerStepThrough]
        public static void That(bool condition, string messageFormat, object[] args)
        {
            if (!condition) Fail(messageFormat, args);
        }

        [DebuggerStepThrough]
        public static void AreEqual<T>(T expected, T actual)
        {
            That(
                EqualityComparer<T>.Default.Equals(expected, actual),
                EMCommon.Assert_ValuesNotEqual, expected, actual);
        }

        [DebuggerStepThrough]
        public static void AreEqual<T>(T expected, params T[] actualValues)
        {
            NotNull(actualValues);
            for (int i = 0; i < actualValues.Length; ++i) AreEqual(expected, actualValues[i]);
        }

        [DebuggerStepThrough]
        public static void AreNotEqual<T>(T expected, T actual)
        {
            Not(
                EqualityComparer<T>.Default.Equals(expected, actual),
                EMCommon.Assert_ValuesEqual, expected, actual);
        }

        [DebuggerStepThrough]
        public static void IsGreater<T>(T value, T than, string message)
            where T : IComparable<T>
        {
            That(value.CompareTo(than) > 0, message);
        }

        [DebuggerStepThrough]
        public static void IsGreater<T>(T value, T than)
            where T : IComparable<T>
        {
            IsGreater(value, than, value + "<=" + than);
        }

        [DebuggerStepThrough]
        public static void IsGreaterOrEqual<T>(T value, T than, string message)
            where T : IComparable<T>
        {
            That(value.CompareTo(than) >= 0, message);
        }

        [DebuggerStepThrough]
        public static void IsGreaterOrEqual<T>(T value, T than)
            where T : IComparable<T>
        {
            IsGreaterOrEqual(value, than, value + "<" + than);
        }

        [DebuggerStepThrough]
        public static void IsLess<T>(T value, T than, string message)
            where T : IComparable<T>
        {
            That(value.CompareTo(than) < 0, message);
        }

        [DebuggerStepThrough]
        public static void IsLess<T>(T value, T than)
            where T : IComparable<T>
        {
            IsLess(value, than, value + ">=" + than);
        }

        [DebuggerStepThrough]
        public static void IsLessOrEqual<T>(T value, T than, string message)
            where T : IComparable<T>
        {
            That(value.CompareTo(than) <= 0, message);
        }

        [DebuggerStepThrough]
        public static void IsLessOrEqual<T>(T value, T than)
            where T : IComparable<T>
        {
            IsLessOrEqual(value, than, value + ">" + than);
        }

        [DebuggerStepThrough]
        public static void Between<T>(T value, T min, T max)
            where T : IComparable<T>
        {
            IsLessOrEqual(min, max);
            IsGreaterOrEqual(value, min);
            IsLessOrEqual(value, max);
        }

        [DebuggerStepThrough]
        public static void IsValidIndex(int index, IList list)
        {
            Between(index, 0, list.Count - 1);
        }

        [DebuggerStepThrough]
        public static void IsValidIndex<T>(int index, IList<T> list)
        {
            Between(index, 0, list.Count - 1);
        }

        [DebuggerStepThrough]
        public static void Implies(bool condition, bool consequence)
        {
        }

        [DebuggerStepThrough]
        public static void AreSame(object expected, object actual)
        {
            That(ReferenceEquals(expected, actual));
        }

        [DebuggerStepThrough]
        public static void DoesNotContainNulls<T>(IEnumerable<T> seq)
        {
            Not(seq.Any(x => ReferenceEquals(x, null)));
        }

        public static void IsEmpty<T>(ICollection<T> list)
        {
            AreEqual(0, list.Count);
        }
    }
}
