using System;
using System.ComponentModel;
using System.Linq.Expressions;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// Wraps a <see cref="PropertyDescriptor"/> and can override its name, component type,
    /// property type and read-only state.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class PropertyDescriptorDecorator : PropertyDescriptorBase, IExpressionProvider
    {
        #region properties


        /// <summary>
        /// The base <see cref="PropertyDescriptor"/> that the decorator wraps around
        /// </summary>
        private protected readonly PropertyDescriptor _baseProperty;

        /// <inheritdoc/>
        public override Type ComponentType
        {
            get { return _componentType; }
        }

        private readonly Type _componentType;
        private readonly bool? _readonly;
        private readonly string _name;

        /// <summary>
        /// Returns the type of this property
        /// </summary>
        public override Type PropertyType
        {
            get { return _propertyType; }
        }

        /// <summary>
        /// Gets a value indicating whether the wrapped property is public.
        /// </summary>
        public override bool IsPublic
        {
            get
            {
                // Delegates to an IsPublic extension on the wrapped descriptor rather than the
                // base default of true.
                return _baseProperty.IsPublic();
            }
        }

        private readonly Type _propertyType;

        /// <inheritdoc/>
        public override string Name
        {
            get { return _name; }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Creates a new instance from a given property descriptor
        /// </summary>
        public PropertyDescriptorDecorator(PropertyDescriptor baseProperty) : this(baseProperty, baseProperty.ComponentType)
        { }

        /// <summary>
        /// A null read-only flag means the wrapped descriptor's IsReadOnly is used.
        /// </summary>
        internal PropertyDescriptorDecorator(PropertyDescriptor baseProperty,Type componentType) : this(baseProperty, componentType, null)
        { }

        internal PropertyDescriptorDecorator(PropertyDescriptor baseProperty, Type componentType, bool? isReadOnly) : this(null,baseProperty,componentType,null, isReadOnly)
        { }

        /// <summary>
        /// Creates a new instance from a given property descriptor, overriding general informations about the property.
        /// </summary>
        public PropertyDescriptorDecorator(string name, PropertyDescriptor baseProperty, Type componentType, Type propertyType, bool? isReadOnly) : base(baseProperty)
        {
            _baseProperty = baseProperty;
            _componentType = componentType;
            _name = name ?? _baseProperty.Name;
            _propertyType = propertyType ?? _baseProperty.PropertyType;
            _readonly = isReadOnly;
        }

        #endregion

        /// <summary>
        /// Returns the component that matches the supplied component.
        /// </summary>
        public virtual object GetTarget(object component)
        {
            // Derived decorators override this to map the outer component to the object the
            // wrapped descriptor actually reads; every forwarded call passes through it.
            return component;
        }

        /// <summary>
        /// The component is valid when the object it maps to is a component of this property.
        /// </summary>
        protected override bool IsValidComponent(object component)
        {
            return base.IsValidComponent(GetTarget(component));
        }

        /// <inheritdoc />
        protected override object GetValueCore(object component)
        {
            return _baseProperty.GetValue(GetTarget(component));
        }

        /// <inheritdoc />
        protected override void SetValueCore(object component, object value)
        {
            // Repeats the read-only check because this method can be called from derived classes
            // without going through SetValue.
            if (!IsReadOnly)
                _baseProperty.SetValue(GetTarget(component), value);
        }

        #region base property wrap ups

        /// <inheritdoc/>
        public override AttributeCollection Attributes
        {
            // Attributes come from the wrapped descriptor unchanged, not from the attributes
            // passed to the base constructor.
            get { return _baseProperty.Attributes; }
        }

        /// <inheritdoc/>
        public override string Category
        {
            get { return _baseProperty.Category; }
        }

        /// <inheritdoc/>
        public override string Description
        {
            get { return _baseProperty.Description; }
        }

        /// <inheritdoc/>
        public override bool IsBrowsable
        {
            get { return _baseProperty.IsBrowsable; }
        }

        /// <inheritdoc/>
        public override bool DesignTimeOnly
        {
            get { return _baseProperty.DesignTimeOnly; }
        }

        /// <inheritdoc/>
        public override string DisplayName
        {
            // Shows the override name only when it differs from the name copied from the wrapped
            // descriptor, so the wrapped display name survives when no rename was given.
            get { return this.Name == base.Name ? base.DisplayName : this.Name; }
        }

        /// <inheritdoc/>
        public override void AddValueChanged(object component, EventHandler handler)
        {
            _baseProperty.AddValueChanged(GetTarget(component), handler);
        }

        /// <inheritdoc/>
        public override bool CanResetValue(object component)
        {
            // These forward to the wrapped descriptor with the mapped target and do not apply this
            // decorator's read-only override.
            return _baseProperty.CanResetValue(GetTarget(component));
        }

        /// <inheritdoc/>
        public override PropertyDescriptorCollection GetChildProperties(object instance, Attribute[] filter)
        {
            // The instance is passed through as given, without GetTarget.
            return _baseProperty.GetChildProperties(instance, filter);
        }

        /// <inheritdoc/>
        public override object GetEditor(Type editorBaseType)
        {
            return _baseProperty.GetEditor(editorBaseType);
        }

        /// <inheritdoc/>
        public override void RemoveValueChanged(object component, EventHandler handler)
        {
            _baseProperty.RemoveValueChanged(GetTarget(component), handler);
        }

        /// <inheritdoc/>
        public override void ResetValue(object component)
        {
            _baseProperty.ResetValue(GetTarget(component));
        }

        /// <inheritdoc/>
        public override bool ShouldSerializeValue(object component)
        {
            return _baseProperty.ShouldSerializeValue(GetTarget(component));
        }

        /// <inheritdoc/>
        public override TypeConverter Converter
        {
            get { return _baseProperty.Converter; }
        }

        /// <inheritdoc/>
        public override bool IsLocalizable
        {
            get { return _baseProperty.IsLocalizable; }
        }

        /// <inheritdoc/>
        public override bool SupportsChangeEvents
        {
            get { return _baseProperty.SupportsChangeEvents; }
        }

        /// <inheritdoc/>
        public override bool IsReadOnly
        {
            // An explicit flag wins; null defers to the wrapped descriptor.
            get { return _readonly ?? _baseProperty.IsReadOnly; }
        }
        #endregion

        #region equals


        /// <summary>
        /// Checks whether the object equals to another
        /// <see cref="PropertyDescriptorDecorator" />. This is to evaluate
        /// whether a given <see cref="PropertyDescriptorDecorator" /> is
        /// replaceable with another.
        /// </summary>
        public bool Equals(PropertyDescriptorDecorator obj)
        {
            if (obj == null)
                return (false);
            if (ReferenceEquals(this, obj))
                return (true);
            // Two decorators are interchangeable only when they are the same concrete type, wrap
            // equal descriptors and carry the same read-only override; name, component type and
            // property type are not compared.
            return (base.Equals(obj) && (GetType() == obj.GetType() &&
                                         (obj._baseProperty.Equals(_baseProperty) && obj._readonly.Equals(_readonly))));
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
                return (false);
            if (ReferenceEquals(this, obj))
                return (true);
            var descriptor = obj as PropertyDescriptorDecorator;
            if (descriptor != null)
                return Equals(descriptor);
            // A plain decorator with no read-only override counts as equal to the descriptor it
            // wraps, so it can replace it in collections.
            return GetType() == typeof(PropertyDescriptorDecorator) && _readonly == null && _baseProperty.Equals(obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Uses only fields that Equals compares, so equal decorators hash alike; a null flag
            // adds nothing.
            var hash = _baseProperty.GetHashCode() ^ (GetType() == typeof(PropertyDescriptorDecorator) ? 0 : GetType().GetHashCode());
            if (_readonly != null) { hash ^= _readonly.GetHashCode(); }
            return hash;
        }

        #endregion

        LambdaExpression IExpressionProvider.AsExpression()
        {
            var expressionProvider = _baseProperty as IExpressionProvider;
            // Returns null when the wrapped descriptor provides no expression.
            return expressionProvider?.AsExpression();
        }
    }
}
