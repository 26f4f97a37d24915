/*
 * Specializes the projected change log to an identity projection, so change notifications carry
 * the same items the log stores.
 */
using C1.LiveLinq;
using System;

internal class IdentityChangeLog<T> : ProjectedChangeLog<T, T>
	{
	public IdentityChangeLog(Action<SourceChangeEventArgs<T>> onChange) : 
		base(IdentitySelector<T>.Identity, onChange)
		{
		}
	public IdentityChangeLog(Action<SourceChangeEventArgs<T>> onChange, int initialCapacity) : 
		base(IdentitySelector<T>.Identity, onChange, initialCapacity)
		{
		}
	}
