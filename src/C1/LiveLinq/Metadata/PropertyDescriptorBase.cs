using C1.LiveLinq.Listeners;
using System;
using System.ComponentModel;

namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// Base class for property descriptors that check the component before reading or writing a value.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class PropertyDescriptorBase : PropertyDescriptor, IListenerFactory
    {
        /// <summary>
        /// Setzt den Wert
        /// </summary>
        protected abstract void SetValueCore(object component, object value);

        /// <summary>
        /// Liest den Wert
        /// </summary>
        protected abstract object GetValueCore(object component);

        protected PropertyDescriptorBase(string name, Attribute[] attrs) : base(name, attrs)
        { }

        protected PropertyDescriptorBase(MemberDescriptor descr) :
            base(descr)
        { }

        protected PropertyDescriptorBase(MemberDescriptor descr, Attribute[] attrs) : base(descr, attrs)
        { }

        /// <summary>
        /// Gets a value indicating whether the property is public.
        /// </summary>
        public virtual bool IsPublic { get { return true; } }

        /// <summary>
        /// Checks whether a given object is an instance of the component type of
        /// this property.
        /// </summary>
        protected virtual bool IsValidComponent(object component)
        {
            // A null component always fails, so GetValue returns null and SetValue does nothing
            // instead of throwing.
            return component != null && this.ComponentType.IsAssignableFrom(component.GetType());
        }

        /// <inheritdoc />
        public sealed override void SetValue(object component, object value)
        {
            // Sealed so every derived descriptor keeps this check; SetValueCore is never reached
            // for a read-only property or a component of another type.
            if (IsValidComponent(component) && !IsReadOnly)
                SetValueCore(component, value);
        }

        /// <inheritdoc />
        public sealed override object GetValue(object component)
        {
            return IsValidComponent(component) ? GetValueCore(component) : null;
        }

        /// <inheritdoc />
        public override bool CanResetValue(object component)
        {
            // Reset only writes the property type's default value through SetValue, so it is
            // possible whenever the property can be written.
            return !IsReadOnly;
        }

        /// <inheritdoc />
        public override void ResetValue(object component)
        {
            this.SetValue(component, this.PropertyType.GetDefaultValue());
        }

        /// <inheritdoc />
        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }

        /// <inheritdoc />
        public override bool IsReadOnly
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return DescribeProperty(this);
        }

        internal static string DescribeProperty(PropertyDescriptor d)
        {
            // PropertyType may be null for some descriptors; the name is then followed by an empty
            // type.
            var name = d.Name + ": " + d.PropertyType?.ToString();
            if (d.IsReadOnly)
                name += ", read only";
            return name;
        }

        /// <inheritdoc />
        public virtual PropertyChangeListener<object> CreateListener()
        {
            // Listens on the component type; decorators that change ComponentType therefore listen
            // on the overriding type.
            return PropertyChangeListener.CreateDefault(ComponentType);
        }
    }
}
