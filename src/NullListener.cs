/*
 * Listener that ignores all calls, shared as the single Instance since its constructor is private.
 */
using C1.LiveLinq.Listeners;

internal class NullListener<T0> : IListener<T0>
{
    public static readonly NullListener<T0> Instance = new NullListener<T0>();

    private NullListener() { }

    public void StartListening(T0 a)
    {
    }
    public void StopListening(T0 a)
    {
    }
    public void Clear()
    {
    }
}
