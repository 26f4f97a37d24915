// Description: Class for key-oriented collection of key/value pairs

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using C1;
using C1.LiveLinq;

/// <summary>
/// Stores key/value pairs like a Dictionary but also accepts a null key, which Dictionary&lt;TKey,
/// TValue&gt; rejects. The null key's value lives in _nullKeyValue, with _hasNullKey marking its
/// presence, and every other pair goes to the inner _dict. Each member first tests key == null and
/// then either uses those two fields or forwards to _dict, so Count, enumeration and CopyTo combine
/// both stores with the null-key entry first. For non-nullable value-type keys the null test is
/// always false, so every key goes to _dict. The Keys and Values views read the parent's fields on
/// each call.
/// </summary>
[DebuggerTypeProxy(typeof(ViewDebugProxy))]
internal class NullKeyDictionary<TKey, TValue> : IDictionary<TKey, TValue> {
  private TValue _nullKeyValue;
  /// <summary>
  /// Presence is decided by this flag and not by the value, because a null key may map to
  /// default(TValue).
  /// </summary>
  private bool _hasNullKey;
  /// <summary>
  /// Created lazily by Keys and Values and then reused; they are live views over this instance, not
  /// snapshots.
  /// </summary>
  private ICollection<TKey> _keys;
  private ICollection<TValue> _values;
  private Dictionary<TKey, TValue> _dict = new Dictionary<TKey, TValue>();

  public void Add(TKey key, TValue value) {
    if (key == null) {
      if (_hasNullKey) {
        // Unlike the indexer setter, Add refuses a second null key, in line with Dictionary.Add
        // throwing on duplicate keys.
        throw new ArgumentException(EMDataStructures.DuplicateKey);
      }
      _nullKeyValue = value;
      _hasNullKey = true;
    }
    else
      _dict.Add(key, value);
  }

  public TValue this[TKey key] {
    get {
      if (key == null) {
        if (_hasNullKey)
          return _nullKeyValue;
        // A missing null key throws ArgumentException here, while a missing non-null key gets the
        // KeyNotFoundException from _dict's indexer.
        throw new ArgumentException(EMDataStructures.KeyNotFound.InvariantFormat(key));
      }
      return _dict[key];
    }
    set {
      if (key == null) {
        // The setter creates or overwrites the null entry without a duplicate check.
        _nullKeyValue = value;
        _hasNullKey = true;
      }
      else
        _dict[key] = value;
    }
  }

  public bool TryGetValue(TKey key, out TValue value) {
    value = default;
    if (key == null) {
      if (!_hasNullKey)
        return false;
      value = _nullKeyValue;
      return true;
    }
    return _dict.TryGetValue(key, out value);
  }
  
  public bool ContainsKey(TKey key) {
    if (key == null)
      return _hasNullKey;
    return _dict.ContainsKey(key);
  }

  public bool ContainsValue(TValue value) {
    // The null-key value counts only while the flag is set, so a default left in _nullKeyValue
    // after Remove cannot match.
    return _dict.ContainsValue(value) || (_hasNullKey && EqualityComparer<TValue>.Default.Equals(_nullKeyValue, value));
  }

  public ICollection<TKey> Keys {
    get { return _keys ?? (_keys = new KeyCollection(this)); }
  }

  public ICollection<TValue> Values {
    get { return _values ?? (_values = new ValueCollection(this)); }
  }

  public bool Remove(TKey key) {
    if (key == null) {
      if (_hasNullKey) {
        _hasNullKey = false;
        _nullKeyValue = default;
        return true;
      }
      return false;
    }
    return _dict.Remove(key);
  }

  public void Clear() {
    _hasNullKey = false;
    _nullKeyValue = default;
    _dict.Clear();
  }

  #region ICollection<KeyValuePair<TKey, TValue>> Members

  bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly {
    get { return false; }
  }

  /// <summary>
  /// Example: three non-null pairs plus a null key give 3 + 1 = 4.
  /// </summary>
  public int Count {
    get {
      var count = _dict.Count;
      if (_hasNullKey)
        count++;
      return count;
    }
  }

  void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) {
    Add(item.Key, item.Value);
  }

  bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) {
    TValue value;
    // The key must exist and its stored value must equal item.Value by the default comparer; a key
    // match alone is not enough.
    return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
  }

  void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
    C1.CollectionExtensions.CheckCopyToArgs(array, arrayIndex, Count);
    if (Count == 0)
      return;
    using (var e = GetEnumerator2()) {
      while (e.MoveNext()) {
        array[arrayIndex++] = e.Current;
      }
    }
  }

  bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) {
    TValue value;
    // Short-circuiting runs Remove(item.Key) only after the value has matched, so a pair with the
    // right key but another value stays.
    return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value) && Remove(item.Key);
  }
  #endregion

  #region IEnumerable<KeyValuePair<TKey, TValue>> Members

  IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() {
    return GetEnumerator2();
  }
  #endregion

  #region IEnumerable Members

  IEnumerator IEnumerable.GetEnumerator() {
    return GetEnumerator2();
  }
  #endregion

  public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator2() {
    if (_hasNullKey)
      yield return new KeyValuePair<TKey, TValue>(default, _nullKeyValue);
    foreach (var kvp in _dict)
      yield return kvp;
  }

  private class KeyCollection : ICollection<TKey>, IEnumerable<TKey>, IEnumerable {
    private NullKeyDictionary<TKey, TValue> _parent;
    /// <summary>
    /// Read through the parent on each access, so the view follows later changes to the dictionary.
    /// </summary>
    private ICollection<TKey> _collection { get { return _parent._dict.Keys; } }
    private bool _hasNullKey { get { return _parent._hasNullKey; } }

    public KeyCollection(NullKeyDictionary<TKey, TValue> parent) {
      _parent = parent;
    }

    public IEnumerator<TKey> GetEnumerator() {
      // Same order as the parent: null key first, then _dict's keys, so Keys and Values line up
      // pair by pair.
      if (_hasNullKey)
        yield return default;
      foreach (var value in _collection)
        yield return value;
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    public void Add(TKey item) {
      _collection.Add(item);
    }

    public void Clear() {
      _collection.Clear();
    }

    public bool Contains(TKey item) {
      // A null item is answered from the flag, since _dict never holds a null key.
      if (item == null)
        return _hasNullKey;
      return _collection.Contains(item);
    }

    public void CopyTo(TKey[] array, int arrayIndex) {
      C1.CollectionExtensions.CheckCopyToArgs(array, arrayIndex, Count);
      if (_hasNullKey)
        array[arrayIndex++] = default;
      _collection.CopyTo(array, arrayIndex);
    }

    public bool Remove(TKey item) {
      return _collection.Remove(item);
    }

    public int Count {
      get {
        var count = _collection.Count;
        if (_hasNullKey)
          count++;
        return count;
      }
    }

    public bool IsReadOnly {
      get { return _collection.IsReadOnly; }
    }
  }

  private class ValueCollection : ICollection<TValue>, IEnumerable<TValue>, IEnumerable {
    readonly NullKeyDictionary<TKey, TValue> _parent;
    ICollection<TValue> _collection { get { return _parent._dict.Values; } }
    bool _hasNullKey { get { return _parent._hasNullKey; } }
    TValue nullKeyValue { get { return _parent._nullKeyValue; } }

    public ValueCollection(NullKeyDictionary<TKey, TValue> parent) {
      _parent = parent;
    }
    public IEnumerator<TValue> GetEnumerator() {
      if (_hasNullKey)
        yield return nullKeyValue;
      foreach (var value in _collection)
        yield return value;
    }
    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
    public void Add(TValue item) {
      _collection.Add(item);
    }
    public void Clear() {
      _collection.Clear();
    }
    public bool Contains(TValue item) {
      // The null-key value is matched only while the null key is present.
      return _collection.Contains(item) || (_hasNullKey && EqualityComparer<TValue>.Default.Equals(item, nullKeyValue));
    }
    public void CopyTo(TValue[] array, int arrayIndex) {
      C1.CollectionExtensions.CheckCopyToArgs(array, arrayIndex, Count);
      if (_hasNullKey)
        array[arrayIndex++] = nullKeyValue;
      _collection.CopyTo(array, arrayIndex);
    }
    public bool Remove(TValue item) {
      return _collection.Remove(item);
    }
    public int Count {
      get {
        var count = _collection.Count;
        if (_hasNullKey)
          count++;
        return count;
      }
    }
    public bool IsReadOnly {
      get { return _collection.IsReadOnly; }
    }
  }
}
