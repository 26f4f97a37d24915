/*
 * A two-level dictionary that maps a first key to an inner dictionary keyed by a second key.
 * Writes (the indexer setter and Add) get the inner dictionary through SafeGetInnerDictionary,
 * which supplies an empty one when the first key is missing. Reads, ContainsKey and Remove go
 * through the outer TryGetValue and never create an inner dictionary. Removing the last entry of
 * an inner dictionary leaves that empty inner dictionary under its first key.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.ComponentModel;

namespace C1.LiveLinq.DataStructures
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Dictionary<TKey1, TKey2, TValue> : Dictionary<TKey1, Dictionary<TKey2, TValue>>
	{
		/// <summary>
		/// Returns the inner dictionary for key1 through the GetValue helper, whose factory makes a
		/// new empty dictionary when key1 has none.
		/// </summary>
		internal Dictionary<TKey2, TValue> SafeGetInnerDictionary(TKey1 key1)
		{
			return this.GetValue(key1, k => new Dictionary<TKey2, TValue>());
		}

		public TValue this[TKey1 key1, TKey2 key2]
		{
			// Uses plain dictionary lookups, so a missing key1 or key2 throws
			// KeyNotFoundException.
			get { return base[key1][key2]; }
			set { SafeGetInnerDictionary(key1)[key2] = value; }
		}
		public bool TryGetValue(TKey1 key1, TKey2 key2, out TValue value)
		{
			// The out value must be assigned before the early return when key1 is missing, so on a
			// miss the caller gets default(TValue).
			value = default(TValue);
			Dictionary<TKey2, TValue> innerDict;
			if (!TryGetValue(key1, out innerDict)) return false;
			return innerDict.TryGetValue(key2, out value);
		}

		/// <summary>
		/// Returns defaultValue when either key is missing, because it is built on the
		/// three-argument TryGetValue.
		/// </summary>
		public TValue GetValue(TKey1 key1, TKey2 key2, TValue defaultValue)
		{
			TValue v;
			if (TryGetValue(key1, key2, out v)) return v;
			return defaultValue;
		}

		/// <summary>
		/// Throws ArgumentException, as Dictionary.Add does, when key2 already exists under key1;
		/// the inner dictionary is created first if needed.
		/// </summary>
		public void Add(TKey1 key1, TKey2 key2, TValue value)
		{
			SafeGetInnerDictionary(key1).Add(key2, value);
		}

		/// <summary>
		/// Goes through TryGetValue, so it does not create an inner dictionary.
		/// </summary>
		public bool ContainsKey(TKey1 key1, TKey2 key2)
		{
			Dictionary<TKey2, TValue> innerDict;
			return TryGetValue(key1, out innerDict) && innerDict.ContainsKey(key2);
		}

		public bool Remove(TKey1 key1, TKey2 key2)
		{
			Dictionary<TKey2, TValue> innerDict;
			// Returns false without change when key1 is absent.
			return TryGetValue(key1, out innerDict) && innerDict.Remove(key2);
		}

		/// <summary>
		/// Scans every inner dictionary in turn, so the cost grows with the total number of
		/// entries.
		/// </summary>
		public bool ContainsValue(TValue value)
		{
			foreach (Dictionary<TKey2, TValue> d in this.Values)
				if (d.ContainsValue(value)) return true;
			return false;
		}
	}
}
