/*
 * ViewRowPropertyDescriptor wraps a source PropertyDescriptor so that view rows expose the
 * properties of their underlying items. Reads and writes go through the ViewRow indexer. Change
 * notifications, reset and serialization checks are forwarded to the wrapped descriptor, applied
 * to the row's ValueInternal. Writability comes from an optional UpdaterProperty: without one, or
 * when it reports it cannot be updated, the descriptor is read-only. ViewRowPropertyInfo exposes a
 * descriptor's name and ImmediateUpdate flag. ViewRowPropertyDescriptorCollection holds the
 * descriptors as a read-only PropertyDescriptorCollection, gives each its position as Ordinal on
 * construction, and adds a typed IList view over them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq.Metadata;
using System.Diagnostics.Contracts;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.LiveViews
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  public sealed class ViewRowPropertyDescriptor : PropertyDescriptor, IUpdatableProperty, IListenerFactory
  {
    /// <summary>
    /// Descriptor of the underlying item's property; metadata, change events, reset and
    /// serialization are all delegated to it.
    /// </summary>
    private readonly PropertyDescriptor m_property;
    /// <summary>
    /// May be null, which makes this descriptor read-only (see IsReadOnly).
    /// </summary>
    private readonly UpdaterProperty m_updaterProperty;
    private bool m_immediateUpdate;
    /// <summary>
    /// Position of this descriptor in its ViewRowPropertyDescriptorCollection, written by that
    /// collection's constructor through IUpdatableProperty.Ordinal.
    /// </summary>
    private int m_index;

    PropertyDescriptor IUpdatableProperty.Descriptor { get { return m_property; } }

    UpdaterProperty IUpdatableProperty.Updater { get { return m_updaterProperty; } }

    public bool ImmediateUpdate
    {
      get { return m_immediateUpdate; }
      set
      {
        // The flag can only be changed while an updater exists and allows updates; read-only
        // descriptors reject any assignment, even one that repeats the current value.
        if (IsReadOnly)
          throw new InvalidOperationException();
        m_immediateUpdate = value;
      }
    }

    int IUpdatableProperty.Ordinal
    {
      get { return m_index; }
      set { m_index = value; }
    }

    internal ViewRowPropertyDescriptor(PropertyDescriptor property, UpdaterProperty updaterProperty)
      : base(property)
    {
      m_property = property;
      m_updaterProperty = updaterProperty;
      // Writable properties start with immediate update on; read-only ones start off and, because
      // of the setter check, stay off.
      m_immediateUpdate = !IsReadOnly;
    }

    public override object GetValue(object component)
    {
      // Components that are not ViewRow instances yield null instead of an exception; SetValue
      // likewise ignores them silently.
      var ci = component as ViewRow;
      if (ci != null)
        return ci[this];
      return null;
    }

    public override void SetValue(object component, object value)
    {
      var ci = component as ViewRow;
      if (ci != null)
        ci[this] = value;
    }

    public override Type ComponentType
    {
      get { return typeof(ViewRow); }
    }

    public override Type PropertyType
    {
      get { return m_property.PropertyType; }
    }

    public override bool IsReadOnly
    {
      get { return m_updaterProperty == null || !m_updaterProperty.CanBeUpdated; }
    }

    public override bool Equals(object obj)
    {
      var desc2 = obj as ViewRowPropertyDescriptor;
      if (desc2 == null)
        return false;

      // Equality is by identity of both wrapped objects, so two descriptors created separately
      // over the same property and updater compare equal; a null updater matches only another null
      // updater.
      return ReferenceEquals(m_updaterProperty, desc2.m_updaterProperty)
        && ReferenceEquals(m_property, desc2.m_property);
    }

    public override int GetHashCode()
    {
      // Kept consistent with Equals: the property's hash, XORed with the updater's hash only when
      // an updater is present.
      var result = m_property.GetHashCode();
      if (m_updaterProperty != null)
        result ^= m_updaterProperty.GetHashCode();

      return result;
    }

    /// <summary>
    /// The handler is attached to the row's underlying value, not to the ViewRow, so it fires when
    /// the wrapped item's property changes.
    /// </summary>
    public override void AddValueChanged(object component, EventHandler handler)
    {
      var ci = component as ViewRow;
      if (ci != null)
        m_property.AddValueChanged(ci.ValueInternal, handler);
    }

    public override void RemoveValueChanged(object component, EventHandler handler)
    {
      var ci = component as ViewRow;
      if (ci != null)
        m_property.RemoveValueChanged(ci.ValueInternal, handler);
    }

    public override bool CanResetValue(object component)
    {
      var ci = component as ViewRow;
      return ci != null && m_property.CanResetValue(ci.ValueInternal);
    }

    public override void ResetValue(object component)
    {
      var ci = component as ViewRow;
      if (ci != null)
        m_property.ResetValue(ci.ValueInternal);
    }

    public override string Category
    {
      get { return m_property.Category; }
    }

    public override TypeConverter Converter
    {
      get { return m_property.Converter; }
    }

    public override string DisplayName
    {
      get { return m_property.DisplayName; }
    }

    public override bool IsBrowsable
    {
      get { return m_property.IsBrowsable; }
    }

    public override string Name
    {
      get { return m_property.Name; }
    }

    public override bool SupportsChangeEvents
    {
      get { return m_property.SupportsChangeEvents; }
    }

    public override string ToString()
    {
      return PropertyDescriptorBase.DescribeProperty(this);
    }

    public override AttributeCollection Attributes
    {
      get { return m_property.Attributes; }
    }

    public override bool ShouldSerializeValue(object component)
    {
      var ci = component as ViewRow;
      return ci != null && m_property.ShouldSerializeValue(ci.ValueInternal);
    }

    /// <summary>
    /// Returns a new descriptor instead of changing this one. Passing true drops the updater, so
    /// the copy is read-only; passing false keeps the current updater, which may itself be null or
    /// non-updatable. The copy's ImmediateUpdate is recomputed by the constructor rather than
    /// copied, and its Ordinal starts at zero until a collection assigns it.
    /// </summary>
    IUpdatableProperty IUpdatableProperty.WithReadOnly(bool readOnly)
    {
      var updaterProperty = m_updaterProperty;
      if (readOnly) updaterProperty = null;
      return new ViewRowPropertyDescriptor(m_property, updaterProperty);
    }

    bool IListenerFactory.IsPublic { get { return m_property.IsPublic(); } }

    PropertyChangeListener<object> IListenerFactory.CreateListener()
    {
      // The listener is created for the ViewRow type, not for the component type of the wrapped
      // property.
      return PropertyChangeListener.CreateDefault(typeof(ViewRow));
    }
  }

  /// <summary>
  /// Public handle on a descriptor: the name is captured once at construction, while
  /// ImmediateUpdate reads and writes the descriptor directly, so setting it on a read-only
  /// property throws InvalidOperationException.
  /// </summary>
  public class ViewRowPropertyInfo
  {
    readonly ViewRowPropertyDescriptor m_desc;

    internal ViewRowPropertyInfo(ViewRowPropertyDescriptor desc)
    {
      m_desc = desc;
      PropertyName = desc.Name;
    }

    public string PropertyName { get; private set; }

    public bool ImmediateUpdate { get { return m_desc.ImmediateUpdate; } set { m_desc.ImmediateUpdate = value; } }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  [DebuggerTypeProxy(typeof(ViewDebugProxy))]
  public class ViewRowPropertyDescriptorCollection
    : PropertyDescriptorCollection, IList<ViewRowPropertyDescriptor>
  {
#pragma warning disable 1591

    internal ViewRowPropertyDescriptorCollection(ViewRowPropertyDescriptor[] properties)
      : base(properties.Cast<PropertyDescriptor>().ToArray(), true)
    {
      // Ordinals follow array order, so descriptor i gets ordinal i. A descriptor placed in two
      // collections keeps the ordinal from the collection built last.
      for (var i = 0; i < properties.Length; i++)
        ((IUpdatableProperty)properties[i]).Ordinal = i;
    }

    /// <summary>
    /// Shared collection with no descriptors.
    /// </summary>
    internal static readonly ViewRowPropertyDescriptorCollection Empty = new ViewRowPropertyDescriptorCollection(EmptyArray<ViewRowPropertyDescriptor>.Instance);

    /// <summary>
    /// Typed enumeration over the base entries; the "as" cast yields null for any entry that is not
    /// a ViewRowPropertyDescriptor, though the constructor only admits such entries.
    /// </summary>
    public new IEnumerator<ViewRowPropertyDescriptor> GetEnumerator()
    {
      var iter = base.GetEnumerator();
      while (iter.MoveNext())
        yield return iter.Current as ViewRowPropertyDescriptor;
    }

    /// <summary>
    /// Unwraps each entry, in collection order, to the source descriptor it wraps.
    /// </summary>
    internal IEnumerable<PropertyDescriptor> EnumerateDescriptors()
    {
      foreach (ViewRowPropertyDescriptor p in this)
        yield return ((IUpdatableProperty)p).Descriptor;
    }

    public new ViewRowPropertyDescriptor this[int index] { get { return (ViewRowPropertyDescriptor)base[index]; } }
    public new ViewRowPropertyDescriptor this[string name] { get { return (ViewRowPropertyDescriptor)base[name]; } }
    int IList<ViewRowPropertyDescriptor>.IndexOf(ViewRowPropertyDescriptor item) { return IndexOf(item); }
    void IList<ViewRowPropertyDescriptor>.Insert(int index, ViewRowPropertyDescriptor item) { Insert(index, item); }

    ViewRowPropertyDescriptor IList<ViewRowPropertyDescriptor>.this[int index]
    {
      get { return this[index]; }
      // Replacing entries through the typed list is not supported.
      set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// These typed members only forward to the base collection, which was built read-only.
    /// </summary>
    void ICollection<ViewRowPropertyDescriptor>.Add(ViewRowPropertyDescriptor item) { Add(item); }
    bool ICollection<ViewRowPropertyDescriptor>.Contains(ViewRowPropertyDescriptor item) { return Contains(item); }
    /// <summary>
    /// Copying goes through the typed enumerator rather than the base collection's CopyTo.
    /// </summary>
    void ICollection<ViewRowPropertyDescriptor>.CopyTo(ViewRowPropertyDescriptor[] array, int arrayIndex) { CollectionExtensions.CopyToArray<ViewRowPropertyDescriptor>(this, array, arrayIndex); }
    bool ICollection<ViewRowPropertyDescriptor>.IsReadOnly { get { return ((IList)this).IsReadOnly; } }
    bool ICollection<ViewRowPropertyDescriptor>.Remove(ViewRowPropertyDescriptor item) { Remove(item); return true; }
    void IList<ViewRowPropertyDescriptor>.RemoveAt(int index) { RemoveAt(index); }
    int ICollection<ViewRowPropertyDescriptor>.Count { get { return Count; } }
    void ICollection<ViewRowPropertyDescriptor>.Clear() { Clear(); }
#pragma warning restore 1591
  }
}
