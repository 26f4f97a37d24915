/*
 * Rewrites XML indexing hints inside LINQ expression trees. XHint's explicit conversions let a
 * hint be cast to plain values in a query, but each one throws if it is actually run.
 * XmlHintConverter strips a hint call, or a Convert wrapped around one, down to the bare source or
 * to a plain Element/Attribute call, and returns the hint's IndexingHintAction as the result. Its
 * static map pairs each IndexedElement/IndexedAttribute overload that lacks a trailing
 * IndexingHintAction with the overload that has one. FixVariableSettingCore uses that map to hand
 * calls on in their full form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.LiveViews.Xml
{
    [Converter(typeof(XmlHintConverter))]
    public abstract class XHint
    {
        /// <summary>
        /// An internal constructor means only this assembly can derive from XHint.
        /// </summary>
        internal XHint()
        {
        }

        /// <summary>
        /// Every operator in this class throws the failure built by
        /// Hints.CreateForcedIndexingFailureForMethod for itself. Inside an expression tree, a cast
        /// of a hint is rewritten by XmlHintConverter.ConvertConvertOperator, so these bodies do
        /// not run there.
        /// </summary>
        public static explicit operator string(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
        }
        public static explicit operator bool(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator int(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator uint(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator long(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator ulong(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator float(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator double(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator decimal(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator DateTime(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator DateTimeOffset(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator TimeSpan(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator Guid(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator bool?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator int?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator uint?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator long?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator ulong?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator float?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator double?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator decimal?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator DateTime?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator DateTimeOffset?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
        }
        public static explicit operator TimeSpan?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
        public static explicit operator Guid?(XHint hint)
        {
            throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());

        }
    }
    class XmlHintConverter : HintConverterBase
    {
        private static readonly Dictionary<MethodInfo, MethodInfo> _indexedMethodsMap;
        static readonly Type HintContainer = typeof(XmlExtensions);

        /// <summary>
        /// Collects the public IndexedElement and IndexedAttribute methods of XmlExtensions. It
        /// splits them by whether the last parameter is IndexingHintAction: those that have it are
        /// the full overloads, and the rest are the optional ones.
        /// </summary>
        static XmlHintConverter()
        {
            var hintMethods = HintContainer.GetMethods().Where(m => m.Name == "IndexedElement" || m.Name == "IndexedAttribute")
                .Select(m => new { Method = m, @Parameters = m.GetParameters() });
            var indexedFullMethods = hintMethods.Where(m => m.@Parameters[m.@Parameters.Length - 1].ParameterType == typeof(IndexingHintAction));
            var indexedOptMethods = hintMethods.Where(m => m.@Parameters[m.@Parameters.Length - 1].ParameterType != typeof(IndexingHintAction));

            // A full overload pairs with an optional one of the same name that has one parameter
            // fewer and the same leading parameter types. For example, an overload taking (A, B)
            // maps to the one taking (A, B, IndexingHintAction). ToDictionary throws if one
            // optional overload matches two full ones.
            _indexedMethodsMap = indexedFullMethods.Join
                (
                    indexedOptMethods,
                    full => new { Name = full.Method.Name, Length = full.@Parameters.Length },
                    @partial => new { Name = @partial.Method.Name, Length = @partial.@Parameters.Length + 1 },
                    (full, @partial) => new { full, @partial }
                )
                .Where(x => Enumerable.Range(0, x.@partial.@Parameters.Length).All(i => x.full.@Parameters[i].ParameterType == x.@partial.@Parameters[i].ParameterType))
                .Select(x => new { x.full, x.@partial })
                .ToDictionary(x => x.@partial.Method, x => x.full.Method);
        }

        /// <summary>
        /// Only Convert and Call nodes are accepted; any other node type throws the exception from
        /// CreateUnexpectedException.
        /// </summary>
        public override ConverterResult Convert(ref Expression expression)
        {
            if (expression.NodeType == ExpressionType.Convert)
            {
                return ConvertConvertOperator(ref expression);
            }
            if (expression.NodeType == ExpressionType.Call)
            {
                return ConvertMethodCall(ref expression);
            }
            throw CreateUnexpectedException(expression);
        }
        /// <summary>
        /// Rewrites the hint call in place through the ref parameter and reports its indexing
        /// action.
        /// </summary>
        private static ConverterResult ConvertMethodCall(ref Expression expression)
        {
            var methodCall = (MethodCallExpression)expression;

            // Two arguments are the source and the action, so the hint is replaced by the source
            // itself.
            if (methodCall.Arguments.Count == 2)
            {
                expression = methodCall.Arguments[0];
            }
            else if (methodCall.Arguments.Count == 3)
            {
                // Three arguments are the container, the name and the action. The call becomes
                // XElement.Attribute or XContainer.Element on the container with that name.
                MethodInfo targetMethod;
                switch (methodCall.Method.Name)
                {
                    case "IndexedAttribute":
                        targetMethod = typeof(XElement).GetMethod("Attribute");
                        break;
                    case "IndexedElement":
                        targetMethod = typeof(XContainer).GetMethod("Element");
                        break;
                    default:
                        throw CreateUnexpectedException(expression);
                }
                // The rewritten call drops the action argument. Any method name other than the two
                // hint names throws.
                expression = Expression.Call(methodCall.Arguments[0], targetMethod, methodCall.Arguments[1]);
            }
            else
            {
                throw CreateUnexpectedException(expression);
            }

            // methodCall still holds the original call, so its last argument is the action even
            // though expression now points at the rewrite. Eval computes its value, and
            // Hints.ToIndexingResult turns it into the result.
            return Hints.ToIndexingResult(methodCall.Arguments[methodCall.Arguments.Count - 1].Eval<IndexingHintAction>());
        }
        /// <summary>
        /// Unwraps a cast such as (int)x.IndexedAttribute(name, action). It rewrites the operand
        /// through Convert, which may recurse through nested casts, and returns the inner hint's
        /// result.
        /// </summary>
        private ConverterResult ConvertConvertOperator(ref Expression expression)
        {
            var convert = (UnaryExpression)expression;
            Expression operand = convert.Operand;
            ConverterResult innerHint = Convert(ref operand);
            // Expression.Convert looks up the conversion against the rewritten operand's type. So
            // (int) on x.Attribute(name) uses XAttribute's operator rather than XHint's throwing
            // one.
            expression = Expression.Convert(operand, convert.Type);
            return innerHint;
        }
        /// <summary>
        /// Leaves anything that is not a method call unchanged.
        /// </summary>
        protected override Expression FixVariableSettingCore(Expression expression)
        {
            var methodCall = expression as MethodCallExpression;
            if (methodCall == null)
            {
                return expression;
            }

            MethodInfo fullMethod;
            // An optional overload is swapped for its full counterpart. Methods not in the map,
            // including full overloads, are passed to EnsureIndexedCall as they are.
            if (!_indexedMethodsMap.TryGetValue(methodCall.Method, out fullMethod))
            {
                fullMethod = methodCall.Method;
            }
            return EnsureIndexedCall(methodCall, fullMethod);
        }
    }
}
