using System;
using System.Collections;
using System.Diagnostics;

namespace C1.LiveLinq
{
    /// <summary>
    /// Tracing of the library's inner workings, written through <see cref="System.Diagnostics.Trace"/>
    /// with an indentation of its own. Nothing is written unless enabled: the boolean switch
    /// "ObservableLinq" (see <see cref="BooleanSwitch"/>) enables everything, and a switch named after a
    /// type (its full name, e.g. "C1.LiveLinq.LiveViews.ViewImpl`1") enables the tracing of that type.
    /// </summary>
    internal static class Trace
    {
        const int IndentSize = 2;

        static readonly BooleanSwitch Switch = new BooleanSwitch("ObservableLinq", "Tracing of the library");

        static int _indentLevel;

        public static bool IsEnabledFor(Type type)
        {
            return Switch.Enabled || new BooleanSwitch(type.FullName, "Tracing of " + type.Name).Enabled;
        }

        public static void IncrementIndent()
        {
            _indentLevel++;
        }

        public static void DecrementIndent()
        {
            if (_indentLevel > 0)
                _indentLevel--;
        }

        public static void WriteLine(string message)
        {
            WriteLineIf(Switch.Enabled, message);
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLineIf(Switch.Enabled, format, args);
        }

        public static void WriteLineIf(bool condition, string message)
        {
            if (condition)
                System.Diagnostics.Trace.WriteLine(new string(' ', _indentLevel * IndentSize) + message);
        }

        public static void WriteLineIf(bool condition, string format, params object[] args)
        {
            if (condition)
                WriteLineIf(true, format.InvariantFormat(args));
        }

        /// <summary>
        /// Writes the title and then each item of the sequence on a line of its own, one level deeper.
        /// </summary>
        public static void WriteAll(string title, IEnumerable items)
        {
            WriteAllIf(Switch.Enabled, title, items);
        }

        public static void WriteAllIf(bool condition, string title, IEnumerable items)
        {
            if (!condition)
                return;
            WriteLineIf(true, title);
            IncrementIndent();
            foreach (var item in items)
                WriteLineIf(true, Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture));
            DecrementIndent();
        }

        /// <summary>
        /// Writes out what the trace listeners still hold, e.g. before an assertion fails.
        /// </summary>
        public static void FlushBuffer()
        {
            System.Diagnostics.Trace.Flush();
        }
    }
}
