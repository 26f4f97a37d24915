/*
 * Assertion helpers meant for DEBUG builds: nearly every method carries Conditional("DEBUG"), so
 * the compiler drops calls to it, argument expressions included, unless the calling code defines
 * DEBUG. Most bodies are empty, so those calls have no effect even when they are kept. Only the
 * params overloads of IsNull, NotNull and AreEqual, and Fail(string), run code. Fail(string) is
 * where a failure surfaces: it flushes the LiveLinq trace buffer, then either breaks into an
 * attached debugger or throws AssertionException. IsNullOrIs and IsValidEnum lack the attribute,
 * so their calls stay in every build.
 */
using C1.LiveLinq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace C1
{
    /// <summary>
    /// Internal assertions and validations.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Assert
    {
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsDefault<T>(T value)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNull<T>(T value)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNull<T>(T value, string message)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsNull<T>(T value)
        {
        }

        [Conditional("DEBUG"), DebuggerStepThrough]
        public static void IsNull(params object[] values)
        {
            // A null array is skipped rather than failing. Each element is checked on its own
            // through the generic overload, named explicitly so the call does not bind back to
            // this params overload.
            if (values != null) foreach (var value in values) IsNull<object>(value);
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNullOrEmpty(string value)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNullOrEmpty<T>(T[] array)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNullOrEmpty<T>(IEnumerable<T> list)
        {
        }

        /// <summary>
        /// Unlike IsNull(params object[]), a null array is not skipped here: in a DEBUG build the
        /// foreach throws NullReferenceException. The loop body is empty, so the elements
        /// themselves are not checked.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNull(params object[] values)
        {
            foreach (var value in values)
            {
            }
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void NotNull(object value, string message)
        {
        }

        /// <summary>
        /// There is no Conditional attribute here, so calls to this method, and the evaluation of
        /// their arguments, remain in release builds even though the body is empty.
        /// </summary>
        public static void IsNullOrIs<TRequired>(object value)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void UnexpectedEnumValue<T>(T value)
        {
        }

        /// <summary>
        /// Unlike Fail(string), this parameterless overload is empty, so it neither flushes the
        /// trace nor breaks nor throws.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail() { }

        private static void nop()
        {
        }

        /// <summary>
        /// Throws an assertion exception.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail(string message)
        {
            // The trace buffer is flushed first so that buffered trace output is written out
            // before the break or the exception interrupts the flow.
            LiveLinq.Trace.FlushBuffer();
            // With a debugger attached, the method breaks and then returns normally, so the caller
            // keeps running past the failed point. Otherwise it throws, using the parameterless
            // constructor when the message is null or empty.
            if (Debugger.IsAttached) Debugger.Break();
            else if (string.IsNullOrEmpty(message)) throw new AssertionException();
            else throw new AssertionException(message);
        }

        /// <summary>
        /// The formatting overloads of Fail are empty and do not call Fail(string), so the format
        /// string is never applied to the arguments.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail(string messageFormat, object arg1) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail(string messageFormat, object arg1, object arg2) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail(string messageFormat, object arg1, object arg2, object arg3) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail(string messageFormat, params object[] args) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Not(bool condition) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Not(bool condition, string message) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Not(bool condition, string messageFormat, object arg1) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Not(bool condition, string messageFormat, object arg1, object arg2) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Not(bool condition, string messageFormat, object[] args) { }

        /// <summary>
        /// IsOneOf, IsNoneOf and NoneOf have empty bodies. Because of params, a call such as
        /// IsOneOf(x, 1, 2) still builds an array in DEBUG builds.
        /// </summary>
        [Conditional("DEBUG"), DebuggerStepThrough]
        public static void IsOneOf<T>(T item, params T[] variants)
        {
        }

        [Conditional("DEBUG"), DebuggerStepThrough]
        public static void IsNoneOf<T>(T item, params T[] variants)
        {
        }

        [Conditional("DEBUG"), DebuggerStepThrough]
        public static void NoneOf<T>(T[] values, Func<T, bool> predicate)
        {
        }

        /// <summary>
        /// In callers without DEBUG, the whole call to That or Not is removed, including the
        /// condition expression. The program must therefore not rely on side effects inside these
        /// conditions.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void That(bool condition) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void That(bool condition, string message) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void That(bool condition, string messageFormat, object arg1) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void That(bool condition, string messageFormat, object arg1, object arg2) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void That(bool condition, string messageFormat, object[] args) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void AreEqual<T>(T expected, T actual)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void AreEqual<T>(T expected, params T[] actualValues)
        {
            // Each element goes to the two-argument overload, which is empty. For example,
            // AreEqual(1, 1, 2) makes the calls AreEqual(1, 1) and AreEqual(1, 2), and neither
            // fails. A null array throws NullReferenceException at Length in a DEBUG build.
            for (int i = 0; i < actualValues.Length; ++i) AreEqual(expected, actualValues[i]);
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void ContentsAreEqual<T>(IEnumerable<T> expected, IEnumerable<T> actual)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void AreNotEqual<T>(T expected, T actual)
        {
        }

        /// <summary>
        /// The compiler checks the IComparable&lt;T&gt; constraint on this and the other comparison
        /// overloads even though their bodies are empty, so callers must pass comparable types in
        /// every build.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsGreater<T>(T value, T than, string message)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsGreater<T>(T value, T than)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsGreaterOrEqual<T>(T value, T than, string message)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsGreaterOrEqual<T>(T value, T than)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsLess<T>(T value, T than, string message)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsLess<T>(T value, T than)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsLessOrEqual<T>(T value, T than, string message)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsLessOrEqual<T>(T value, T than)
            where T : IComparable<T>
        {
        }

        /// <summary>
        /// Between has an empty body, so min &lt;= value &lt;= max is not checked here.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Between<T>(T value, T min, T max)
            where T : IComparable<T>
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsValidIndex<T>(int index, T[] array)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsValidIndex(int index, IList list)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsValidIndex<T>(int index, IList<T> list)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void IsValidIndex<T>(int ordinal, IList<T> list, T expectedItem)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Implies(bool condition, bool consequence)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void AreSame(object expected, object actual)
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void AreNotSame<T>(T value, T actual)
            where T : class
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void DoesNotContainNulls<T>(IEnumerable<T> seq)
        {
        }

        /// <summary>
        /// Like IsNullOrIs, this method has no Conditional attribute, so calls to it stay in all
        /// builds. The struct constraint is enforced at compile time.
        /// </summary>
        public static void IsValidEnum<T>(T enumValue)
            where T : struct
        {
        }
    }
}
