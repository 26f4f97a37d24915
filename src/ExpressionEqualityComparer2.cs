/*
 * Supplies, for each type T, one comparer whose Equals and GetHashCode delegates are chosen once,
 * in the constructor of the static Instance. Anonymous types compare property by property. View
 * types compare as unordered sets of elements. AggregationView types compare their Value. Every
 * other type uses EqualityComparer<T>.Default. Nested comparisons go through the Instance of the
 * member or element type, so nested anonymous types and views follow the same rules. The delegates
 * are compiled expression trees built through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.LiveViews;

internal class ExpressionEqualityComparer2<T>
  : IEqualityComparer<T>
{
  private Func<T, int> m_gh;
  private Func<T, T, bool> m_equals;

  /// <summary>
  /// Checks run in this order, so an anonymous type is never treated as a view, and View types take
  /// precedence over the AggregationView check.
  /// </summary>
  ExpressionEqualityComparer2()
  {
    if (typeof(T).IsAnonymous())
      SetupForAnonymous();
    else if (typeof(View).IsAssignableFrom(typeof(T)))
      SetupForView();
    else if (typeof(T).IsOfGenericType(typeof(AggregationView<,>)))
      SetupForAggregationView();
    else
    {
      var comparer = EqualityComparer<T>.Default;
      m_gh = comparer.GetHashCode;
      m_equals = comparer.Equals;
    }
  }

  /// <summary>
  /// XOR makes the hash independent of element order, matching the set comparison in ViewsEqual.
  /// For example, hashes 5 and 3 give 6 in either order; two equal elements cancel to 0.
  /// </summary>
  static int GetHashCodeOfView<T2>(View<T2> view)
  {
    var result = 0;
    foreach (var item in view)
      result ^= ExpressionEqualityComparer2<T2>.Instance.GetHashCode(item);

    return result;
  }

  static bool ViewsEqual<T2>(View<T2> a, View<T2> b)
  {
    return Sequence.SetEquals<T2>(a, b, ExpressionEqualityComparer2<T2>.Instance);
  }

  /// <summary>
  /// Builds an expression that reads the static Instance field of the comparer closed over the
  /// given type, so the compiled code calls the comparer that fits each member's type.
  /// </summary>
  static MemberExpression Comparer(Type coll)
  {
    return Expression.Field(null, typeof(ExpressionEqualityComparer2<>).MakeGenericType(coll).GetField("Instance"));
  }

  void SetupForView()
  {
    // The element type closes the generic helpers below, so a view of T2 is hashed and compared
    // through ExpressionEqualityComparer2<T2>.
    var type = typeof(T).GetSequenceElementType();
    var p = Expression.Parameter(typeof(T), "v");

    {
      var method_getHashCode = typeof(ExpressionEqualityComparer2<T>).GetMethod("GetHashCodeOfView", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);

      m_gh = Expression.Lambda<Func<T, int>>(Expression.Call(method_getHashCode, p), p).Compile();
    }

    {
      var method_equals = typeof(ExpressionEqualityComparer2<T>).GetMethod("ViewsEqual", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);
      var p2 = Expression.Parameter(typeof(T), "v2");

      m_equals = Expression.Lambda<Func<T, T, bool>>(Expression.Call(method_equals, p, p2), p, p2).Compile();
    }
  }

  void SetupForAggregationView()
  {
    // The type from GetSequenceElementType picks the comparer that is applied to the Value
    // property of both aggregation views.
    var type = typeof(T).GetSequenceElementType();
    var comparer = ExpressionEqualityComparer2<T>.Comparer(type);
    var p = Expression.Parameter(typeof(T), "a");
    var p2 = Expression.Parameter(typeof(T), "a2");
    var value1 = Expression.Property(p, "Value");

    m_equals = Expression.Lambda<Func<T, T, bool>>(Expression.Call(comparer, "Equals", null, value1, Expression.Property(p2, "Value")), p, p2).Compile();
    m_gh = Expression.Lambda<Func<T, int>>(Expression.Call(comparer, "GetHashCode", null, value1), p).Compile();
  }

  void SetupForAnonymous()
  {
    var properties = typeof(T).GetProperties();
    // With no properties, all instances are equal and every hash is 0.
    if (properties.Length == 0)
    {
      m_equals = (x, y) => true;
      m_gh = x => 0;
      return;
    }

    var p = Expression.Parameter(typeof(T), "x");
    var p2 = Expression.Parameter(typeof(T), "y");

    var readingExpressions = ReadProperties(p, properties);
    var readingExpressions_2 = ReadProperties(p2, properties);

    var comparerExpressions = readingExpressions.Select(f => Comparer(f.Type)).ToArray();

    Expression equality = null;
    for (var i = 0; i < readingExpressions.Length; i++)
    {
      var comparer = comparerExpressions[i];
      var expr1 = readingExpressions[i];
      var expr2 = readingExpressions_2[i];
      // Each property adds one Equals call through its own type's comparer, combined with
      // SafeAndAlso onto the chain, which starts from null.
      equality = equality.SafeAndAlso(Expression.Call(comparer, "Equals", null, expr1, expr2));
    }
    m_equals = Expression.Lambda<Func<T, T, bool>>(equality, p, p2).Compile();

    Expression hash = null;
    for (var i = 0; i < readingExpressions.Length; i++)
    {
      var expr = readingExpressions[i];
      Expression hashfn = Expression.Call(Comparer(expr.Type), "GetHashCode", null, expr);
      // Reference-typed properties that are null hash to 0 rather than being passed to the nested
      // comparer; value types are passed directly. For example, {A = 1, B = "x"} hashes as h(1) ^
      // h("x"), and with B null as h(1) ^ 0.
      if (!expr.Type.IsValueType) hashfn = Expression.Condition(Expression.NotEqual(expr, Expression.Constant(null, expr.Type)), hashfn, Expression.Constant(0));
      if (hash == null)
        hash = hashfn;
      else
        hash = Expression.MakeBinary(ExpressionType.ExclusiveOr, hash, hashfn);
    }

    m_gh = Expression.Lambda<Func<T, int>>(hash, p).Compile();
  }

  static Expression[] ReadProperties(Expression instance, PropertyInfo[] properties)
  {
    var result = new Expression[properties.Length];
    for (var i = 0; i < result.Length; i++)
      result[i] = Expression.Property(instance, properties[i]);
    return result;
  }

  /// <summary>
  /// Created once per closed T, which runs the type-specific setup a single time.
  /// </summary>
  public readonly static ExpressionEqualityComparer2<T> Instance = new ExpressionEqualityComparer2<T>();

  public bool Equals(T a, T b)
  {
    // Nulls are settled here, so the compiled delegates only see non-null values; two nulls are
    // equal. GetHashCode has no such check and passes its argument straight to m_gh.
    if (a == null) return b == null;
    if (b == null) return false;
    return m_equals(a, b);
  }

  public int GetHashCode(T obj) { return m_gh(obj); }
}
