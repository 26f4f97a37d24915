using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq.AdoNet;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Metadata;
using System.Xml.Linq;

namespace C1.LiveLinq
{
  /// <summary>
  /// Represents path to a property.
  /// </summary>
  /// <remarks>
  /// Path can be built from properties by using method <see cref="From(PropertyDescriptor)"/>,
  /// or from lambda expression by using method <see cref="From(LambdaExpression)"/>.
  /// </remarks>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public sealed class PropertyPath : IEnumerable<PropertyDescriptor>
  {
    /// <summary>
    /// Represents empty path.
    /// </summary>
    public static readonly PropertyPath Empty = new PropertyPath(EmptyArray<PropertyDescriptor>.Instance);
    /// <summary>
    /// Treated as immutable: every operation that changes a path returns a new instance.
    /// </summary>
    internal readonly PropertyDescriptor[] descriptors;
    /// <summary>
    /// Filled lazily by AsProperty, or set beforehand by CompositePropertyDescriptor when a
    /// composite produces this path.
    /// </summary>
    internal PropertyDescriptor cachedProperty;

    /// <summary>
    /// Gets first property in the path.
    /// </summary>
    public PropertyDescriptor First { get { return descriptors.FirstOrDefault(); } }
    /// <summary>
    /// Gets last property in the path.
    /// </summary>
    public PropertyDescriptor Last { get { return descriptors.LastOrDefault(); } }
    /// <summary>
    /// Gets component type of the property path, or <c>null</c> if path is empty.
    /// </summary>
    public Type ComponentType { get { return First == null ? null : First.ComponentType; } }
    /// <summary>
    /// Gets property type of the property path, or <c>null</c> if path is empty.
    /// </summary>
    public Type PropertyType { get { return Last == null ? null : Last.PropertyType; } }
    /// <summary>
    /// Gets number of properties in the path.
    /// </summary>
    public int Length { get { return descriptors.Length; } }
    /// <summary>
    /// Gets whether the path is empty.
    /// </summary>
    public bool IsEmpty { get { return Length == 0; } }
    /// <summary>
    /// Gets name of the property, or empty string if path does not represent property.
    /// </summary>
    public string Name { get { var p = AsProperty(); return p == null ? string.Empty : p.Name; } }
    /// <summary>
    /// Gets whether the property is read only. If path is empty, it's considered read-only.
    /// </summary>
    public bool IsReadOnly { get { var p = AsProperty(); return p == null || p.IsReadOnly; } }

    /// <summary>
    /// Initializes new instance of the <see cref="PropertyPath"/> class.
    /// </summary>
    /// <param name="props">Properties.</param>
    public PropertyPath(IEnumerable<PropertyDescriptor> props)
    {
      this.descriptors = props.ToArray();
    }

    /// <summary>
    /// Initializes new instance of the <see cref="PropertyPath"/> class.
    /// </summary>
    /// <param name="props">Properties.</param>
    public PropertyPath(params PropertyDescriptor[] props)
    {
      this.descriptors = props.ToArray();
    }

    /// <summary>
    /// Initializes new instance of the <see cref="PropertyPath"/> class.
    /// </summary>
    /// <param name="property">Property.</param>
    public PropertyPath(PropertyDescriptor property)
    {
      this.descriptors = new[] { property };
    }

    /// <summary>
    /// Expands a descriptor that supplies its own path into its steps, so composites are spliced in
    /// flat and never nested.
    /// </summary>
    private PropertyDescriptor[] GetSequence(PropertyDescriptor p)
    {
      var isp = p as IPropertyPathProvider;
      if (isp != null)
      {
        return isp.GetPropertyPath().descriptors;
      }
      else
      {
        return new[] { p };
      }
    }

    /// <summary>
    /// Returns path with specified property added to the start.
    /// </summary>
    /// <param name="props">Properties to add.</param>
    /// <returns>New path.</returns>
    public PropertyPath AddFirst(PropertyDescriptor[] props)
    {
      // The input array comes first, then this path's steps; the result is a new path.
      return new PropertyPath(props.Concat(descriptors));
    }

    /// <summary>
    /// Returns path with specified property added to the start.
    /// </summary>
    /// <param name="property">Property to add.</param>
    /// <returns>New path.</returns>
    public PropertyPath AddFirst(PropertyDescriptor property)
    {
      return AddFirst(GetSequence(property));
    }

    /// <summary>
    /// Returns path with specified property added to the start.
    /// </summary>
    /// <param name="path">Properties to add.</param>
    /// <returns>New path.</returns>
    public PropertyPath AddFirst(PropertyPath path)
    {
      return AddFirst(path.descriptors);
    }

    /// <summary>
    /// Returns path with specified property added to the end.
    /// </summary>
    /// <param name="props">Properties to add.</param>
    /// <returns>New path.</returns>
    public PropertyPath AddLast(PropertyDescriptor[] props)
    {
      return new PropertyPath(descriptors.Concat(props));
    }

    /// <summary>
    /// Returns path with specified property added to the end.
    /// </summary>
    /// <param name="property">Property to add.</param>
    /// <returns>New path.</returns>
    public PropertyPath AddLast(PropertyDescriptor property)
    {
      return AddLast(GetSequence(property));
    }

    /// <summary>
    /// Returns path with specified property added to the end.
    /// </summary>
    /// <param name="path">Properties to add.</param>
    /// <returns>New path.</returns>
    public PropertyPath AddLast(PropertyPath path)
    {
      return AddLast(path.descriptors);
    }

    /// <summary>
    /// Returns path with first property removed.
    /// </summary>
    /// <returns>New path.</returns>
    public PropertyPath RemoveFirst()
    {
      return RemoveFirst(1);
    }

    /// <summary>
    /// Returns path with specified number of properties removed from start.
    /// </summary>
    /// <param name="count">Number of properties to remove.</param>
    /// <returns>New path.</returns>
    public PropertyPath RemoveFirst(int count)
    {
      // A count of zero returns this same instance rather than a copy.
      if (count == 0)
      {
        return this;
      }
      return new PropertyPath(descriptors.Skip(count));
    }

    /// <summary>
    /// Returns path with last property removed.
    /// </summary>
    /// <returns>New path.</returns>
    public PropertyPath RemoveLast()
    {
      return RemoveLast(1);
    }

    /// <summary>
    /// Returns path with specified number of properties removed from end.
    /// </summary>
    /// <param name="count">Number of properties to remove.</param>
    /// <returns>New path.</returns>
    public PropertyPath RemoveLast(int count)
    {
      if (count == 0)
      {
        return this;
      }
      // A count larger than Length gives a negative Take, which yields an empty path.
      return new PropertyPath(this.Take(descriptors.Length - count));
    }

    /// <summary>
    /// Determines whether this path starts with the specified sub path.
    /// </summary>
    /// <param name="path">The sub path to check.</param>
    /// <returns>Whether this path starts with the specified sub path.</returns>
    public bool StartsWith(PropertyPath path)
    {
      return StartsWith(path.descriptors);
    }

    /// <summary>
    /// Determines whether this path starts with the specified sub path.
    /// </summary>
    /// <param name="path">The sub path to check.</param>
    /// <returns>Whether this path starts with the specified sub path.</returns>
    public bool StartsWith(params PropertyDescriptor[] path)
    {
      if (path.Length > Length)
      {
        return false;
      }
      var seq = this.Take(path.Length);
      // Compares in both directions because each side's Equals may decide differently; either side
      // accepting the match is enough.
      return seq.SequenceEqual(path) || path.SequenceEqual(seq);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Returns typed enumerator that iterates through the properties of this path.
    /// </summary>
    public IEnumerator<PropertyDescriptor> GetEnumerator()
    {
      return new ArraySegmentEnumerator<PropertyDescriptor>(descriptors);
    }

    /// <summary>
    /// Gets the <see cref="PropertyDescriptor"/> in specified index.
    /// </summary>
    public PropertyDescriptor this[int index]
    {
      get { return descriptors[index]; }
    }

    /// <summary>
    /// Returns string representation of the path.
    /// </summary>
    public override string ToString()
    {
      return Sequence.ConcatString(descriptors, p => p.Name, ".");
    }

    /// <summary>
    /// Converts the path to the single property.
    /// If this path contains single property, returns it,
    /// otherwise creates complex composite property.
    /// </summary>
    /// <returns>Property represented by this path.</returns>
    public PropertyDescriptor AsProperty()
    {
      // Built once and then reused; for an empty path ToProperty returns null, so the build is
      // tried again on each call.
      if (cachedProperty == null)
      {
        cachedProperty = ToProperty(null, null);
      }
      return cachedProperty;
    }

    public PropertyDescriptor ToProperty(PropertyDescriptor end)
    {
      return ToProperty(null, end);
    }

    /// <summary>
    /// Both begin and end are optional extra steps placed around this path; with no path steps only
    /// end is returned, and begin is then ignored.
    /// </summary>
    public PropertyDescriptor ToProperty(PropertyDescriptor begin, PropertyDescriptor end)
    {
      switch (Length)
      {
        case 0:
          if (end == null)
          {
            return null;
          }
          return end;
        case 1:
          // A single step with no end is returned as it is, with no composite wrapper.
          if (end == null)
          {
            return First;
          }
          break;
      }
      // Every other case builds a new composite; it flattens any composites among the steps.
      return new CompositePropertyDescriptor(GetEnumerable(begin, end));
    }

    /// <summary>
    /// Builds the array [begin?, steps..., end?]; for example two steps plus an end gives an array
    /// of length 3.
    /// </summary>
    private PropertyDescriptor[] GetEnumerable(PropertyDescriptor begin, PropertyDescriptor end)
    {
      if (Length == 0 && end == null && begin == null)
      {
        return EmptyArray<PropertyDescriptor>.Instance;
      }
      var n = Length;
      if (end != null)
      {
        ++n;
      }
      if (begin != null)
      {
        ++n;
      }
      var result = new PropertyDescriptor[n];
      if (begin != null)
      {
        result[0] = begin;
      }
      descriptors.CopyTo(result, begin != null ? 1 : 0);
      if (end != null)
      {
        result[result.Length - 1] = end;
      }
      return result;
    }

    /// <summary>
    /// Converts property path to property descriptor.
    /// </summary>
    /// <param name="path">Path to convert.</param>
    /// <returns>Result of conversion.</returns>
    public static implicit operator PropertyDescriptor(PropertyPath path)
    {
      // Through AsProperty, so an empty path converts to null and a null path throws.
      return path.AsProperty();
    }

    /// <summary>
    /// Creates a new instance of the <see cref="PropertyPath"/> class that represents single property.
    /// </summary>
    /// <param name="property">Property.</param>
    /// <returns>Created path.</returns>
    public static PropertyPath From(PropertyDescriptor property)
    {
      var serializable = property as IPropertyPathProvider;
      if (serializable != null)
      {
        return serializable.GetPropertyPath();
      }
      return new PropertyPath(property);
    }

    /// <summary>
    /// Returns whether this path equals to specified one.
    /// </summary>
    /// <param name="obj">Path to compare.</param>
    /// <returns>Result of comparison.</returns>
    public bool Equals(PropertyPath obj)
    {
      if (obj == null)
      {
        return false;
      }
      if (this == obj)
      {
        return true;
      }
      return descriptors.SequenceEqual(obj.descriptors);
    }

    /// <summary>
    /// This method overrides <see cref="object.Equals(object)"/>.
    /// </summary>
    /// <param name="obj">Object to compare.</param>
    /// <returns>Result of comparison.</returns>
    public override bool Equals(Object obj)
    {
      if (obj == null)
      {
        return false;
      }
      if (this == obj)
      {
        return true;
      }
      // Only an exact PropertyPath type is equal; the class is sealed, so this only rejects other
      // types.
      if (obj.GetType() != typeof(PropertyPath))
      {
        return false;
      }
      return Equals((PropertyPath)obj);
    }

    /// <summary>
    /// This method overrides <see cref="object.GetHashCode"/>.
    /// </summary>
    /// <returns>Result of operation.</returns>
    public override int GetHashCode()
    {
      // XOR over the steps, matching the composite descriptor's hash for the same chain.
      int result = 0;
      foreach (var prop in descriptors)
      {
        result ^= prop.GetHashCode();
      }
      return result;
    }

    /// <summary>
    /// Gets property path represented by lambda expression. Body of the expression should be member expression.
    /// To get path from overload methods, such as xml extension methods, special expression should be used instead
    /// of native property method references.
    /// </summary>
    /// <param name="expression">Lambda expression to extract property access from.</param>
    /// <returns>Instance of the <see cref="PropertyPath"/> class that represents property
    /// access from lambda expression.</returns>
    public static PropertyPath From(LambdaExpression expression)
    {
      return From(expression.Body, expression.Parameters[0]);
    }

    /// <summary>
    /// Gets property path represented by lambda expression. Body of the expression should be member expression.
    /// To get path from overload methods, such as xml extension methods, special expression should be used instead
    /// of native property method references.
    /// </summary>
    /// <param name="expression">Lambda expression to extract property access from.</param>
    /// <param name="parameter">Parameter name.</param>
    /// <returns>Instance of the <see cref="PropertyPath"/> class that represents property
    /// access from lambda expression.</returns>
    public static PropertyPath From(Expression expression, ParameterExpression parameter)
    {
      ParameterExpression actualParameter;
      var result = From(expression, out actualParameter);
      // Returns null when the chain ends at a different parameter than the one the caller expects.
      if (actualParameter != parameter)
      {
        return null;
      }
      return result;
    }

    /// <summary>
    /// Gets property path represented by lambda expression. Body of the expression should be member expression.
    /// To get path from overload methods, such as xml extension methods, special expression should be used instead
    /// of native property method references.
    /// </summary>
    /// <param name="expression">Lambda expression to extract property access from.</param>
    /// <param name="parameter">Parameter name.</param>
    /// <returns>Instance of the <see cref="PropertyPath"/> class that represents property
    /// access from lambda expression.</returns>
    [CLSCompliant(false)]
    public static PropertyPath From(Expression expression, out ParameterExpression parameter)
    {
      return From(expression, false, out parameter);
    }

    /// <summary>
    /// Gets property path represented by lambda expression. Body of the expression should be member expression.
    /// To get path from overload methods, such as xml extension methods, special expression should be used instead
    /// of native property method references.
    /// </summary>
    /// <param name="expression">Lambda expression to extract property access from.</param>
    /// <param name="parameter">Parameter name.</param>
    /// <returns>Instance of the <see cref="PropertyPath"/> class that represents property
    /// access from lambda expression.</returns>
    public static PropertyPath From(Expression expression, bool allowEmpty, out ParameterExpression parameter)
    {
      return new PathParser().Parse(expression, allowEmpty, out parameter);
    }

    /// <summary>
    /// Extracts all property accesses from the lambda expression.
    /// </summary>
    public static IEnumerable<KeyValuePair<ParameterExpression, PropertyPath>> ExtractAll(LambdaExpression lambda)
    {
      // Walks the expression tree; a node that forms a path from one of the lambda's parameters is
      // recorded and its children are not visited, so only the longest access chain is kept.
      var result = new List<KeyValuePair<ParameterExpression, PropertyPath>>();
      var q = new ExpressionWorklist();
      q.Enqueue(lambda.Body);
      while (q.Count > 0)
      {
        var e = q.Dequeue();
        ParameterExpression parameter;
        var path = PropertyPath.From(e, out parameter);
        if (path != null && lambda.Parameters.Contains(parameter))
        {
          result.Add(new KeyValuePair<ParameterExpression, PropertyPath>(parameter, path));
        }
        else
        {
          q.EnqueueChildren(e);
        }
      }
      return result;
    }

    private class PathParser
    {
      private LinkedList<PropertyDescriptor> _props;
      private const string OpExplicitName = "op_Explicit";
      private const string XmlExtensionsFullName = "C1.LiveLinq.Xml.XmlExtensions";
      private const string IndexedAttributeName = "IndexedAttribute";
      /// <summary>
      /// Name of the indexed element extension method, which gives an element step.
      /// </summary>
      private const string IndexedAttributeValueName = "IndexedElement";

      /// <summary>
      /// Peels accessors off from the outermost one inward, so AddFirst leaves the steps in source
      /// order.
      /// </summary>
      public PropertyPath Parse(Expression e, bool allowEmpty, out ParameterExpression parameter)
      {
        _props = new LinkedList<PropertyDescriptor>();
        var current = e;
        while (true)
        {
          Expression prev;
          var prop = TryDecompositePropertyAccess(current, out prev);
          if (prop == null)
          {
            break;
          }

          _props.AddFirst(prop);
          current = prev;
        }

        // Casts are stripped so that a cast parameter still counts as the root.
        parameter = current.StripConversion() as ParameterExpression;
        if (parameter == null)
        {
          return null;
        }
        // A bare parameter forms an empty path, which is returned only when the caller allows it.
        if (_props.Count == 0)
        {
          if (!allowEmpty)
          {
            return null;
          }
          return PropertyPath.Empty;
        }
        return new PropertyPath(_props);
      }

      private PropertyDescriptor TryDecompositePropertyAccess(Expression e, out Expression prev)
      {
        // Order matters: the XML casts and the .Value access must be tried before the plain member
        // and the generic cast handlers claim the same nodes.
        return
          TryCastedPropertyElementGetter(e, out prev)
          ?? TryIndependentPropertyGetter(e, out prev)
          ?? TryIndependentPropertyIndexer(e, out prev)
          ?? TryIndependentDataColumnAccess(e, out prev)
          ?? TryCustomPropertyGetter(e, out prev)
          ?? TryUnaryCasting(e, out prev);
      }

      private static PropertyDescriptor TryIndependentPropertyGetter(Expression e, out Expression prev)
      {
        prev = null;

        if (e.NodeType != ExpressionType.MemberAccess)
        {
          return null;
        }
        var memberAccess = e as MemberExpression;
        // A static member has no receiver, so it cannot be a step in a path.
        if (memberAccess.Expression == null)
        {
          return null;
        }
        var prop = PropertyDescriptorExtensions.FindDescriptor(TypeInfo.GetProperties(memberAccess.Member.DeclaringType),
          ReflectionExtensions.Normalize(memberAccess.Member));
        if (prop == null)
        {
          return null;
        }
        prev = memberAccess.Expression;
        return prop;
      }

      private static PropertyDescriptor TryIndependentPropertyIndexer(Expression e, out Expression prev)
      {
        prev = null;
        if (e.NodeType != ExpressionType.Call)
        {
          return null;
        }
        var indexer = e as MethodCallExpression;
        if (indexer.Object == null)
        {
          return null;
        }
        // Only calls whose method maps back to a property, meaning indexer accessors, are accepted
        // here.
        var indexerMethod = ReflectionExtensions.Normalize(indexer.Method) as PropertyInfo;
        if (indexerMethod == null)
        {
          return null;
        }
        prev = indexer.Object;
        var getter = GetIndexerGetter(indexer);
        LambdaExpression setter = null;
        // Private setters count too; with no setter the indexer descriptor gets no setter lambda.
        var setMethod = indexerMethod.GetSetMethod(true);
        if (setMethod != null)
        {
          setter = GetIndexerSetter(getter, setMethod);
        }
        return PropertyDescriptorExtensions.CreateIndexer(indexerMethod, getter, setter);
      }

      private static LambdaExpression GetIndexerGetter(MethodCallExpression indexer)
      {
        ParameterExpression parameter;
        Expression body;
        // Rewrites the receiver into a new parameter so that the lambda depends only on the
        // instance being indexed.
        if (indexer.Object.NodeType == ExpressionType.Parameter)
        {
          parameter = indexer.Object as ParameterExpression;
          body = indexer;
        }
        else
        {
          parameter = Expression.Parameter(indexer.Object.Type, "x");
          body = indexer.Replace(indexer.Object, parameter);
        }
        var getter = Expression.Lambda(body, new[]{ parameter });
        return getter;
      }

      private static LambdaExpression GetIndexerSetter(LambdaExpression getter, MethodInfo setMethod)
      {
        var parameter = getter.Parameters[0];
        var value = Expression.Parameter(getter.Body.Type, "value");
        var getterMethodCall = getter.Body as MethodCallExpression;
        // The setter takes the same index arguments as the getter, plus the value as its last
        // argument.
        var args = new Expression[getterMethodCall.Arguments.Count + 1];
        getterMethodCall.Arguments.CopyTo(args, 0);
        args[args.Length - 1] = value;
        var call = Expression.Call(parameter, setMethod, args);
        var result = Expression.Lambda(call, new[] { parameter, value});
        return result;
      }

      private static PropertyDescriptor TryCastedPropertyElementGetter(Expression e, out Expression prev)
      {
        prev = null;

        Type type;
        if (e.NodeType == ExpressionType.Convert)
        {
          var unaryCast = e as UnaryExpression;
          // Only explicit conversion operators declared on XElement or XAttribute count as typed
          // element or attribute reads.
          if (unaryCast.Method == null || unaryCast.Method.Name != OpExplicitName)
          {
            return null;
          }
          if (unaryCast.Method.DeclaringType != typeof(XElement) &&
            unaryCast.Method.DeclaringType != typeof(XAttribute))
          {
            return null;
          }
          e = unaryCast.Operand;
          type = unaryCast.Type;
        }
        else if (e.NodeType == ExpressionType.MemberAccess)
        {
          var accessValueProperty = ReflectionExtensions.Normalize((e as MemberExpression).Member) as PropertyInfo;
          if (accessValueProperty == null || accessValueProperty.Name != "Value" || accessValueProperty.PropertyType != typeof(string))
          {
            return null;
          }
          // As with the cast, the call is the receiver of .Value (a static Value keeps e, which is
          // no call).
          e = (e as MemberExpression).Expression ?? e;
          type = typeof(string);
        }
        else
        {
          // With no cast or .Value, the descriptor type is the type of the call itself, XElement
          // or XAttribute.
          type = e.Type;
        }

        if (e.NodeType != ExpressionType.Call)
        {
          return null;
        }

        var call = e as MethodCallExpression;
        var method = call.Method;
        var arg = call.Arguments.ElementAtOrDefault(0);
        prev = call.Object;
        bool isAttribute;
        if (method.DeclaringType == typeof(XContainer))
        {
          if (method.Name != "Element")
          {
            return null;
          }
          isAttribute = false;
        }
        else if (method.DeclaringType == typeof(XElement))
        {
          if (method.Name != "Attribute")
          {
            return null;
          }
          isAttribute = true;
        }
        else if (method.DeclaringType != null && method.DeclaringType.FullName == XmlExtensionsFullName)
        {
          if (method.Name == IndexedAttributeName)
          {
            isAttribute = true;
          }
          else if (method.Name == IndexedAttributeValueName)
          {
            isAttribute = false;
          }
          else
          {
            return null;
          }
          // The extension methods are static, so the receiver and the name are the first two
          // arguments.
          prev = call.Arguments[0];
          arg = call.Arguments[1];
        }
        else
        {
          return null;
        }
        // The name has to be a constant with respect to the lambda's parameters, because it is
        // evaluated once here.
        if (arg.Contains(ExpressionType.Parameter))
        {
          return null;
        }
        var name = arg.Eval<XName>();
        if (isAttribute)
        {
          return new AttributePropertyDescriptor(name, type);
        }
        else
        {
          return new ElementPropertyDescriptor(name, type);
        }
      }

      private static PropertyDescriptor TryIndependentDataColumnAccess(Expression e, out Expression prev)
      {
        prev = null;
        if (e.NodeType != ExpressionType.Call)
        {
          return null;
        }
        var field = e as MethodCallExpression;
        if (field.Method.DeclaringType == typeof(DataRowExtensions))
        {
          // Only the two-argument Field overload, the row plus the column, is accepted.
          if (field.Method.Name != "Field" || field.Arguments.Count != 2)
          {
            return null;
          }
        }
        else if (field.Method.DeclaringType == typeof(AdoNetExtensions))
        {
          if (field.Method.Name != "IndexedField")
          {
            return null;
          }
        }
        else
        {
          return null;
        }
        prev = field.Arguments[0];
        return TryIndependentDataColumnAccess(field, prev, field.Arguments[1]);
      }

      private static PropertyDescriptor TryIndependentDataColumnAccess(Expression field, Expression row, Expression column)
      {
        // The column selector is evaluated once when the path is built, so it must not depend on a
        // lambda parameter.
        if (column.Contains(ExpressionType.Parameter))
        {
          return null;
        }
        // This is the call's result type, the type of the field value, even though the name says
        // row.
        var rowType = field.Type;
        if (column.Type == typeof(DataColumn))
        {
          return new DataColumnDescriptor(column.Eval<DataColumn>());
        }
        if (column.Type == typeof(string))
        {
          return new NamedColumnDescriptor(column.Eval<string>(), rowType);
        }
        if (column.Type == typeof(int))
        {
          return new OrdinalColumnDescriptor(column.Eval<int>(), rowType);
        }
        return null;
      }

      private PropertyDescriptor TryUnaryCasting(Expression e, out Expression prev)
      {
        prev = null;

        if (e.NodeType != ExpressionType.Convert)
        {
          return null;
        }
        var unaryCast = e as UnaryExpression;
        var prop = TryDecompositePropertyAccess(unaryCast.Operand, out prev);
        if (prop == null)
        {
          return null;
        }

        // Wraps the inner step so that it reports the cast's target type and converts values
        // through the cast's method.
        return PropertyDescriptorExtensions.AdaptPropertyType(prop, unaryCast.Type, unaryCast.Method);
      }

      private PropertyDescriptor TryCustomPropertyGetter(Expression e, out Expression prev)
      {
        prev = null;
        if (e.NodeType != ExpressionType.Call)
        {
          return null;
        }
        var call = (MethodCallExpression)e;
        if (!typeof(PropertyDescriptor).IsAssignableFrom(call.Method.DeclaringType) ||
          call.Method.Name != "GetValue" || call.Arguments.Count != 1)
        {
          return null;
        }
        // The descriptor instance is evaluated at parse time, so it has to be independent of the
        // parameters.
        if (call.Object == null || call.Object.Contains(ExpressionType.Parameter))
        {
          return null;
        }

        prev = call.Arguments[0];
        return call.Object.Eval<PropertyDescriptor>();
      }
    }
  }
}
