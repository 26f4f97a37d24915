/*
 * Two minimal enumerators: one yields nothing and is shared through one static instance per
 * element type, the other yields a given value once until reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal class EmptyEnumerator<T0> : IEnumerator<T0>
{
    private EmptyEnumerator() { }
    public T0 Current { get { return default(T0); } }
    void IDisposable.Dispose() { }
    object IEnumerator.Current { get { return default(T0); } }
    public bool MoveNext() { return false; }
    public void Reset() { }
    public static readonly EmptyEnumerator<T0> Instance = new EmptyEnumerator<T0>();
}

internal class SingleItemEnumerator<T0> : IEnumerator<T0>
{
    private bool _expired;
    private readonly T0 _value;

    public SingleItemEnumerator(T0 value)
    {
        _value = value;
    }

    public T0 Current
    {
        get { return _value; }
    }

    public void Dispose()
    {
    }

    object IEnumerator.Current
    {
        get { return _value; }
    }

    /// <summary>
    /// The first call sets _expired and returns true. Later calls return false until Reset clears
    /// the flag.
    /// </summary>
    public bool MoveNext()
    {
        if (_expired)
            return false;

        _expired = true;

        return true;
    }

    public void Reset()
    {
        _expired = false;
    }
}
