/*
 * A named marker for listener handles: ToString returns the name, and Value is set only through a
 * call compiled in DEBUG builds.
 */
using System.Diagnostics;

internal class ListenerHandle
{
    private readonly string _name;
    private object _value;

    internal object Value { get { return _value; } private set { _value = value; } }

    [Conditional("DEBUG")]
    internal void SetDebugValue(object value)
    {
        Value = value;
    }

    public ListenerHandle(string name)
    {
        _name = name;
    }

    public override string ToString()
    {
        return _name;
    }
}
