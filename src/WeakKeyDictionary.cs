/*
 * Maps keys to values while holding stored keys only through weak references. Each key is wrapped
 * in a WeakKey that caches its hash and starts with a strong reference; lookups build temporary
 * WeakKeys that stay strong, and only a key that becomes stored is made weak. Entries whose keys
 * were collected stay until PurgeDeadKeys removes them, which Add and the indexer setter run
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

[System.Diagnostics.DebuggerDisplay("Count = {Count}")]
[System.Diagnostics.DebuggerTypeProxy(typeof(ViewDebugProxy))]
class WeakKeyDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
	class WeakKey
	{
		WeakReference _weakReference;
		readonly public int hashCode;
		TKey _inplaceRef;

		public bool IsAlive
		{
			// A WeakKey never made weak, such as a lookup probe, always counts as alive.
			get { return _weakReference == null || _weakReference.IsAlive; }
		}

		public TKey Key
		{
			get
			{
				if (_weakReference != null)
					return (TKey)_weakReference.Target;
				return _inplaceRef;
			}
		}

		public WeakKey(TKey key)
		{
			_inplaceRef = key;
			// The hash is cached here so the entry stays in the same bucket after its key is
			// collected.
			hashCode = key.GetHashCode();
		}

		public void MakeWeak()
		{
			if (_weakReference != null)
				return;

			_weakReference = new WeakReference(_inplaceRef);
			_inplaceRef = default(TKey);
		}
	}

	class WeakKeyComparer : IEqualityComparer<WeakKey>
	{
		IEqualityComparer<TKey> _keyComparer;

		public WeakKeyComparer(IEqualityComparer<TKey> keyComparer)
		{
			_keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
		}

		public bool Equals(WeakKey x, WeakKey y)
		{
			// A dead key equals only its own instance, so once collected it can only be
			// removed by PurgeDeadKeys, which works on the stored instance.
			return ReferenceEquals(x, y) || (x.IsAlive && y.IsAlive && _keyComparer.Equals(x.Key, y.Key));
		}

		public int GetHashCode(WeakKey obj)
		{
			return obj.hashCode;
		}
	}

	readonly Dictionary<WeakKey, TValue> _dic;

	WeakKey NewWK(TKey key)
	{
		return new WeakKey(key);
	}

	public WeakKeyDictionary()
		: this(null)
	{
	}

	public WeakKeyDictionary(IEqualityComparer<TKey> comparer)
	{
		_dic = new Dictionary<WeakKey, TValue>(new WeakKeyComparer(comparer));
	}

	public void Add(TKey key, TValue value)
	{
		// Take the opportunity to remove any unused key to avoid
		// having the dictionary grow indefinitely
		PurgeDeadKeys();

		var wk = NewWK(key);
		_dic.Add(wk, value);
		// MakeWeak runs only after Add succeeds, so hashing and comparing saw a live key; if Add
		// throws on a duplicate the probe is simply dropped.
		wk.MakeWeak();
	}

	public bool Remove(TKey key)
	{
		return _dic.Remove(NewWK(key));
	}

	public TValue this[TKey key]
	{
		get
		{
			return _dic[NewWK(key)];
		}
		set
		{
			PurgeDeadKeys();

			var wk = NewWK(key);
			// For an existing key the dictionary keeps its stored WeakKey and replaces only the
			// value, so wk is not stored and stays strong; only a newly stored wk is made weak.
			var exists = _dic.ContainsKey(wk);
			_dic[wk] = value;
			if (!exists)
				wk.MakeWeak();
		}
	}

	public bool TryGetValue(TKey key, out TValue value)
	{
		return _dic.TryGetValue(NewWK(key), out value);
	}

	public bool ContainsKey(TKey key)
	{
		return _dic.ContainsKey(NewWK(key));
	}

	public bool ContainsValue(TValue value)
	{
		return _dic.ContainsValue(value);
	}

	public void PurgeDeadKeys()
	{
		if (_dic.Count == 0)
			return;

		// Dead keys are gathered first because the dictionary cannot be changed while its Keys are
		// being enumerated.
		List<WeakKey> list = null;
		foreach (var wk in _dic.Keys)
		{
			if (!wk.IsAlive)
			{
				if (list == null) list = new List<WeakKey>();
				list.Add(wk);
			}
		}
		if (list == null)
			return;

		foreach (var wk in list)
			_dic.Remove(wk);
	}

	public void Clear()
	{
		_dic.Clear();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		// For a reference-type TKey, an entry whose key was collected but not yet purged comes out
		// with a null Key.
		foreach (var kvp in _dic)
			yield return new KeyValuePair<TKey, TValue>(kvp.Key.Key, kvp.Value);
	}
}
