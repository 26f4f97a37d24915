/*
 * Wraps a private Dictionary with set, lookup, remove and take operations. A take removes the
 * entry and returns its value in one Remove(key, out value) call. TryTake reports a missing key
 * with false, while TakeValue throws ArgumentException with the shared key-not-found message
 * instead of KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using C1;
using C1.LiveLinq;

[DebuggerDisplay("{_items}")]
internal class ItemDictionary<TKey, TValue>
{
	private readonly Dictionary<TKey, TValue> _items;
	
	public ItemDictionary()
	{
		this._items = new Dictionary<TKey, TValue>();
	}
	
	public int Count
	{
		get
		{
			return this._items.Count;
		}
	}
	
	/// <summary>
	/// Adds the key or overwrites an existing value; it never throws for a duplicate key.
	/// </summary>
	public void Set(TKey key, TValue value)
	{
		this._items[key] = value;
	}
	
	/// <summary>
	/// On a miss it returns false and value is default(TValue).
	/// </summary>
	public bool TryTake(TKey key, out TValue value)
	{
		return this._items.Remove(key, out value);
	}
	
	/// <summary>
	/// Throws ArgumentException rather than KeyNotFoundException when the key is absent. On success
	/// the entry is gone from the dictionary.
	/// </summary>
	public TValue TakeValue(TKey key)
	{
		TValue v;
		if (!this._items.Remove(key, out v))
		{
			throw new ArgumentException(EMCommon.DataStructures_KeyNotFound);
		}
		return v;
	}
	
	public bool TryGetValue(TKey key, out TValue value)
	{
		return this._items.TryGetValue(key, out value);
	}
	
	public TValue this[TKey key]
	{
		get
		{
			return this._items[key];
		}
		set
		{
			this._items[key] = value;
		}
	}
	
	public void Clear()
	{
		this._items.Clear();
	}
	
	/// <summary>
	/// Returns false when the key was not present.
	/// </summary>
	public bool RemoveKey(TKey key)
	{
		return this._items.Remove(key);
	}
}
