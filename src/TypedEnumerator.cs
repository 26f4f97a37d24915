/*
 * Wraps a non-generic IEnumerator as IEnumerator<T>, passing each call straight to it and casting
 * Current to T.
 */
using System;
using System.Collections;
using System.Collections.Generic;

class TypedEnumerator<T> : IEnumerator<T>
{
	readonly IEnumerator _inner;

	internal TypedEnumerator(IEnumerator inner)
	{
		_inner = inner;
	}

	#region IEnumerator Members

	object IEnumerator.Current
	{
		get { return _inner.Current; }
	}

	bool IEnumerator.MoveNext()
	{
		return _inner.MoveNext();
	}

	void IEnumerator.Reset()
	{
		_inner.Reset();
	}

	#endregion

	#region IEnumerator<T> Members

	T IEnumerator<T>.Current
	{
		// The cast throws if an element is not a T.
		get { return (T)_inner.Current; }
	}

	#endregion

	#region IDisposable Members

	void IDisposable.Dispose()
	{
		// The inner enumerator is disposed only if it implements IDisposable.
		IDisposable dis = _inner as IDisposable;
		if (dis != null)
			dis.Dispose();
	}

	#endregion
}
