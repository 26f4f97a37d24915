/*
 * Turns CLR members and TypeDescriptor metadata into PropertyDescriptor collections and adapts
 * them for binding, sorting and expression building. Reflection results start in
 * GetClrPropertiesAndFields, which walks the type hierarchy. GetPropertyDescriptors then picks a
 * source: a custom TypeDescriptionProvider, a DataRow-specific path, or plain reflection. Exposure
 * goes through PrepareForExposion, which drops hidden or non-public descriptors, applies an
 * optional global hook and unwraps Nullable types, and marks results with IPreparedForExposion so
 * later calls skip the work. Other helpers wrap descriptors with decorators for conversion,
 * writability, transactions and view rows, and build comparers and lambda expressions from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using System.Data;
using System.Linq.Expressions;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.LiveViews; 
using System.Collections.ObjectModel;

namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// Provides helper extension methods for PropertyDescriptor.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static partial class PropertyDescriptorExtensions
    {
        /// <summary>
        /// Create a PropertyDescriptor for the input type. It can either be a System.Reflection.PropertyInfo or FieldInfo. 
        /// </summary>
        public static ClrMember CreatePropertyDescriptor(MemberInfo member, Type componentType)
        {
            // A property yields a descriptor only when it has a getter and takes no index
            // parameters, so indexers and write-only properties give null and are dropped by
            // callers that filter nulls.
            PropertyInfo property = member as PropertyInfo;
            if (property != null)
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0) 
                    return null;

                return new PropertyMember(property);
            }

            // Members that are neither properties nor fields, such as methods and events, fall
            // through to the final null.
            FieldInfo field = member as FieldInfo;
            if (field != null)
                return new FieldMember(field);

            return null;
        }

        /// <summary>
        /// Used as a filter in GetClrPropertiesAndFields; only properties declared directly on
        /// DataRow are rejected, so properties added by DataRow subclasses still pass.
        /// </summary>
        private static bool IsSupportedProperty(PropertyInfo property)
        {
            // DataRow.Item indexer property is very buggy in constructing the property expression, 
            // not to mention that HasTableRelationCollection(Table table) and DataRelation.Data are slow.
            if (property.DeclaringType == typeof(DataRow))
                return false;
            return true;
        }

        /// <summary>
        /// Return a collection of ClrMembers which include Property and Field(when it can be determined to represent a property). 
        /// </summary>
        /// <remarks>
        /// All non-public fields and properties are included.
        /// 
        /// The return value is cached because it is expensive to calculate.
        /// </remarks>
        public static IEnumerable<ClrMember> GetClrPropertiesAndFields(Type componentType)
        {
            // Delegates with declaredOnly false, so the whole base-type chain is searched.
            return GetClrPropertiesAndFields(componentType, false);
        }

        /// <summary>
        /// reflection for getting all properties and fields of the specified type. 
        /// </summary>
        /// <param name="componentType">The type to get reflection</param>
        /// <param name="declaredOnly">Only get the properties/fields whose first declaration is in <paramref name="componentType" />. </param>
        public static IEnumerable<ClrMember> GetClrPropertiesAndFields(Type componentType, bool declaredOnly)
        {
            // DeclaredOnly is always added because the loop below visits each base type itself;
            // without it every inherited member would be seen again at each level.
            BindingFlags flags = ReflectionExtensions.AllInstanceMembers | BindingFlags.DeclaredOnly;

            // Tracks descriptor names already taken, so the first occurrence wins; since the loop
            // starts at the most derived type, a member hidden with "new" in a subclass replaces
            // the base one.
            HashSet<string> names = new HashSet<string>();
            List<ClrMember> result = new List<ClrMember>();

            // Walks from componentType up to object; for example Derived : Base yields Derived's
            // members first, then Base's members whose names were not already added.
            for (Type type = componentType; type != null; type = type.BaseType)
            {
                // Keeps supported properties and fields that are not private, then drops members
                // not visible to LiveLinq, members whose PropertyDescriptorAttribute sets Ignore,
                // and members CreatePropertyDescriptor rejects.
                var members = from m in type.GetMembers(flags)
                              where (m.MemberType == MemberTypes.Property && IsSupportedProperty(m as PropertyInfo)
                                        || (m.MemberType == MemberTypes.Field && !((FieldInfo)m).IsPrivate))
                                    && m.IsVisibleToLiveLinq()
                              let attr = (PropertyDescriptorAttribute)Attribute.GetCustomAttribute(m, typeof(PropertyDescriptorAttribute))
                              where attr == null || !attr.Ignore
                              let descr = CreatePropertyDescriptor(m, componentType)
                              where descr != null
                              select new { m, descr };
                foreach (var m in members)
                {
                    if (names.Add(m.descr.Name))
                    {
                        result.Add(m.descr);
                    }
                }

                // With declaredOnly set only the first level, componentType itself, is scanned.
                if (declaredOnly)
                    break;
            }

            return result;
        }

        /// <remarks>
        /// Added to address C1GridView problems with native DataRow properties exposure
        /// Custom TypeDescriptionProviderAttribute usually supports non-public properties too
        /// </remarks>
        internal static PropertyDescriptorCollection GetPropertyDescriptors(this Type type) 
        {
            // The attribute is searched on base types too, so a provider declared on a base class
            // also routes derived types through TypeDescriptor.
            if (type.IsDefined(typeof(TypeDescriptionProviderAttribute), true))
            {
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(type);
                if (properties.Count == 0)
                    return PropertyDescriptorCollection.Empty;

                // The descriptors are copied into a new array, so the returned collection is a
                // separate instance from the one TypeDescriptor handed back.
                PropertyDescriptor[] copy = new PropertyDescriptor[properties.Count];
                for (int i = 0; i < copy.Length; i++)
                {
                    copy[i] = properties[i];
                }
                return new PropertyDescriptorCollection(copy);
            }

            // avoid native DataRow property getters (risky due to exceptions, slow local type resolution etc)
            if (type.IsSubclassOf(typeof(DataRow)))
            {
                // The cast requires each ClrMember produced by reflection to be a
                // PropertyDescriptor.
                PropertyDescriptor[] ropertyDescriptors = GetClrPropertiesAndFields(type).Cast<PropertyDescriptor>().ToArray();

                // add fictive DataRow-like properties instead of the native
                for (int i = 0; i < ropertyDescriptors.Length; i++)
                {
                    PropertyMember member = ropertyDescriptors[i] as PropertyMember;
                    // Only properties marked with GeneratedCodeAttribute, such as typed DataSet
                    // column accessors, are replaced; other members keep their reflection
                    // descriptor.
                    if (member != null && member.Info.IsDefined(typeof(System.CodeDom.Compiler.GeneratedCodeAttribute), false))
                    {
                        // The replacement keeps the same name and type, so name lookups and
                        // binding still work while the native getter is no longer used.
                        ropertyDescriptors[i] = new NamedColumnDescriptor(member.Info.Name, member.Info.PropertyType);
                    }
                }
                return new PropertyDescriptorCollection(ropertyDescriptors);
            }

            // Types without a provider attribute that do not derive from DataRow get the plain
            // reflection list.
            return GetClrPropertyDescriptors(type);
        }

        internal static PropertyDescriptorCollection GetClrPropertyDescriptors(Type type)
        {
            return new PropertyDescriptorCollection(GetClrPropertiesAndFields(type).Cast<PropertyDescriptor>().ToArray());
        }

        internal static PropertyDescriptor FindDescriptor(this PropertyDescriptorCollection properties, MemberInfo m)
        {
            // The member is normalized before lookup; the descriptor is found first by the
            // member's own name.
            m = m.Normalize();
            PropertyDescriptor descriptor = properties[m.Name];
            if (descriptor == null)
            {
                // When the name lookup fails, a PropertyDescriptorAttribute carrying a non-empty
                // Name supplies an alternate name, letting a renamed descriptor be matched back to
                // its member.
                PropertyDescriptorAttribute attribute =
                    (PropertyDescriptorAttribute)Attribute.GetCustomAttribute(m, typeof(PropertyDescriptorAttribute));
                if (attribute != null && !string.IsNullOrEmpty(attribute.Name))
                    descriptor = properties[attribute.Name];
            }
            return descriptor;
        }

        internal static PropertyDescriptor[] SelectNonNullArray(this PropertyDescriptorCollection properties, Func<PropertyDescriptor, PropertyDescriptor> selector)
        {
            // Returns the shared empty array instead of allocating a new one for an empty input.
            if (properties.Count == 0)
                return EmptyArray<PropertyDescriptor>.Instance;

            // The selector's results keep their original order; entries for which it returns null
            // are skipped, so the result can be shorter than the input.
            List<PropertyDescriptor> list = new List<PropertyDescriptor>(properties.Count);
            for (int i = 0; i < properties.Count; i++)
            {
                PropertyDescriptor descriptor = selector(properties[i]);
                if (descriptor != null)
                    list.Add(descriptor);
            }
            return list.ToArray();
        }

        internal static PropertyDescriptorCollection SelectNonNullCollection(this PropertyDescriptorCollection @this, Func<PropertyDescriptor, PropertyDescriptor> s)
        {
            PropertyDescriptor[] properties = @this.SelectNonNullArray(s);
            // An empty selection maps to PropertyDescriptorCollection.Empty rather than to a new
            // empty collection.
            if (properties.Length == 0)
                return PropertyDescriptorCollection.Empty;
            return new PropertyDescriptorCollection(properties);
        }

        internal static PropertyDescriptor AdaptPropertyType(this PropertyDescriptor @this, Type type, System.Reflection.MethodInfo testLazyMethod)
        {
            // When the type already matches, the same instance is returned and no converting
            // wrapper is added.
            if (@this.PropertyType == type)
                return @this;
            return new ConvertingPropertyDescriptor(@this, type, testLazyMethod);
        }

        internal static PropertyDescriptorCollection DecorateAll(this PropertyDescriptorCollection baseCollection)
        {
            // DecorateWhenWritable never returns null, so every entry survives and the count is
            // unchanged.
            return SelectNonNullCollection(baseCollection, delegate(PropertyDescriptor p) { return DecorateWhenWritable(p); });
        }

        internal static PropertyDescriptor DecorateWhenWritable(this PropertyDescriptor @this)
        {
            // Read-only descriptors are returned as they are; only writable ones get a decorator,
            // which is also given the component type and the flag true.
            if (@this.IsReadOnly)
                return @this;
            return new PropertyDescriptorDecorator(@this, @this.ComponentType, true);
        }

        internal static IComparer<T> CreateComparer<T>(PropertyDescriptor descriptor, bool ascending)
        {
            // Shorthand that makes sort errors propagate (SortErrorMode.Throw).
            return CreateComparerForProperty<T>(descriptor, ascending, SortErrorMode.Throw);
        }

        internal static IComparer<T> CreateComparerForProperty<T>(PropertyDescriptor descriptor, bool ascending, SortErrorMode options)
        {
            PropertyDescriptor pd = descriptor;
            Type propertyType = pd.PropertyType;

            TypeInfo.IsComparable(propertyType);

            // The key for each item is read through the descriptor at comparison time, so values
            // changed later are reflected in subsequent comparisons.
            return CreateValueComparer<T>((T x) => pd.GetValue(x), propertyType, ascending, options);
        }

        internal static IComparer<T> CreateValueComparer<T>(Func<T, object> keySelector, Type sortKeyType, bool ascending, SortErrorMode options)
        {
            Func<T, object> sortKeySelector = keySelector;

            bool useCompareProperty = false;
            PropertyInfo compareProperty = null;
            // Key types that implement IComparable are compared directly; for other types a
            // display property is chosen once, outside the per-comparison delegate.
            if (sortKeyType != null && !sortKeyType.ImplementsInterface(typeof(IComparable)))
            {
                useCompareProperty = sortKeyType.TryChooseDisplayProperty(out compareProperty, false);
            }
            Comparison<object> valueComparer = delegate(object x, object y)
            {
                // Equal references, including two nulls or two DBNull.Value, compare equal before
                // any other rule runs.
                if (x == y)
                    return 0;  //any comparisons might break transitivity rule with equal values

                // Null and DBNull sort before every other value; in ascending order the keys 3,
                // null, 1 come out as null, 1, 3.
                if (x == null || x == DBNull.Value)
                    return -1; //less than non-null
                if (y == null || y == DBNull.Value)
                    return 1;

                if (useCompareProperty)
                {
                    // The display-property substitution applies only when both values are
                    // instances of the key type.
                    if (sortKeyType.IsInstanceOfType(x) && sortKeyType.IsInstanceOfType(y))
                    {
                        if (compareProperty != null)
                        {
                            x = compareProperty.GetValue(x, null);
                            y = compareProperty.GetValue(y, null);
                        }
                        else if (!sortKeyType.IsAtomic())
                        {
                            x = x.ToString();
                            y = y.ToString();
                        }
                    }
                }

                try
                {
                    // Comparer.Default throws ArgumentException when it cannot compare the two
                    // values, for example when neither implements IComparable.
                    return System.Collections.Comparer.Default.Compare(x, y);
                }
                catch (ArgumentException)
                {
                    if (options == SortErrorMode.Throw)
                        throw;
                    // In CompareTypeNames mode the failure is absorbed and values are ordered by
                    // their runtime type names, so values of mixed types still get a consistent
                    // order.
                    return x.GetType().Name.CompareTo(y.GetType().Name);
                }
            };

            IComparer<T> comparer = ComparerExtensions.Compare(delegate(T x, T y)
            {
                return valueComparer(sortKeySelector(x), sortKeySelector(y));
            });
            // Descending order reverses the whole comparer, so nulls, which sort first in
            // ascending order, sort last.
            if (!ascending)
                comparer = ComparerExtensions.Reverse(comparer);
            return comparer;
        }

        public static bool IsPublic(this PropertyDescriptor propertyDescriptor)
        {
            HashSet<string> names;
            // A descriptor is hidden when its name matches a public property declared directly on
            // DataRow, DataRowView or DependencyObject and its ComponentType is exactly that type.
            if (specialCollectionProperties.TryGetValue(propertyDescriptor.ComponentType, out names)
                && names.Contains(propertyDescriptor.Name))
                return false;

            IListenerFactory attr = propertyDescriptor as IListenerFactory;
            // Descriptors that do not implement IListenerFactory count as public; the others
            // decide through their IsPublic flag.
            return attr == null || attr.IsPublic;
        }

        public static Listeners.PropertyChangeListener<object> CreateListener(this PropertyDescriptor propertyDescriptor)
        {
            IListenerFactory npd = propertyDescriptor as IListenerFactory;

            // Descriptors that supply their own listener are asked for it; any other descriptor
            // gets the default listener for its component type.
            if (npd != null) 
                return npd.CreateListener();

            return Listeners.PropertyChangeListener.CreateDefault(propertyDescriptor.ComponentType);
        }

        public static IEnumerable<PropertyDescriptor> PublicOnly(this PropertyDescriptorCollection baseCollection)
        {
            // Filtered lazily, so the check runs each time the sequence is enumerated.
            return baseCollection.Cast<PropertyDescriptor>().Where(pd => pd.IsPublic());
        }

        public static PropertyDescriptor CreateIndexer(PropertyInfo property, System.Linq.Expressions.LambdaExpression getter, System.Linq.Expressions.LambdaExpression setter)
        {
            // The getter and setter lambdas are handed to PropertyMember along with the property.
            return new PropertyMember(property, getter, setter);
        }
        
        public static LambdaExpression ToExpression(this MemberInfo propertyOrField)
        {
            // Builds the lambda x => x.Member with a parameter of the declaring type, so it
            // accepts that type and any type derived from it.
            ParameterExpression param = Expression.Parameter(propertyOrField.DeclaringType, "x");
            return Expression.Lambda(Expression.MakeMemberAccess(param, propertyOrField), param);
        }

        public static LambdaExpression ToExpression(this PropertyDescriptor propertyDescriptor)
        {
            // A descriptor that supplies its own expression is used first; a null result falls
            // through to the member lookup.
            IExpressionProvider indexerPropertyDescriptor = propertyDescriptor as IExpressionProvider;
            if (indexerPropertyDescriptor != null)
            {
                LambdaExpression expression = indexerPropertyDescriptor.AsExpression();
                if (expression != null)
                    return expression;
            }

            // Next, the component type is searched for a member with the descriptor's name, and a
            // direct member-access lambda is built from it.
            MemberInfo m = propertyDescriptor.ComponentType.GetMember(propertyDescriptor.Name).FirstOrDefault();
            if (m != null)
                return m.ToExpression();

            // Last resort: builds x => (PropertyType)descriptor.GetValue((object)x), embedding the
            // descriptor as a constant; for component Order and an int property that gives x =>
            // (int)pd.GetValue((object)x).
            ParameterExpression param = Expression.Parameter(propertyDescriptor.ComponentType, "x");
            Expression arg = param;
            if (arg.Type != typeof(object))
                arg = Expression.Convert(arg, typeof(object));
            Expression call = Expression.Call(Expression.Constant(propertyDescriptor), "GetValue", Type.EmptyTypes, arg);
            if (call.Type != propertyDescriptor.PropertyType)
                call = Expression.Convert(call, propertyDescriptor.PropertyType);
            return Expression.Lambda(call, param);
        }

        public static Type GetElementType(this PropertyDescriptor property) 
        {
            // A descriptor implementing IElementTypeProvider states its element type; otherwise
            // the element type is inferred from the property's sequence type.
            IElementTypeProvider provider = property as IElementTypeProvider;
            if (provider == null)
                return property.PropertyType.GetSequenceElementType(); 
            return provider.ElementType;
        }

        /// <summary>
        /// Presents a Nullable&lt;T&gt; property as type T; it is created by PrepareForExposion and
        /// marked as prepared so it is never wrapped again.
        /// </summary>
        private class NullableValueDescriptor<T> : PropertyDescriptorDecorator, IPreparedForExposion
            where T : struct
        {
            public NullableValueDescriptor(PropertyDescriptor o)
                : base(o)
            {
            }

            public override Type PropertyType
            {
                get
                {
                    return typeof(T);
                }
            }

            protected override object GetValueCore(object owner)
            {
                object value = base.GetValueCore(owner);
                // A boxed Nullable<T> boxes as either T or null, so for int? the value 5 comes
                // back as boxed 5 and an empty value as null.
                if (value is Nullable<T>)
                {
                    Nullable<T> nullable = (Nullable<T>)value;
                    value = nullable.HasValue ? nullable.Value : (object)null;
                }
                return value;
            }

            protected override void SetValueCore(object owner, object value)
            {
                if (value == null)
                    value = null;
                else if (value is T)
                    value = (T)value;
                base.SetValueCore(owner, value);
            }
        }

        /// <summary>
        /// Optional global hook run during exposure; when it returns a non-null descriptor, that
        /// result replaces the default Nullable handling.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Func<PropertyDescriptor, PropertyDescriptor> DelegatePrepareForExposion = null;

        private static PropertyDescriptor PrepareForExposion(PropertyDescriptor p)
        {
            // Already-prepared descriptors are returned before the visibility checks, so preparing
            // twice gives the same result.
            if (p is IPreparedForExposion)
                return p;

            // Null, non-public or non-browsable descriptors map to null, which makes the callers
            // drop them.
            if (p == null || !p.IsPublic() || !p.IsBrowsable)
                return null;

            if (DelegatePrepareForExposion != null)
            {
                PropertyDescriptor d = DelegatePrepareForExposion(p);
                if (d != null)
                    return d;
            }

            // Wraps Nullable properties by building NullableValueDescriptor<T> for the underlying
            // type at run time; for an int? property that is NullableValueDescriptor<int>.
            if (p.PropertyType.IsOfGenericType(typeof(Nullable<>)))
            {
                return ReflectionExtensions.CreateInstance<PropertyDescriptor>(
                    typeof(NullableValueDescriptor<>)
                        .MakeGenericType(Nullable.GetUnderlyingType(p.PropertyType)), new object[] { p });
            }
            return p;
        }

        /// <summary>
        /// Marker type: a collection built by GetExposedProperties is recognized on later calls and
        /// returned unchanged.
        /// </summary>
        private class PreparedDescriptorCollection : PropertyDescriptorCollection, IPreparedForExposion
        {
            public PreparedDescriptorCollection(PropertyDescriptor[] properties)
                : base(properties)
            {
            }
        }

        /// <summary>
        /// The item's Descriptor may be a PropertyDescriptor or a PropertyInfo; a PropertyInfo is
        /// resolved to a descriptor of its declaring type by name.
        /// </summary>
        private static ItemPropertyInfo PrepareForExposion(ItemPropertyInfo p)
        {
#pragma warning disable 618
            PropertyDescriptor d = p.Descriptor as PropertyDescriptor;
#pragma warning restore 618
            if (d == null)
            {
                PropertyInfo property = p.Descriptor as PropertyInfo;
                if (property != null)
                {
                    if (property.DeclaringType != null)
                    {
                        d = TypeInfo.GetProperties(property.DeclaringType)[property.Name];
                    }
                    else
                    {
                        // A PropertyInfo without a declaring type cannot be resolved, so the item
                        // is dropped.
                        return null;
                    }
                }
            }

            if (d != null)
            {
                PropertyDescriptor nd = PrepareForExposion(d);
                // When preparation returns the same descriptor, the original item is kept;
                // otherwise a new item is built with the prepared descriptor's type, so a
                // Nullable<int> column reports int.
                if (nd != d)
                {
                    if (nd == null)
                    {
                        return null;
                    }
                    return new ItemPropertyInfo(p.Name, nd.PropertyType, nd);
                }
            }

            // Items whose descriptor is neither kind also pass through unchanged.
            return p;
        }

        public static PropertyDescriptorCollection GetExposedProperties(this PropertyDescriptorCollection properties)
        {
            // Collections produced here are already prepared and come back unchanged without
            // allocating.
            if (properties is IPreparedForExposion)
                return properties;

            List<PropertyDescriptor> result = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor p in properties)
            {
                PropertyDescriptor np = PrepareForExposion(p);
                if (np != null)
                {
                    result.Add(np);
                }
            }
            // The result is wrapped in the marker collection so that a later call can skip the
            // preparation.
            return new PreparedDescriptorCollection(result.ToArray());
        }

        public static IEnumerable<ItemPropertyInfo> GetExposedProperties(this IEnumerable<ItemPropertyInfo> properties)
        {
            // Unprepared input is wrapped in a lazy iterator; preparation runs again each time the
            // result is enumerated.
            if (!(properties is IPreparedForExposion))
                properties = _GetExposedProperties(properties);
            return properties;
        }

        private static IEnumerable<ItemPropertyInfo> _GetExposedProperties(IEnumerable<ItemPropertyInfo> properties)
        {
            foreach (ItemPropertyInfo p in properties)
            {
                ItemPropertyInfo np = PrepareForExposion(p);
                if (np != null)
                {
                    yield return np;
                }
            }
        }

        public static ReadOnlyCollection<ItemPropertyInfo> GetExposedProperties(this ReadOnlyCollection<ItemPropertyInfo> properties)
        {
            if (properties is IPreparedForExposion)
                return properties;
            // The lazy sequence is materialized into a list here, so the preparation runs once for
            // the returned collection.
            return GetExposedProperties(properties.AsEnumerable()).ToList().AsReadOnly(); 
        }

        /// <summary>
        /// Computes item properties given item type and list accessors.
        /// </summary>
        /// <param name="itemType">
        /// Item type specified explicitly (some sources do not provide such type).
        /// </param>
        /// <param name="listAccessors">
        /// An array of property descriptors - list accessors,
        /// the first one points to the list, the following ones, if any,
        /// point to child lists, etc.
        /// </param>
        public static PropertyDescriptorCollection GetItemProperties(Type itemType, PropertyDescriptor[] listAccessors)
        {
            // Exposed properties of the item type are computed first, then narrowed down through
            // the list accessors.
            return ApplyListAccessors(TypeInfo.GetProperties(itemType).GetExposedProperties(), listAccessors);
        }

        public static PropertyDescriptorCollection ApplyListAccessors(PropertyDescriptorCollection itemProps, PropertyDescriptor[] listAccessors)
        {
            if (listAccessors != null && listAccessors.Length > 0)
            {
                // Recursive descent: for accessors [Orders, Lines], the Orders descriptor yields
                // its element type, then GetItemProperties runs on that type with [Lines] to reach
                // the line items' properties.
                PropertyDescriptor pd = itemProps[listAccessors[0].Name];
                if (pd != null)
                {
                    Type t = pd.GetElementType();
                    if (t != null)
                    {
                        return GetItemProperties(t, listAccessors.Skip(1).ToArray());
                    }
                }
                // An accessor name that is not found, or a property without an element type, gives
                // an empty collection rather than the parent's properties.
                return PropertyDescriptorCollection.Empty;
            }
            return itemProps;
        }

        /// <summary>
        /// Runs every write inside the transaction's scope; reads are left to the wrapped
        /// descriptor.
        /// </summary>
        private class TransactionalDescriptor : PropertyDescriptorDecorator
        {
            private readonly ITransaction tran;

            public TransactionalDescriptor(PropertyDescriptor propertyDescriptor, ITransaction tran)
                : base(propertyDescriptor)
            {
                this.tran = tran;
            }

            protected override void SetValueCore(object component, object value)
            {
                // The scope is disposed after the write, even if the write throws.
                using (tran.Scope())
                {
                    base.SetValueCore(component, value);
                }
            }
        }

        internal static PropertyDescriptorCollection WithTransactionScope(this PropertyDescriptorCollection @this, ITransaction transaction)
        {
            // Every descriptor is wrapped, so the count is unchanged.
            return SelectNonNullCollection(@this, delegate(PropertyDescriptor p) { return new TransactionalDescriptor(p, transaction); });
        }

        internal static ViewRowPropertyDescriptorCollection ToViewRowDescriptors(this PropertyDescriptorCollection @this, UpdaterProperty[] updaterProperties)
        {
            if (@this.Count == 0)
                return C1.LiveLinq.LiveViews.ViewRowPropertyDescriptorCollection.Empty;

            // updaterProperties is read in parallel with the descriptors by index, so when it is
            // not null it must have at least Count entries; a null array gives each row descriptor
            // a null updater.
            ViewRowPropertyDescriptor[] pds = new ViewRowPropertyDescriptor[@this.Count];
            for (int i = 0; i < @this.Count; i++)
            {
                UpdaterProperty up = null;
                if (updaterProperties != null)
                {
                    up = updaterProperties[i];
                }
                pds[i] = new ViewRowPropertyDescriptor(@this[i], up);
            }
            return new ViewRowPropertyDescriptorCollection(pds);
        }

        internal static PropertyDescriptor AsPropertyDescriptor(this LambdaExpression @this)
        {
            // Lambdas that PropertyPath.From cannot turn into a path give null.
            PropertyPath path = PropertyPath.From(@this);
            if (path == null)
                return null;

            return path.AsProperty(); 
        }

        /// <summary>
        /// Built once per process from the public instance properties each type declares itself;
        /// IsPublic uses it to hide these framework properties.
        /// </summary>
        private static Dictionary<Type, HashSet<string>> specialCollectionProperties = new Type[] {
            typeof(DataRow), typeof(DataRowView), typeof(System.Windows.DependencyObject) 
        }.ToDictionary<Type, Type, HashSet<string>>(t => t, t => new HashSet<string>(
            from m in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            select m.Name));

        /// <summary>
        /// Chooses what a comparer does when two sort keys cannot be compared.
        /// </summary>
        internal enum SortErrorMode
        {
            /// <summary>
            /// Rethrows the ArgumentException from the default comparer.
            /// </summary>
            Throw = 0,
            /// <summary>
            /// Orders the values by the names of their runtime types instead.
            /// </summary>
            CompareTypeNames = 1,
        }
    }
}
