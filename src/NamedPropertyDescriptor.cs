/*
 * Reads and writes a property picked by name on any object, looking it up by reflection on the
 * object's runtime type at each call. Because the component type is object, the base check lets
 * any non-null component through, and a missing property or accessor yields null or does nothing.
 */
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Metadata;
using System;
using System.Linq;
using System.Reflection;

class NamedPropertyDescriptor : PropertyDescriptorBase
{
    public string PropertyName { get; private set; }

    public NamedPropertyDescriptor(string propertyName) : base(propertyName, null)
    {
        this.PropertyName = propertyName;
    }

    private PropertyInfo GetProperty(object obj)
    {
        return obj?.GetType().GetProperty(PropertyName);
    }

    protected override void SetValueCore(object component, object value)
    {
        var property = GetProperty(component);
        if (property == null)
            return;
        var setter = property.GetSetMethod();
        // A setter with more than one parameter belongs to an indexer (index plus value), so it is
        // skipped.
        if (setter == null || setter.GetParameters().Count() > 1)
            return;
        setter.Invoke(component, new[] { value });
    }

    protected override object GetValueCore(object component)
    {
        var property = GetProperty(component);
        if (property == null)
            return null;
        var getter = property.GetGetMethod();
        // A getter with parameters belongs to an indexer and returns null.
        return getter == null || getter.GetParameters().Any() ? null : getter.Invoke(component, null);
    }

    public override Type ComponentType { get { return typeof(object); } }
    public override Type PropertyType { get { return typeof(object); } }
}
