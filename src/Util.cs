/*
 * Helpers for a debugger view of a sequence, a small cache of active factory-made values, and a
 * snapshot that restores writable property values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;

internal class ViewDebugProxy {
  /// <summary>
  /// RootHidden shows the array's elements directly instead of an Items node.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
  public object[] Items;
  public ViewDebugProxy(IEnumerable items) {
    this.Items = items.Cast<object>().ToArray();
  }
}

internal class LazyValue<T> where T : IChangeNotifier {
  readonly Func<T> _factory;
  readonly int _capacity;
  List<T> _items;

  public LazyValue(Func<T> factory) : this(factory, 4) {
  }

  public LazyValue(Func<T> factory, int capacity) {
    _factory = factory;
    _capacity = capacity;
    _items = new List<T>(capacity);
  }

  /// <summary>
  /// Reuses the newest cached value; otherwise builds one that joins the cache only when its
  /// Changed event finds it active.
  /// </summary>
  public T Get() {
    lock (_items) {
      if (_items.Count > 0)
        return _items.Last();
    }
    var value = _factory();
    value.Changed += OnChanged;
    return value;
  }

  void OnChanged(object sender, EventArgs e) {
    var value = (T)sender;
    lock (_items) {
      if (value.IsActive) {
        if (_items.Count < _capacity) {
          _items.Add(value);
          return;
        }
        // Past capacity the value is unsubscribed and never cached.
        value.Changed -= OnChanged;
        return;
      }
      // An inactive value leaves the cache by its last occurrence.
      var index = _items.LastIndexOf(value);
      _items.RemoveAt(index);
    }
  }
}

internal class PropertySnapshot {
  readonly object _item;
  readonly Dictionary<PropertyDescriptor, object> _values;

  public PropertySnapshot(object item, IEnumerable<PropertyDescriptor> properties) {
    _item = item;
    // Read-only properties are skipped since Restore could not set them.
    _values = properties.Where(p => !p.IsReadOnly).ToDictionary(p => p, p => p.GetValue(item));
  }

  public void Restore() {
    foreach (var kv in _values)
      kv.Key.SetValue(_item, kv.Value);
  }
}
