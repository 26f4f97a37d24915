/*
 * Chains several property descriptors into one descriptor for a nested value, such as
 * "Address.City". The constructor flattens nested composites, so no step is itself a composite.
 * Reads walk every step from the component; writes recurse down the steps and write value-type
 * intermediates back. As an IPropertyPathProvider it can be turned back into a PropertyPath that
 * reuses this instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using C1.LiveLinq;
using C1.LiveLinq.Metadata;

internal sealed class CompositePropertyDescriptor : PropertyDescriptorBase, IPropertyPathProvider
{
  private readonly PropertyDescriptor[] _props;

  /// <summary>
  /// Expands each element recursively, so a composite inside a composite contributes its own steps
  /// in order.
  /// </summary>
  private static IEnumerable<PropertyDescriptor> Flatten(IEnumerable<PropertyDescriptor> enumerable)
  {
    return enumerable.SelectMany(x => Flatten(x));
  }

  private static IEnumerable<PropertyDescriptor> Flatten(PropertyDescriptor propertyDescriptor)
  {
    var composite = propertyDescriptor as CompositePropertyDescriptor;
    if (composite == null)
    {
      return new[] { propertyDescriptor };
    }
    else
    {
      return Flatten(composite._props);
    }
  }

  /// <summary>
  /// The enumerable must not be empty, since Last() throws on an empty sequence.
  /// </summary>
  public CompositePropertyDescriptor(IEnumerable<PropertyDescriptor> enumerable)
    : base("CompositePropertyDescriptor", Attribute.GetCustomAttributes(enumerable.Last().PropertyType))
  {
    _props = Flatten(enumerable).ToArray();
  }

  private PropertyDescriptor LastInnerPropertyDescriptor
  {
    get { return _props[_props.Length - 1]; }
  }

  private PropertyDescriptor FirstInnerPropertyDescriptor
  {
    get { return _props[0]; }
  }

  public override Type ComponentType
  {
    get { return FirstInnerPropertyDescriptor.ComponentType; }
  }

  public override Type PropertyType
  {
    get { return LastInnerPropertyDescriptor.PropertyType; }
  }

  /// <summary>
  /// Joins step names with dots, so steps Address and City give "Address.City".
  /// </summary>
  public override string Name
  {
    get
    {
      var result = new StringBuilder();
      for (int i = 0; i < _props.Length; ++i)
      {
        if (i > 0)
          result.Append('.');
        result.Append(_props[i].Name);
      }
      return result.ToString();
    }
  }

  public override bool IsBrowsable
  {
    get { return _props.All(p => p.IsBrowsable); }
  }

  public override bool ShouldSerializeValue(object component)
  {
    return LastInnerPropertyDescriptor.ShouldSerializeValue(GetIntermediateValueFromComponent(component));
  }

  public override bool IsPublic
  {
    get { return _props.All(p => p.IsPublic()); }
  }

  /// <summary>
  /// A value-type step that is read-only blocks the write, because the modified copy of its value
  /// could not be stored back.
  /// </summary>
  public override bool IsReadOnly
  {
    get
    {
      if (LastInnerPropertyDescriptor.IsReadOnly)
      {
        return true;
      }
      for (int i = 0; i < _props.Length - 1; ++i)
      {
        // Skips reference-type steps, because writes below them change the shared object in place
        // and they are never written back themselves.
        if (!_props[i].PropertyType.IsValueType)
        {
          continue;
        }
        if (_props[i].IsReadOnly)
        {
          return true;
        }
      }
      return false;
    }
  }

  protected override object GetValueCore(object component)
  {
    object result = component;
    for (int i = 0; i < _props.Length; ++i)
    {
      result = _props[i].GetValue(result);
    }
    return result;
  }

  protected override void SetValueCore(object component, object value)
  {
    SetIntermediateValue(component, 0, value);
  }

  /// <summary>
  /// Example with steps Location (a struct) and X: Location's value is fetched as a copy, X is set
  /// on that copy, then the copy is written back through Location.SetValue. Without that
  /// write-back, the change to the struct copy would be lost.
  /// </summary>
  private void SetIntermediateValue(object component, int index, object value)
  {
    PropertyDescriptor current = _props[index];
    if (index < _props.Length - 1)
    {
      // property has inner properties, so get it...
      object temp = current.GetValue(component);
      // ...and update one of its properties...
      this.SetIntermediateValue(temp, index + 1, value);
      if (current.PropertyType.GetTypeInfo().IsValueType)
      {
        // ...and save modified copy if it's a value type
        current.SetValue(component, temp);
      }
      // ...otherwise we have already modified original object, no need to save it
    }
    else
    {
      // apply actual value at the bottom of the hierarchy
      current.SetValue(component, value);
    }
  }

  /// <summary>
  /// Stops before the last step and returns the object that owns the last property, which
  /// ShouldSerializeValue needs.
  /// </summary>
  private object GetIntermediateValueFromComponent(object component)
  {
    for (int i = 0; i < _props.Length - 1; ++i)
    {
      component = _props[i].GetValue(component);
    }
    return component;
  }

  /// <summary>
  /// Setting cachedProperty makes AsProperty on the returned path give back this descriptor instead
  /// of building a new composite.
  /// </summary>
  PropertyPath IPropertyPathProvider.GetPropertyPath()
  {
    if (_props.Length == 1 && _props[0] is IPropertyPathProvider)
    {
      return ((IPropertyPathProvider)_props[0]).GetPropertyPath();
    }
    return new PropertyPath(_props) { cachedProperty = this };
  }

  public bool IsEquivalentTo(CompositePropertyDescriptor obj)
  {
    if (obj == null)
    {
      return false;
    }
    if (this == obj)
    {
      return true;
    }
    return _props.SequenceEqual(obj._props);
  }

  public override bool Equals(object obj)
  {
    if (obj == null)
    {
      return false;
    }
    if (this == obj)
    {
      return true;
    }
    // Compares the steps, as GetHashCode does.
    return IsEquivalentTo(obj as CompositePropertyDescriptor);
  }

  /// <summary>
  /// XOR of step hashes, consistent with Equals comparing the same steps. Order is ignored here, so
  /// A.B and B.A share a hash but are still unequal.
  /// </summary>
  public override int GetHashCode()
  {
    int result = 0;
    for(int index = 0; index < _props.Length; ++index)
    {
      result ^= _props[index].GetHashCode();
    }
    return result;
  }
}
