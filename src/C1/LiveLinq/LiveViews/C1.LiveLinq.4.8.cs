/// <summary>
/// Provides data-binding property descriptors, a list wrapper and a change log for live views. One
/// descriptor returns the item itself. Two others read and write an XML attribute or child element,
/// turning text into the property type with a TypeConverter. ViewList exposes a view's row
/// collection as a non-generic IList and ITypedList of item values, and registers itself as a
/// listener of the view until it is disposed or finalized. ChangeLog links entries into a chain
/// that starts at a Reset sentinel. A reader keeps the entry it last saw and later gets the newer
/// entries as a SourceChanges batch, which is either ordered or merged per row, and becomes Reset
/// whenever the chain holds a reset.
/// </summary>
internal class SelfPropertyDescriptor : C1.LiveLinq.Metadata.PropertyDescriptorBase
{
    /// <summary>
    /// Serves as both PropertyType and ComponentType, so the descriptor maps an item of this type
    /// onto itself.
    /// </summary>
    private readonly System.Type type;

    public override System.Type PropertyType
    {
        get
        {
            return type;
        }
    }

    public override System.Type ComponentType
    {
        get
        {
            return type;
        }
    }

    /// <summary>
    /// There are no attributes, and identity is the pair of type and name (see IsEquivalentTo).
    /// </summary>
    public SelfPropertyDescriptor(System.Type type, string name) : base(name, C1.LiveLinq.EmptyArray<System.Attribute>.Instance)
    {
        this.type = type;
    }

    /// <summary>
    /// Always throws; IsReadOnly reports true, so binders should not call this.
    /// </summary>
    protected override void SetValueCore(object component, object value)
    {
        throw new System.NotSupportedException();
    }

    /// <summary>
    /// The value of this property is the component object itself, unchanged.
    /// </summary>
    protected override object GetValueCore(object component)
    {
        return component;
    }

    public override bool ShouldSerializeValue(object component)
    {
        return false;
    }

    public override bool SupportsChangeEvents
    {
        get
        {
            return false;
        }
    }

    public override bool IsReadOnly
    {
        get
        {
            return true;
        }
    }

    public override bool Equals(object obj)
    {
        // Anything that is not a SelfPropertyDescriptor becomes null through the cast and compares
        // unequal.
        return IsEquivalentTo(obj as SelfPropertyDescriptor);
    }

    public bool IsEquivalentTo(SelfPropertyDescriptor other)
    {
        if (other == null)
        {
            return false;
        }

        // Two descriptors are equivalent when both the component type and the name match;
        // attributes are not compared.
        return other.ComponentType == ComponentType && other.Name == Name;
    }

    public override int GetHashCode()
    {
        // Hashes the same two fields that IsEquivalentTo compares, so equivalent descriptors get
        // equal hashes.
        return ComponentType.GetHashCode() ^ Name.GetHashCode();
    }
}

/// <summary>
/// Maps a property onto the attribute named XmlName on an XElement component.
/// </summary>
internal class AttributePropertyDescriptor : XmlPropertyDescriptor<System.Xml.Linq.XElement>
{
    public AttributePropertyDescriptor(System.Xml.Linq.XName name, System.Type type) : base(name, type)
    {
    }

    protected override string ReadValue(System.Xml.Linq.XElement element)
    {
        // A missing attribute gives null, which GetValueCore returns without conversion.
        System.Xml.Linq.XAttribute attribute = element.Attribute(XmlName);
        if (attribute != null)
        {
            return attribute.Value;
        }

        return null;
    }

    protected override void WriteValue(System.Xml.Linq.XElement element, string value)
    {
        // SetValueCore routes null and empty nullables to ClearValue, so here the attribute is
        // created or overwritten with text.
        element.SetAttributeValue(XmlName, value);
    }

    protected override System.Xml.Linq.XObject ReadNode(System.Xml.Linq.XElement element)
    {
        // Returns the XAttribute node itself, or null when it is absent; used when PropertyType is
        // an XObject type.
        return element.Attribute(XmlName);
    }

    protected override void ClearValue(System.Xml.Linq.XElement element)
    {
        // Clearing keeps the attribute and only empties its text; a missing attribute is not
        // created. Reading back then gives null for non-string types and "" for string.
        System.Xml.Linq.XAttribute attribute = element.Attribute(XmlName);
        if (attribute != null)
        {
            attribute.Value = string.Empty;
        }
    }
}

/// <summary>
/// Maps a property onto the first child element named XmlName of any XContainer, so the component
/// can be an element or a document.
/// </summary>
internal class ElementPropertyDescriptor : XmlPropertyDescriptor<System.Xml.Linq.XContainer>
{
    public ElementPropertyDescriptor(System.Xml.Linq.XName name, System.Type type) : base(name, type)
    {
    }

    protected override string ReadValue(System.Xml.Linq.XContainer container)
    {
        // Element returns only the first matching child; later siblings with the same name are
        // ignored.
        System.Xml.Linq.XElement element = container.Element(XmlName);
        if (element != null)
        {
            // XElement.Value is the concatenated text of all descendant text nodes, so nested
            // markup is flattened.
            return element.Value;
        }

        return null;
    }

    protected override System.Xml.Linq.XObject ReadNode(System.Xml.Linq.XContainer container)
    {
        // Returns the child element node, or null, so a property path can continue from it.
        return container.Element(XmlName);
    }

    protected override void WriteValue(System.Xml.Linq.XContainer container, string value)
    {
        System.Xml.Linq.XElement element = container.Element(XmlName);
        // When the child is missing, a new one holding the text is appended as the container's
        // last child.
        if (element == null)
        {
            container.Add(new System.Xml.Linq.XElement(XmlName, value));
            return;
        }

        // Assigning Value replaces the element's content and raises LINQ to XML change events, so
        // an unchanged value is not written again.
        if (element.Value != value)
        {
            element.Value = value;
        }
    }

    protected override void ClearValue(System.Xml.Linq.XContainer container)
    {
        // Clearing empties an existing child but does not remove it; a missing child stays
        // missing.
        System.Xml.Linq.XElement element = container.Element(XmlName);
        if (element != null)
        {
            element.Value = string.Empty;
        }
    }
}

/// <summary>
/// Base for the XML descriptors: subclasses locate the node, and this class converts between its
/// text and PropertyType and decides when a written value counts as empty.
/// </summary>
internal abstract class XmlPropertyDescriptor<TContainer> : C1.LiveLinq.Metadata.PropertyDescriptorBase where TContainer : System.Xml.Linq.XContainer
{
    /// <summary>
    /// Taken once in the constructor for PropertyType; used only when reading.
    /// </summary>
    private readonly System.ComponentModel.TypeConverter converter;
    /// <summary>
    /// True when PropertyType is a closed Nullable&lt;&gt;, such as int?.
    /// </summary>
    private readonly bool isNullable;
    /// <summary>
    /// Tests whether a value to be written is empty; set in the constructor according to the kind
    /// of type.
    /// </summary>
    private System.Func<object, bool> isNullValue;
    private System.Type propertyType;
    private System.Xml.Linq.XName xmlName;
    /// <summary>
    /// ReadValue must return null when the node is absent; GetValueCore relies on this to return
    /// null.
    /// </summary>
    protected abstract string ReadValue(TContainer container);
    protected abstract void WriteValue(TContainer container, string value);
    protected abstract void ClearValue(TContainer container);
    protected abstract System.Xml.Linq.XObject ReadNode(TContainer container);

    public System.Xml.Linq.XName XmlName
    {
        get
        {
            return xmlName;
        }

        private set
        {
            xmlName = value;
        }
    }

    public override System.Type PropertyType
    {
        get
        {
            return propertyType;
        }
    }

    public override System.Type ComponentType
    {
        get
        {
            // The component is always the container type, whatever the XML name.
            return typeof(TContainer);
        }
    }

    /// <summary>
    /// Builds x =&gt; x is T ? false : !((T)x).HasValue for a Nullable type T. It writes the
    /// template for int? and swaps its TypeIs and Convert nodes for ones that use the given type.
    /// Trace for int?: a boxed 5 passes the type test and gives false; null fails it, converts to
    /// an empty int? and gives true.
    /// </summary>
    private System.Linq.Expressions.Expression<System.Func<object, bool>> CreateNullCheck(System.Type type)
    {
        System.Type valueType = type;
        System.Linq.Expressions.Expression<System.Func<object, bool>> template;
        System.Linq.Expressions.ParameterExpression parameter = System.Linq.Expressions.Expression.Parameter(typeof(object), "x");
        template = System.Linq.Expressions.Expression.Lambda<System.Func<object, bool>>((System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Condition((System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.TypeIs((System.Linq.Expressions.Expression)parameter, typeof(System.Nullable<int>)), (System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Constant(false, typeof(bool)), (System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Not((System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Property((System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Convert((System.Linq.Expressions.Expression)parameter, typeof(System.Nullable<int>)), typeof(System.Nullable<int>).GetMethod("get_HasValue", new System.Type[] { })))), new System.Linq.Expressions.ParameterExpression[]{parameter});
        // The callback rebuilds only TypeIs and Convert nodes and returns
        // ExpressionExtensions.Nothing for every other node. The template's own parameter is
        // reused in the new lambda.
        return System.Linq.Expressions.Expression.Lambda<System.Func<object, bool>>(C1.LiveLinq.Expressions.ExpressionExtensions.Replace(template.Body, new System.Func<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression>((System.Linq.Expressions.Expression x) =>
        {
            System.Linq.Expressions.ExpressionType nodeType = x.NodeType;
            if (nodeType != System.Linq.Expressions.ExpressionType.Convert)
            {
                if (nodeType == System.Linq.Expressions.ExpressionType.TypeIs)
                {
                    return System.Linq.Expressions.Expression.TypeIs(((System.Linq.Expressions.TypeBinaryExpression)x).Expression, valueType);
                }
            }
            else
            {
                return System.Linq.Expressions.Expression.Convert(((System.Linq.Expressions.UnaryExpression)x).Operand, valueType);
            }

            return C1.LiveLinq.Expressions.ExpressionExtensions.Nothing;
        })), System.Linq.Enumerable.ToArray<System.Linq.Expressions.ParameterExpression>(template.Parameters));
    }

    /// <summary>
    /// The base name is XName.ToString(), which is the expanded "{namespace}local" form when the
    /// name has a namespace, so property names can differ from bare local names.
    /// </summary>
    protected XmlPropertyDescriptor(System.Xml.Linq.XName name, System.Type type) : base(name.ToString(), C1.LiveLinq.EmptyArray<System.Attribute>.Instance)
    {
        XmlName = name;
        propertyType = type;
        converter = System.ComponentModel.TypeDescriptor.GetConverter(type);
        // The null check depends on the kind of type: a compiled HasValue test for Nullable<>,
        // never-null for other value types, and a reference comparison with null for reference
        // types.
        isNullable = C1.ReflectionExtensions.IsOfGenericType(type, typeof(System.Nullable<>));
        if (isNullable)
        {
            // The expression is compiled once here and reused by every SetValueCore call.
            isNullValue = CreateNullCheck(type).Compile();
            return;
        }

        if (type.IsValueType)
        {
            isNullValue = new System.Func<object, bool>((object x) =>
            {
                return false;
            });
            return;
        }

        isNullValue = new System.Func<object, bool>((object x) =>
        {
            return x == null;
        });
    }

    protected sealed override object GetValueCore(object component)
    {
        TContainer container = (TContainer)component;
        // A step with no cast or .Value is typed as the element or attribute itself (see
        // PropertyPath) and reads that node, so that a path can go on from it.
        if (typeof(System.Xml.Linq.XObject).IsAssignableFrom(propertyType))
        {
            // For node-typed properties the node is returned as is, and no text conversion takes
            // place.
            return ReadNode(container);
        }

        // Conversion order: missing node gives null, string type gives the raw text, empty text
        // gives null, and anything else goes through the converter. Example for int: "42" gives
        // 42, "" gives null, and a missing node gives null.
        string text = ReadValue(container);
        if (text == null || propertyType == typeof(string))
        {
            return text;
        }

        if (text.Length == 0)
        {
            return null;
        }

        // Text that the converter cannot parse raises its exception, which is not caught here.
        return converter.ConvertFromString(text);
    }

    protected sealed override void SetValueCore(object component, object value)
    {
        TContainer container = (TContainer)component;
        // A null, or a nullable with no value, clears the node instead of writing text. A boxed
        // empty nullable already arrives as null, so the first test usually catches it.
        if (value == null || isNullable && isNullValue(value))
        {
            ClearValue(container);
            return;
        }

        // The text is written with ToString() rather than through the converter that GetValueCore
        // uses for reading.
        WriteValue(container, value.ToString());
    }

    public bool IsEqualTo(XmlPropertyDescriptor<TContainer> other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Equality needs both the base descriptor equality and the same XmlName; the Equals
        // override below forwards here.
        return base.Equals((object)other) && object.Equals((object)other.XmlName, (object)XmlName);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        return IsEqualTo(obj as XmlPropertyDescriptor<TContainer>);
    }

    public override int GetHashCode()
    {
        // Combines the base hash with the XML name's hash, using 397 to spread the bits.
        return base.GetHashCode() * 397 ^ XmlName.GetHashCode();
    }
}

/// <summary>
/// Presents a view's rows to binding code as a flat list of item values, and forwards permissions
/// and synchronization to the underlying row collection.
/// </summary>
internal class ViewList<T0> :
    System.Collections.IList,
    System.Collections.ICollection,
    System.Collections.IEnumerable,
    System.IDisposable,
    System.ComponentModel.ITypedList
{
    protected readonly C1.LiveLinq.LiveViews.ViewImpl<T0> view;
    protected readonly C1.LiveLinq.LiveViews.ViewRowCollection rowCollection;
    private bool option;

    /// <summary>
    /// The row collection is viewed through the non-generic IList interface, so IsFixedSize,
    /// IsReadOnly and the sync members come from that interface.
    /// </summary>
    private System.Collections.IList AsList
    {
        get
        {
            return rowCollection;
        }
    }

    public ViewList(C1.LiveLinq.LiveViews.ViewImpl<T0> view, bool option)
    {
        this.view = view;
        // The row collection is captured once here, and every list member reads or changes it
        // directly.
        this.rowCollection = view.FrontEnd.RowCollection;
        this.option = option;
        // This registration keeps the wrapper tied to the view; Release undoes it.
        this.view.Listeners.AddListener(this);
    }

    ~ViewList()
    {
        // If Dispose was never called, finalization still unregisters the listener.
        Release(false);
    }

    public void Dispose()
    {
        Release(true);
    }

    protected void Release(bool disposing)
    {
        if (disposing)
        {
            // After an explicit Dispose the finalizer is suppressed, so unregistering happens
            // through this call alone.
            System.GC.SuppressFinalize(this);
        }

        view.Listeners.RemoveListener(this);
    }

    public int Add(object value)
    {
        // Items cannot be added, inserted or assigned through this wrapper; only Clear and removal
        // reach the row collection.
        throw new System.NotSupportedException();
    }

    public void Clear()
    {
        rowCollection.Clear();
    }

    public bool Contains(object value)
    {
        return IndexOf(value) >= 0;
    }

    public int IndexOf(object value)
    {
        // Linear scan that compares item values (not rows) with object.Equals and returns the
        // first match, or -1.
        for (int i = 0; i < rowCollection.Count; i++)
        {
            if (object.Equals(this[i], value))
            {
                return i;
            }
        }

        return -1;
    }

    public void Insert(int index, object value)
    {
        throw new System.NotSupportedException();
    }

    public bool IsFixedSize
    {
        get
        {
            return AsList.IsFixedSize;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            return AsList.IsReadOnly;
        }
    }

    public void Remove(object value)
    {
        // Only the first matching item is removed; a value that is absent is ignored.
        int index = IndexOf(value);
        if (index >= 0)
        {
            RemoveAt(index);
        }
    }

    public void RemoveAt(int index)
    {
        rowCollection.RemoveAt(index);
    }

    public object this[int index]
    {
        get
        {
            // Returns the row's Value, not the ViewRow, so binders see the items themselves.
            return rowCollection[index].Value;
        }

        set
        {
            throw new System.NotSupportedException();
        }
    }

    public void CopyTo(System.Array array, int index)
    {
        // Arguments are checked against Count before copying; item i goes to array[index + i].
        C1.CollectionExtensions.CheckCopyToArgs(array, index, Count);
        for (int i = 0; i < Count; i++)
        {
            array.SetValue(this[i], index + i);
        }
    }

    public int Count
    {
        get
        {
            return rowCollection.Count;
        }
    }

    public bool IsSynchronized
    {
        get
        {
            return AsList.IsSynchronized;
        }
    }

    public object SyncRoot
    {
        get
        {
            return AsList.SyncRoot;
        }
    }

    public System.Collections.IEnumerator GetEnumerator()
    {
        foreach (C1.LiveLinq.LiveViews.ViewRow row in rowCollection)
        {
            // Enumeration yields ValueInternal, whereas the indexer returns Value.
            yield return row.ValueInternal;
        }
    }

    public System.ComponentModel.PropertyDescriptorCollection GetItemProperties(System.ComponentModel.PropertyDescriptor[] listAccessors)
    {
        // The item properties come from the view wrapper's typed list and are then filtered by
        // GetExposedProperties.
        return C1.LiveLinq.Metadata.PropertyDescriptorExtensions.GetExposedProperties(((System.ComponentModel.ITypedList)view.Wrapper).GetItemProperties(listAccessors));
    }

    public string GetListName(System.ComponentModel.PropertyDescriptor[] listAccessors)
    {
        // For example, an item type named Customer gives "CustomerView"; the accessors are
        // ignored.
        return view.ItemType.Name + "View";
    }

    public bool AllowAddNew
    {
        get
        {
            // Adding needs both the collection's permission and a CreateNewItem factory on the
            // view.
            return rowCollection.AllowNew && view.CreateNewItem != null;
        }
    }

    public bool AllowEditRows
    {
        get
        {
            return rowCollection.AllowEdit;
        }
    }

    public bool AllowRemoveRows
    {
        get
        {
            return rowCollection.AllowRemove;
        }
    }
}

/// <summary>
/// Keeps a growing chain of change entries. Each reader holds the entry it last saw and asks
/// GetChangesSince for the entries after it.
/// </summary>
internal class ChangeLog<T0>
{
    /// <summary>
    /// Newest entry; its NextChange stays null until the next Append.
    /// </summary>
    private C1.LiveLinq.LiveViews.ChangeLogEntry<T0> tail;
    /// <summary>
    /// When on, each recorded change keeps a copy of the row's pinning state. There is no way to
    /// turn it off again.
    /// </summary>
    private bool trackingEnabled;

    public C1.LiveLinq.LiveViews.ChangeLogEntry<T0> Tail
    {
        get
        {
            return tail;
        }

        private set
        {
            tail = value;
        }
    }

    public void EnableTracking()
    {
        trackingEnabled = true;
    }

    /// <summary>
    /// Guards the Tail move and the NextChange link, so a reader never sees a Tail whose
    /// predecessor has not been linked yet.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim entriesLock = new System.Threading.ReaderWriterLockSlim();

    public ChangeLog()
    {
        // Sentinel Reset entry with no row and ordinal -1, so Append always has a predecessor to
        // link from.
        Tail = new C1.LiveLinq.LiveViews.ChangeLogEntry<T0>(null, (object)default(T0), C1.LiveLinq.LiveViews.RowChangeType.Reset, -1, Clock.Now, null);
    }

    public void Append(C1.LiveLinq.LiveViews.ChangeLogEntry<T0> entry)
    {
        entriesLock.EnterWriteLock();
        try
        {
            // Link first, then advance Tail; both happen under the write lock.
            Tail.NextChange = entry;
            Tail = entry;
        }
        finally
        {
            entriesLock.ExitWriteLock();
        }
    }

    public void AddChange(C1.LiveLinq.LiveViews.RowChange<T0> change)
    {
        RecordChange(change.Row, change.AdditonalInfo, change.Type, change.Ordinal);
    }

    public void RecordChange(C1.LiveLinq.LiveViews.ViewRow<T0> row, object additionalInfo, C1.LiveLinq.LiveViews.RowChangeType changeType, int ordinal)
    {
        // The time comes from Clock.Now. Pinning is cloned only when tracking is on and a row
        // exists, otherwise the default state is stored.
        Enqueue(row, additionalInfo, changeType, ordinal, Clock.Now, trackingEnabled && row != null ? row.PinningState.Clone() : C1.LiveLinq.LiveViews.RowPinningState.Default);
    }

    public void Enqueue(C1.LiveLinq.LiveViews.ViewRow<T0> row, object additionalInfo, C1.LiveLinq.LiveViews.RowChangeType changeType, int ordinal, long time, C1.LiveLinq.LiveViews.RowPinningState pinning)
    {
        Append(new C1.LiveLinq.LiveViews.ChangeLogEntry<T0>(row, additionalInfo, changeType, ordinal, time, pinning));
    }

    /// <summary>
    /// Readers positioned before this call get a Reset instead of the entries logged so far.
    /// </summary>
    public void Clear()
    {
        // Appends a Reset entry; the chain is not cut, so older positions still reach the reset
        // when they are read.
        RecordChange(null, null, C1.LiveLinq.LiveViews.RowChangeType.Reset, -1);
    }

    /// <summary>
    /// Returns the batch after since and sets last to the current Tail, which the caller keeps as
    /// its next position. Example: a reader holds E2 in E1→E2→E3→E4, gets E3 and E4, and last is
    /// E4.
    /// </summary>
    public C1.LiveLinq.LiveViews.SourceChanges<T0> GetChangesSince(C1.LiveLinq.LiveViews.ChangeLogEntry<T0> since, bool preserveOrder, out C1.LiveLinq.LiveViews.ChangeLogEntry<T0> last)
    {
        entriesLock.EnterReadLock();
        try
        {
            last = Tail;
            if (since == null)
            {
                // A reader with no position gets a full Reset.
                return C1.LiveLinq.LiveViews.SourceChanges<T0>.Reset;
            }

            if (since.NextChange == null)
            {
                // since is still the tail, so nothing new has been logged; null means no changes.
                return null;
            }

            // The walk to the end of the chain also runs under the read lock, so appends wait
            // until it is done.
            return C1.LiveLinq.LiveViews.SourceChanges<T0>.GetFrom(since.NextChange, preserveOrder);
        }
        finally
        {
            entriesLock.ExitReadLock();
        }
    }
}

namespace C1.LiveLinq.LiveViews
{
    /// <summary>
    /// A link in the change chain, holding a change with its row, extra info, time, ordinal and
    /// pinning.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class ChangeLogEntry<T> : System.IEquatable<ChangeLogEntry<T>>
    {
        public RowPinningState Pinning;
        /// <summary>
        /// Set by ChangeLog.Append when the next entry is linked in.
        /// </summary>
        public ChangeLogEntry<T> NextChange;

        public ViewRow<T> Row
        {
            get;
            private set;
        }

        public T OldItem
        {
            get
            {
                // Casts AdditonalInfo to T; this is meaningful for Replace entries, whose info
                // holds the previous item, and the cast fails when the info is not a T.
                return (T)AdditonalInfo;
            }
        }

        public object AdditonalInfo
        {
            get;
            private set;
        }

        public long Time
        {
            get;
            private set;
        }

        public RowChangeType Type
        {
            get;
            private set;
        }

        public int Ordinal
        {
            get;
            private set;
        }

        public ChangeLogEntry(ViewRow<T> row, object additonalInfo, RowChangeType changeType, int ordinal, long time, RowPinningState pinning)
        {
            AdditonalInfo = additonalInfo;
            // Reset entries never keep a row, even if one is passed in, so their Row is null.
            if (changeType != RowChangeType.Reset)
            {
                Row = row;
            }

            Time = time;
            Type = changeType;
            Ordinal = ordinal;
            Pinning = pinning;
        }

        public override string ToString()
        {
            // The braces are passed as arguments so the format string needs no escaping; output
            // looks like "{ Item = row, Type = Add, Ordinal = 3 }".
            return string.Format("{0} Item = {1}, Type = {2}, Ordinal = {3} {4}", new object[] { "{", Row, Type, Ordinal, "}"});
        }

        public bool Equals(ChangeLogEntry<T> obj)
        {
            // Equality uses Time, Type and Row only; Ordinal, info and pinning are ignored.
            return obj.Time == Time && obj.Type == Type && object.Equals((object)obj.Row, (object)Row);
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != typeof(ChangeLogEntry<T>))
            {
                return false;
            }

            return Equals((ChangeLogEntry<T>)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares; a Reset entry's null Row adds 0.
            int hash = 0;
            if (Row != null)
            {
                hash = Row.GetHashCode();
            }

            hash = hash * 397 ^ Time.GetHashCode();
            hash = hash * 397 ^ Type.GetHashCode();
            return hash;
        }

        public static bool operator ==(ChangeLogEntry<T> left, ChangeLogEntry<T> right)
        {
            // object.Equals handles nulls, so two null operands are equal and a single null is
            // not.
            return object.Equals((object)left, (object)right);
        }

        public static bool operator !=(ChangeLogEntry<T> left, ChangeLogEntry<T> right)
        {
            return !object.Equals((object)left, (object)right);
        }
    }
}

/// <summary>
/// Singly linked list with head and tail pointers: appends take constant time, enumeration follows
/// insertion order, and nothing is ever removed.
/// </summary>
[System.Diagnostics.DebuggerTypeProxy(typeof(ViewDebugProxy))]
internal class AppendOnlyList<T0> : System.Collections.Generic.IEnumerable<T0>
{
    private AppendOnlyList<T0>.Node head;
    private AppendOnlyList<T0>.Node tail;

    public virtual void Append(T0 value)
    {
        if (tail != null)
        {
            // The chained assignment links the new node after the old tail, then makes it the
            // tail.
            tail = tail.Next = new AppendOnlyList<T0>.Node(value);
            return;
        }

        // The first append sets both head and tail to the single node.
        head = tail = new AppendOnlyList<T0>.Node(value);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public System.Collections.Generic.IEnumerator<T0> GetEnumerator()
    {
        // Next is read at each step, so values appended during enumeration are also visited.
        for (AppendOnlyList<T0>.Node node = head; node != null; node = node.Next)
        {
            yield return node.Value;
        }
    }

    public bool IsEmpty
    {
        get
        {
            return head == null;
        }
    }

    public AppendOnlyList()
    {
    }

    private class Node
    {
        public readonly T0 Value;
        public AppendOnlyList<T0>.Node Next;

        public Node(T0 value)
        {
            this.Value = value;
        }
    }
}

namespace C1.LiveLinq.LiveViews
{
    /// <summary>
    /// A batch of changes read from the log after a reader's position: a shared Reset marker, an
    /// ordered list, or per-row merged states.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public abstract class SourceChanges<T> : System.Collections.Generic.IEnumerable<PastRowChange<T>>
    {
        public abstract int Count
        {
            get;
        }

        public abstract System.Collections.Generic.IEnumerator<PastRowChange<T>> GetEnumerator();
        public abstract void AddChange(ChangeLogEntry<T> change);
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public virtual bool IsReset
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// One shared Reset instance per element type T; callers test IsReset rather than compare
        /// references.
        /// </summary>
        public static SourceChanges<T> Reset = new SourceChanges<T>.ResetChanges();

        /// <summary>
        /// startWith must not be null. A Reset anywhere from startWith to the end of the chain
        /// turns the whole result into Reset and drops anything gathered so far. An empty result
        /// gives null, as GetChangesSince does when nothing is new.
        /// </summary>
        public static SourceChanges<T> GetFrom(ChangeLogEntry<T> startWith, bool preserveOrder)
        {
            if (startWith.Type == RowChangeType.Reset)
            {
                return Reset;
            }

            SourceChanges<T> created;
            if (!preserveOrder)
            {
                created = new SourceChanges<T>.UnorderedSourceChanges();
            }
            else
            {
                created = new SourceChanges<T>.OrderedSourceChanges();
            }

            SourceChanges<T> changes = created;
            for (ChangeLogEntry<T> entry = startWith; entry != null; entry = entry.NextChange)
            {
                if (entry.Type == RowChangeType.Reset)
                {
                    return Reset;
                }

                changes.AddChange(entry);
            }

            // An unordered batch can be empty after merging: an Add followed by a Remove of the
            // same row cancels out, so this returns null.
            if (changes.Count != 0)
            {
                return changes;
            }

            return null;
        }

        public System.Collections.Generic.IEnumerable<PastRowChange<T>> OrderByChangeType()
        {
            // Sorts by the numeric value of the change type, highest first; OrderByDescending is
            // stable, so changes of the same type keep their order.
            return System.Linq.Enumerable.OrderByDescending<PastRowChange<T>, int>(this, new System.Func<PastRowChange<T>, int>((PastRowChange<T> c) =>
            {
                return (int)c.Type;
            }));
        }

        /// <summary>
        /// Combines the extra info of two changes. Equal values give left, and a null side gives
        /// the other side. Otherwise a FlatItemList is built: (a, b) gives [a, b], and ([a, b], c)
        /// appends c to that same list and returns it.
        /// </summary>
        protected static object MergeInfo(object left, object right)
        {
            if (object.Equals(left, right))
            {
                return left;
            }

            if (left == null)
            {
                return right;
            }

            if (right == null)
            {
                return left;
            }

            FlatItemList items = left as FlatItemList;
            if (!(left is FlatItemList))
            {
                items = new FlatItemList();
                items.Append(left);
            }

            items.Append(right);
            return items;
        }

        protected SourceChanges()
        {
        }

        /// <summary>
        /// Keeps every change in arrival order and records where each row's first Add, Modify or
        /// Replace sits.
        /// </summary>
        private class OrderedSourceChanges : SourceChanges<T>
        {
            private readonly System.Collections.Generic.List<PastRowChange<T>> changes;
            private readonly System.Collections.Generic.Dictionary<ViewRow<T>, RowIndexEntry> rowIndices = new System.Collections.Generic.Dictionary<ViewRow<T>, RowIndexEntry>();

            public OrderedSourceChanges()
            {
                changes = new System.Collections.Generic.List<PastRowChange<T>>();
            }

            public override System.Collections.Generic.IEnumerator<PastRowChange<T>> GetEnumerator()
            {
                foreach (PastRowChange<T> change in changes)
                {
                    // Skip changes are stored but not enumerated, so Count can exceed the number
                    // of changes yielded.
                    if (change.Type != RowChangeType.Skip)
                    {
                        yield return change;
                    }
                }
            }

            public override int Count
            {
                get
                {
                    return changes.Count;
                }
            }

            /// <summary>
            /// Every change is appended at the end. Before that, an Add, Modify or Replace of a row
            /// not seen yet records the index it will get. A later Modify also merges its info into
            /// the row's first recorded change. Example: Modify(r, a) then Modify(r, b) leaves
            /// entry 0 with [a, b] and entry 1 with b. Remove changes are never indexed.
            /// </summary>
            public override void AddChange(ChangeLogEntry<T> change)
            {
                RowIndexEntry entry;
                switch (change.Type)
                {
                    case RowChangeType.Add:
                        if (!rowIndices.TryGetValue(change.Row, out entry))
                        {
                            rowIndices.Add(change.Row, new RowIndexEntry { IsNew = true, Index = changes.Count });
                        }

                        break;
                    case RowChangeType.Modify:
                    case RowChangeType.Replace:
                        if (!rowIndices.TryGetValue(change.Row, out entry))
                        {
                            rowIndices.Add(change.Row, new RowIndexEntry { Index = changes.Count });
                        }
                        else if (change.Type == RowChangeType.Modify)
                        {
                            PastRowChange<T> pastRowChange = changes[entry.Index];
                            object obj = SourceChanges<T>.MergeInfo(pastRowChange.AdditonalInfo, change.AdditonalInfo);
                            // The change is rebuilt with the same row, type, ordinal and pinning
                            // but the merged info.
                            pastRowChange = new PastRowChange<T>(pastRowChange.Row, pastRowChange.Type, pastRowChange.Ordinal, obj, pastRowChange.Pinning);
                            changes[entry.Index] = pastRowChange;
                        }

                        break;
                }

                changes.Add(PastRowChange<T>.From(change));
            }

            private struct RowIndexEntry
            {
                public bool IsNew;
                public int Index;
            }
        }

        /// <summary>
        /// Marker for "start over": it holds no changes, counts 0, reports IsReset and refuses
        /// additions.
        /// </summary>
        private class ResetChanges : SourceChanges<T>
        {
            public override System.Collections.Generic.IEnumerator<PastRowChange<T>> GetEnumerator()
            {
                return EmptyEnumerator<PastRowChange<T>>.Instance;
            }

            public override bool IsReset
            {
                get
                {
                    return true;
                }
            }

            public override int Count
            {
                get
                {
                    return 0;
                }
            }

            public override void AddChange(ChangeLogEntry<T> change)
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Collapses all changes of a row into one pending state, so Count is the number of rows
        /// still tracked rather than the number of entries.
        /// </summary>
        internal class UnorderedSourceChanges : SourceChanges<T>
        {
            internal readonly RowChangeLog<T> rowStates = new RowChangeLog<T>();

            public override System.Collections.Generic.IEnumerator<PastRowChange<T>> GetEnumerator()
            {
                return rowStates.GetPastChanges().GetEnumerator();
            }

            public override int Count
            {
                get
                {
                    return rowStates.Count;
                }
            }

            public override void AddChange(ChangeLogEntry<T> change)
            {
                // The first change of a row is tracked as it is; later ones change the pending
                // state through the Apply methods below. Later Skip or Reset entries have no case
                // and are ignored.
                if (!rowStates.TryGetValue(change.Row, out RowChangeLog<T>.PendingRowState state))
                {
                    rowStates.Track(change.Row, change.Type, change.AdditonalInfo, change.Pinning);
                    return;
                }

                switch (change.Type)
                {
                    case RowChangeType.Add:
                        ApplyAdd(state);
                        break;
                    case RowChangeType.Remove:
                        ApplyRemove(change.Row, state, change.Pinning);
                        break;
                    case RowChangeType.Modify:
                        ApplyModify(state, change.AdditonalInfo, change.Pinning);
                        break;
                    case RowChangeType.Replace:
                        ApplyReplace(state, change.OldItem, change.Pinning);
                        break;
                }
            }

            private static void ApplyReplace(RowChangeLog<T>.PendingRowState state, T oldItem, RowPinningState pinning)
            {
                // Only a pending Modify turns into Replace, with the old item as its info; Add,
                // Replace and Remove stay as they are.
                switch (state.ChangeType)
                {
                    case RowChangeType.Modify:
                        state.ChangeType = RowChangeType.Replace;
                        state.info = oldItem;
                        state.pinning = pinning;
                        break;
                }
            }

            private static void ApplyModify(RowChangeLog<T>.PendingRowState state, object info, RowPinningState pinning)
            {
                // Repeated Modifies merge their info and take the newest pinning; an earlier Add
                // or Replace already covers the row, and a Remove is left unchanged.
                switch (state.ChangeType)
                {
                    case RowChangeType.Modify:
                        state.info = SourceChanges<T>.MergeInfo(state.info, info);
                        state.pinning = pinning;
                        break;
                    case RowChangeType.Add:
                    case RowChangeType.Replace:
                        break;
                }
            }

            private void ApplyRemove(ViewRow<T> row, RowChangeLog<T>.PendingRowState state, RowPinningState pinning)
            {
                // Add then Remove cancels out, and the row is dropped from the batch. A pending
                // Modify or Replace becomes Remove: the earlier state is kept in a
                // RowModification, and a Modify's info is replaced by the row's current Item. A
                // repeated Remove changes nothing.
                switch (state.ChangeType)
                {
                    case RowChangeType.Add:
                        rowStates.Remove(row);
                        break;
                    case RowChangeType.Modify:
                    case RowChangeType.Replace:
                        state.modification = new RowModification(state.ChangeType == RowChangeType.Modify, state.info);
                        if (state.ChangeType == RowChangeType.Modify)
                        {
                            state.info = row.Item;
                        }

                        state.ChangeType = RowChangeType.Remove;
                        state.pinning = pinning;
                        break;
                }
            }

            private static void ApplyAdd(RowChangeLog<T>.PendingRowState state)
            {
                // Remove then Add becomes Replace, keeping the info from the remove. Example:
                // Modify(a), Remove, Add ends as Replace with the row's item as info. Other states
                // ignore a repeated Add.
                if (state.ChangeType == RowChangeType.Remove)
                {
                    state.ChangeType = RowChangeType.Replace;
                    return;
                }
            }
        }
    }
}
