/*
 * Wraps another property descriptor and exposes it under a different PropertyType. The read
 * conversion is chosen once, in the constructor. A supplied method is used when given: a static
 * method is called with the value as its argument, and an instance method is called on the value.
 * Otherwise a default conversion based on ChangeType is used. Writes convert values back to the
 * base property's type. The wrapper becomes read-only when the exposed type cannot be written back
 * to the base type.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using C1;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Metadata;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

sealed class ConvertingPropertyDescriptor : PropertyDescriptorDecorator {
    private readonly Type propertyType;

    private Func<object, object> convertObject;

    public override Type PropertyType {
        get { return propertyType; }
    }
    
    public ConvertingPropertyDescriptor(PropertyDescriptor baseProperty, Type propertyType)
        : this(baseProperty, propertyType, null) {
    }

    public ConvertingPropertyDescriptor(PropertyDescriptor baseProperty, Type propertyType, MethodInfo convertToMethod)
        : base(baseProperty) {
        this.propertyType = propertyType;
        if (convertToMethod != null) {
            if (convertToMethod.IsStatic) {
                // A static conversion method receives the base value as its single argument.
                convertObject = x => convertToMethod.Invoke(null, new[] { x });
            } else {
                // An instance conversion method is called on the base value itself, with no
                // arguments.
                convertObject = x => convertToMethod.Invoke(x, null);
            }
        } else {
            // Default conversion: null becomes the default of a value-type target. Values already
            // assignable to the target pass through. Anything else goes through ChangeType with
            // the thread's current culture.
            convertObject = x => {
                if (x == null) {
                    return propertyType.IsValueType ? propertyType.GetDefaultValue() : x;
                } else {
                    return propertyType.IsAssignableFrom(x.GetType()) ? x : Convert.ChangeType(x, propertyType, Thread.CurrentThread.CurrentCulture);
                }
            };
        }
    }

    protected override object GetValueCore(object obj) {
        object value = base.GetValueCore(obj);
        // A null base value is returned as null before any conversion, even when PropertyType is a
        // value type.
        if (value == null) return value;
        return convertObject(value);
    }

    protected override void SetValueCore(object obj, object value) {
        if (value != null && !_baseProperty.PropertyType.IsInstanceOfType(value)) {
            // Writes convert to the base property's type (a nullable's underlying type) before
            // handing the value to the base descriptor.
            value = Convert.ChangeType(value, Nullable.GetUnderlyingType(_baseProperty.PropertyType) ?? _baseProperty.PropertyType, CultureInfo.CurrentCulture);
        }
        base.SetValueCore(obj, value);
    }

    bool CheckValueTypeCompatibility {
        get { 
            // Writable only when the base type accepts the exposed type directly, or both types
            // are primitive. Example: a long base exposed as int is writable; an int base exposed
            // as string is read-only.
            return _baseProperty.PropertyType.IsAssignableFrom(propertyType) ||
                   (_baseProperty.PropertyType.IsPrimitive && propertyType.IsPrimitive);
        }
    }
    public override bool IsReadOnly {
        get {
            return base.IsReadOnly || !CheckValueTypeCompatibility;
        }
    }
    public override bool Equals(object obj) {
        if (base.Equals(obj)) return true;
        // Besides the base comparison, the wrapper also equals its wrapped descriptor when the
        // exposed type is a subclass of the base property's type.
        return propertyType.IsSubclassOf(_baseProperty.PropertyType) && _baseProperty.Equals(obj);
    }

    public override int GetHashCode() {
        // Hashes as the wrapped descriptor, which keeps the hash consistent with the extra
        // equality against that descriptor.
        return _baseProperty.GetHashCode();
    }
}
