/*
 * Provides the Indexed hint markers used inside queries, and the logic that strips hint calls out
 * of expression trees and reports which indexing result each one requests. ExtractHint first
 * removes an outer Convert and checks for a NotIndexed call. Otherwise it finds the member the
 * node refers to and looks up a converter by that member's declaring type in the static table. The
 * converter removes the hint, and the inner expression is searched again so that chained hints can
 * be checked for conflicts. The original conversion is then put back. DefaultAction is shared
 * static state, read whenever a hint gives no explicit action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq.AdoNet;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization;
using Expression=System.Linq.Expressions.Expression;

namespace C1.LiveLinq
{
    /// <summary>
    /// Provides Indexing Hints API, which allows to force a usage of indexes in queries.
    /// </summary>
    [ConverterAttribute(typeof(Hints.Converter))]
    public static class Hints
    {
        /// <summary>
        /// Keyed by the declaring type of the member an expression refers to, so any hinted member
        /// declared on one of these types is routed to that type's converter; the two Xml types
        /// each get their own XmlHintConverter instance.
        /// </summary>
        private static readonly Dictionary<Type, IExpressionConverter> _converters = new Dictionary<Type, IExpressionConverter>()
        {
            { typeof(Hints), new Converter() },
            { typeof(AdoNetExtensions), new AdoNetExtensions.AdoNetHintConverter() },
            { typeof(LiveViews.Xml.XHint), new LiveViews.Xml.XmlHintConverter() },
            { typeof(LiveViews.Xml.XmlExtensions), new LiveViews.Xml.XmlHintConverter() },
        };

        static Hints()
        {
            // Optional maps to ConverterResult.Indexed, which is not a required index, so by
            // default a one-argument Indexed call evaluated directly returns its value instead of
            // throwing.
            DefaultAction = IndexingHintAction.Optional;
        }

        /// <summary>
        /// Gets or sets default action for Indexing Hints.
        /// </summary>
        public static IndexingHintAction DefaultAction { get; set; }

        //auxiliary used to retrieve the hint converter for any possible expressions
        internal static IExpressionConverter GetConverter(Expression expression)
        {
            // Null when the node is a kind the finder does not handle, such as a constant or
            // parameter.
            MemberInfo owner = ExpressionMemberFinder.FindMember(expression);
            if (owner == null)
                return null;

            IExpressionConverter converter;
            // TryGetValue leaves converter null when there is no entry, e.g. for a property of a
            // user type, which makes ExtractHint return Fallback.
            _converters.TryGetValue(owner.DeclaringType, out converter);
            return converter;
        }

        /// <summary>
        /// Assumes a single-parameter lambda; a new lambda is built only when the body reference
        /// changed, so a lambda without a hint comes back as the same instance.
        /// </summary>
        internal static ConverterResult ExtractLambdaHint<TSource, TResult>(ref Expression<Func<TSource, TResult>> expression)
        {
            Expression body = expression.Body;
            ConverterResult result = ExtractHint(ref body);

            if (body != expression.Body)
                expression = Lambda.Function<TSource, TResult>(body, expression.Parameters[0]);

            return result;
        }

        internal static ConverterResult ExtractHint(ref Expression expression)
        {
            Expression originalExpression = expression;
            // Taken before the Convert is stripped below, so the NotIndexed test looks at the node
            // exactly as passed in.
            MethodCallExpression call = expression as MethodCallExpression;

            // Removes an outer Convert so a hint wrapped in a cast is still found; the finally
            // block wraps the same conversion around whatever expression remains.
            UnaryConversionScope tempNode = new UnaryConversionScope(ref expression);
            try
            {
                if (IsIndexingHintNotIndexed(call))
                {
                    // NotIndexed is replaced by its first argument; a required hint anywhere
                    // inside it throws, while optional hints inside are allowed.
                    expression = call.Arguments[0];
                    if (expression.ContainsIndexingHint())
                        throw new QueryOptimizationException(EMOptimization.Linq_NotIndexedContainsIndexingHint);

                    return ConverterResult.Computed;
                }

                IExpressionConverter converter = GetConverter(expression);
                if (converter == null)
                    return ConverterResult.Fallback;

                ConverterResult specifiedHint = converter.Convert(ref expression);
                // Recursing on the inner expression detects chains such as
                // x.Indexed(Mandatory).Indexed(Optional): the outer call yields Direct and the
                // inner one yields Indexed.
                ConverterResult recursiveHint = ExtractHint(ref expression);
                // Differing results only throw when at least one of them is required, so Direct
                // with Indexed throws but Indexed with Computed does not; equal results are fine,
                // and the outer result wins.
                if (recursiveHint != ConverterResult.Fallback && recursiveHint != specifiedHint)
                {
                    if (IsRequiredIndex(specifiedHint) || IsRequiredIndex(recursiveHint))
                        throw new QueryOptimizationException(
                            StringExtensions.InvariantFormat(EMOptimization.Linq_InvalidIndexingHintsChain, specifiedHint, recursiveHint, originalExpression));
                }

                return specifiedHint;
            }
            finally
            {
                // Runs on exceptions too, and because expression is passed by ref, the caller sees
                // the stripped expression wrapped in the original conversion.
                tempNode.RestoreConversion(ref expression);
            }
        }

        private static bool IsIndexingHintNotIndexed(Expression expression)
        {
            if (expression == null || expression.NodeType != ExpressionType.Call)
                return false;

            MethodCallExpression call = expression as MethodCallExpression;
            // Matches by declaring type and name only, so any overload named NotIndexed counts.
            return call.Method.DeclaringType == typeof(Hints) && call.Method.Name == "NotIndexed";
        }

        private static bool ContainsIndexingHints(Expression expression)
        {
            // ExtractHint works on this parameter copy, so the expression given to Any is never
            // replaced for the caller.
            return IsRequiredIndex(ExtractHint(ref expression));
        }

        internal static bool IsRequiredIndex(this ConverterResult behavior)
        {
            // Direct comes from Mandatory and Field comes from UseExistingIndex.
            return behavior == ConverterResult.Direct || behavior == ConverterResult.Field;
        }

        internal static bool IsOptionalIndex(this ConverterResult behavior)
        {
            // Direct counts as both required and optional.
            return behavior == ConverterResult.Direct || behavior == ConverterResult.Indexed;
        }

        internal static bool ContainsIndexingHint(this Expression expression)
        {
            // Stops at the first expression yielded by ExpressionExtensions.Expand whose extracted
            // hint is required.
            return ExpressionExtensions.Expand(expression).Any(ContainsIndexingHints);
        }

        internal static ConverterResult ToIndexingResult(this IndexingHintAction action)
        {
            switch (action)
            {
                case IndexingHintAction.Mandatory:
                    return ConverterResult.Direct;

                case IndexingHintAction.UseExistingIndex:
                    return ConverterResult.Field;

                case IndexingHintAction.Optional:
                    return ConverterResult.Indexed;

                default:
                    // Any value outside the three named actions throws.
                    throw new ArgumentOutOfRangeException("action");
            }
        }

        internal static QueryOptimizationException CreateForcedIndexingFailure(Expression expression, Expression originalExpression)
        {
            string text = expression.ToString();
            // The long message, which includes the original text, is used only when the original
            // differs both by reference and by its printed text.
            if (originalExpression != null && expression != originalExpression)
            {
                string originalText = originalExpression.ToString();
                if (text != originalText)
                    return new QueryOptimizationException(StringExtensions.InvariantFormat(EMOptimization.Linq_ForcedIndexingFailed_Long, text, originalText));
            }

            return new QueryOptimizationException(StringExtensions.InvariantFormat(EMOptimization.Linq_ForcedIndexingFailed_Short, text));
        }

        internal static QueryOptimizationException CreateForcedIndexingFailureForName(string name)
        {
            return new QueryOptimizationException(StringExtensions.InvariantFormat(EMOptimization.Linq_ForcedIndexingFailed_Short, name));
        }

        internal static QueryOptimizationException CreateForcedIndexingFailureForMethod(MethodBase method)
        {
            return new QueryOptimizationException(StringExtensions.InvariantFormat(EMOptimization.Linq_ForcedIndexingFailed_Short, method.Name));
        }

        /// <summary>
        /// Makes the expression "indexed" in accordance with the chosen <paramref name="action"/>.
        /// Returns the original value supplied in the <paramref name="value"/> parameter.
        /// </summary>
        public static T Indexed<T>(this T value, IndexingHintAction action)
        {
            // A direct call means the query was not rewritten to use an index; in that case
            // Mandatory or UseExistingIndex throws, while Optional just returns value.
            if (action.ToIndexingResult().IsRequiredIndex())
                throw CreateForcedIndexingFailureForMethod(MethodBase.GetCurrentMethod());

            return value;
        }

        /// <summary>
        /// Makes the expression "indexed" in accordance with the default action.
        /// Returns the original value supplied in the <paramref name="value"/> parameter.
        /// </summary>
        /// <seealso cref="Indexed{T}(T, IndexingHintAction)"/>
        public static T Indexed<T>(this T value)
        {
            // DefaultAction is read at the time of the call, so later changes to it affect later
            // calls.
            return value.Indexed(DefaultAction);
        }

        internal static T AsSelf<T>(this T value)
        {
            return value;
        }

        internal class Converter : HintConverterBase
        {
            public override ConverterResult Convert(ref Expression expression)
            {
                // Expects the two-parameter Indexed call, because the action is read from
                // Arguments[1]; one-parameter calls are turned into that form by
                // FixVariableSettingCore during Rewrite.
                MethodCallExpression methodCall = expression as MethodCallExpression;
                expression = methodCall.Arguments[0];
                // The action argument is evaluated, so it can be any expression that evaluates to
                // an IndexingHintAction, not only a constant.
                return ToIndexingResult(ExpressionExtensions.Eval<IndexingHintAction>(methodCall.Arguments[1]));
            }

            protected override Expression FixVariableSettingCore(Expression expression)
            {
                // Strips one more Convert layer, if there is one, beyond the one already removed
                // by HintConverterBase.Rewrite.
                UnaryConversionScope node = new UnaryConversionScope(ref expression);
                // Gives each Indexed call a constant action: a one-parameter call gets
                // DefaultAction appended, and a computed action is evaluated now.
                expression = EnsureIndexedCall(expression as MethodCallExpression, ReflectionExtensions.ToMethodInfo(_indexedMethod2));
                return node.ApplyConversion(expression);
            }

            /// <summary>
            /// Single throws while the type is being initialized unless exactly one Indexed
            /// overload takes two parameters; the handle points to its generic definition.
            /// </summary>
            static readonly RuntimeMethodHandle _indexedMethod2 =
                (from m in typeof(Hints).GetMember("Indexed").Cast<MethodInfo>()
                 where m.GetParameters().Length == 2
                 select m).Single().MethodHandle;
        }

        /// <summary>
        /// Maps a node to the member it calls, accesses or constructs, and returns null for all
        /// other node kinds.
        /// </summary>
        private class ExpressionMemberFinder : ExpressionVisitor<MemberInfo>
        {
            private static readonly ExpressionMemberFinder _instance = new ExpressionMemberFinder();

            public static MemberInfo FindMember(Expression expression)
            {
                return _instance.Visit(expression);
            }

            protected override MemberInfo DefaultVisit(Expression expression)
            {
                return null;
            }

            protected override MemberInfo VisitBinary(BinaryExpression expression)
            {
                // Null for built-in operators, so only user-defined operators can lead to a
                // converter.
                return expression.Method;
            }

            protected override MemberInfo VisitMemberAccess(MemberExpression expression)
            {
                return expression.Member;
            }

            protected override MemberInfo VisitMethodCall(MethodCallExpression expression)
            {
                return expression.Method;
            }

            protected override MemberInfo VisitNew(NewExpression expression)
            {
                return expression.Constructor;
            }

            protected override MemberInfo VisitUnary(UnaryExpression expression)
            {
                // Conversions are looked through, so a cast of a hinted call still resolves to the
                // hint method.
                if (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
                    return Visit(expression.Operand);

                // For other unary nodes this is the operator method, or null when the operator is
                // built in.
                return expression.Method;
            }
        }
    }
}
