/*
 * Compares expression trees by structure and hashes them in a matching way. Equals gives each call
 * a fresh Comparison, which walks both trees together recursively. While it does so it keeps a
 * stack of the parameter lists of the lambdas it has entered on each side, so that under
 * ParametersByIndex a parameter can be matched by where it is declared. GetHashCode walks one tree
 * with a worklist and mixes in only node kind, type, constant values, members and methods. It
 * ignores which parameter object is used, so two trees that Equals calls equal under either option
 * get the same hash.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Compares expression trees by structure: node kinds, types, members, methods and constant
    /// values must match all the way down.
    /// </summary>
    internal class ExpressionEqualityComparer : IEqualityComparer<Expression>
    {
        private readonly ExpressionComparisonOptions _options;

        public ExpressionEqualityComparer(ExpressionComparisonOptions options)
        {
            _options = options;
        }

        public bool Equals(Expression x, Expression y)
        {
            // A new Comparison per call means its scope stacks start empty and no state carries
            // over between calls.
            return new Comparison(_options).Equal(x, y);
        }

        /// <summary>
        /// Parameters contribute only their type, so trees that are equal under any option hash
        /// alike.
        /// </summary>
        public int GetHashCode(Expression obj)
        {
            // Seed 17, and each fact is mixed in as hash * 31 + value; two trees that differ only
            // in things not mixed in, such as parameter identity or binary operator methods,
            // simply collide.
            var hash = 17;
            // Every node taken from the worklist enqueues its children, so the whole tree feeds
            // the hash, not just the root.
            var worklist = new ExpressionWorklist();
            worklist.Enqueue(obj);
            while (worklist.Count > 0)
            {
                var e = worklist.Dequeue();
                hash = hash * 31 + (int)e.NodeType;
                hash = hash * 31 + e.Type.GetHashCode();
                // For x => x.Id and y => y.Id, the lambda, member and parameter nodes give the
                // same kinds, types and member, so both hash alike even though their parameters
                // are different objects.
                switch (e.NodeType)
                {
                    case ExpressionType.Constant:
                        var value = ((ConstantExpression)e).Value;
                        // A null constant adds 0; a non-null value's own hash is used, which is
                        // consistent with the object.Equals test that Equal applies to constants.
                        hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
                        break;
                    case ExpressionType.MemberAccess:
                        hash = hash * 31 + ((MemberExpression)e).Member.GetHashCode();
                        break;
                    case ExpressionType.Call:
                        hash = hash * 31 + ((MethodCallExpression)e).Method.GetHashCode();
                        break;
                }
                worklist.EnqueueChildren(e);
            }
            return hash;
        }

        /// <summary>
        /// One comparison of two trees; keeps the parameters of the lambdas entered on each side.
        /// </summary>
        private sealed class Comparison
        {
            /// <summary>
            /// Read once from the options; decides whether EqualParameters matches by identity or
            /// by position.
            /// </summary>
            private readonly bool _parametersByIndex;
            /// <summary>
            /// Parameter lists of the lambdas entered on the x side, outermost first; _scopesY
            /// mirrors it for y and the two always have the same depth.
            /// </summary>
            private readonly List<ReadOnlyCollection<ParameterExpression>> _scopesX = new List<ReadOnlyCollection<ParameterExpression>>();
            private readonly List<ReadOnlyCollection<ParameterExpression>> _scopesY = new List<ReadOnlyCollection<ParameterExpression>>();

            public Comparison(ExpressionComparisonOptions options)
            {
                _parametersByIndex = (options & ExpressionComparisonOptions.ParametersByIndex) != 0;
            }

            public bool Equal(Expression x, Expression y)
            {
                // Reference equality covers two nulls and a subtree the two trees share.
                if (x == y)
                    return true;
                // Node kind and result type must match before anything else, because the casts of
                // y below assume y is the same node class as x.
                if (x == null || y == null || x.NodeType != y.NodeType || x.Type != y.Type)
                    return false;

                // Covers every binary node kind at once; Conversion is null on both sides for most
                // operators, and the null check at the top then treats the two as equal.
                var binaryX = x as BinaryExpression;
                if (binaryX != null)
                {
                    var binaryY = (BinaryExpression)y;
                    return binaryX.Method == binaryY.Method && binaryX.IsLiftedToNull == binaryY.IsLiftedToNull
                        && Equal(binaryX.Left, binaryY.Left) && Equal(binaryX.Right, binaryY.Right)
                        && Equal(binaryX.Conversion, binaryY.Conversion);
                }
                // The target type of a conversion is the node's Type, already compared above, so
                // only the method and the operand remain.
                var unaryX = x as UnaryExpression;
                if (unaryX != null)
                {
                    var unaryY = (UnaryExpression)y;
                    return unaryX.Method == unaryY.Method && Equal(unaryX.Operand, unaryY.Operand);
                }
                switch (x.NodeType)
                {
                    case ExpressionType.Constant:
                        // object.Equals compares by value, so two separately boxed constants of 5
                        // are equal.
                        return object.Equals(((ConstantExpression)x).Value, ((ConstantExpression)y).Value);
                    case ExpressionType.Parameter:
                        return EqualParameters((ParameterExpression)x, (ParameterExpression)y);
                    case ExpressionType.MemberAccess:
                        var memberX = (MemberExpression)x;
                        var memberY = (MemberExpression)y;
                        // For static members Expression is null on both sides, which the recursive
                        // call treats as equal.
                        return memberX.Member == memberY.Member && Equal(memberX.Expression, memberY.Expression);
                    case ExpressionType.Call:
                        var callX = (MethodCallExpression)x;
                        var callY = (MethodCallExpression)y;
                        // Object is null for static calls; the arguments are compared position by
                        // position.
                        return callX.Method == callY.Method && Equal(callX.Object, callY.Object) && Equal(callX.Arguments, callY.Arguments);
                    case ExpressionType.Lambda:
                        return EqualLambdas((LambdaExpression)x, (LambdaExpression)y);
                    case ExpressionType.Conditional:
                        var conditionalX = (ConditionalExpression)x;
                        var conditionalY = (ConditionalExpression)y;
                        return Equal(conditionalX.Test, conditionalY.Test) && Equal(conditionalX.IfTrue, conditionalY.IfTrue) && Equal(conditionalX.IfFalse, conditionalY.IfFalse);
                    case ExpressionType.New:
                        return EqualNew((NewExpression)x, (NewExpression)y);
                    case ExpressionType.NewArrayInit:
                    case ExpressionType.NewArrayBounds:
                        return Equal(((NewArrayExpression)x).Expressions, ((NewArrayExpression)y).Expressions);
                    case ExpressionType.Invoke:
                        var invokeX = (InvocationExpression)x;
                        var invokeY = (InvocationExpression)y;
                        return Equal(invokeX.Expression, invokeY.Expression) && Equal(invokeX.Arguments, invokeY.Arguments);
                    case ExpressionType.TypeIs:
                    case ExpressionType.TypeEqual:
                        var typeX = (TypeBinaryExpression)x;
                        var typeY = (TypeBinaryExpression)y;
                        return typeX.TypeOperand == typeY.TypeOperand && Equal(typeX.Expression, typeY.Expression);
                    case ExpressionType.MemberInit:
                        var initX = (MemberInitExpression)x;
                        var initY = (MemberInitExpression)y;
                        return EqualNew(initX.NewExpression, initY.NewExpression) && EqualBindings(initX.Bindings, initY.Bindings);
                    case ExpressionType.ListInit:
                        var listX = (ListInitExpression)x;
                        var listY = (ListInitExpression)y;
                        return EqualNew(listX.NewExpression, listY.NewExpression) && EqualInitializers(listX.Initializers, listY.Initializers);
                    default:
                        // Other node kinds (blocks, loops and the like) are equal only when they are the same node.
                        return false;
                }
            }

            /// <summary>
            /// Lists are equal only with the same count and pairwise-equal items in the same order.
            /// </summary>
            private bool Equal(ReadOnlyCollection<Expression> x, ReadOnlyCollection<Expression> y)
            {
                if (x.Count != y.Count)
                    return false;
                for (var i = 0; i < x.Count; i++)
                    if (!Equal(x[i], y[i]))
                        return false;
                return true;
            }

            private bool EqualNew(NewExpression x, NewExpression y)
            {
                if (x.Constructor != y.Constructor || !Equal(x.Arguments, y.Arguments))
                    return false;
                // Members is set only when the constructor maps arguments to members; a tree where
                // it is null on one side and not on the other is unequal.
                if (x.Members == null || y.Members == null)
                    return x.Members == y.Members;
                if (x.Members.Count != y.Members.Count)
                    return false;
                for (var i = 0; i < x.Members.Count; i++)
                    if (x.Members[i] != y.Members[i])
                        return false;
                return true;
            }

            private bool EqualBindings(ReadOnlyCollection<MemberBinding> x, ReadOnlyCollection<MemberBinding> y)
            {
                if (x.Count != y.Count)
                    return false;
                for (var i = 0; i < x.Count; i++)
                {
                    // Checking the binding kind and member first makes the casts of y[i] below
                    // match those of x[i].
                    if (x[i].BindingType != y[i].BindingType || x[i].Member != y[i].Member)
                        return false;
                    switch (x[i].BindingType)
                    {
                        case MemberBindingType.Assignment:
                            if (!Equal(((MemberAssignment)x[i]).Expression, ((MemberAssignment)y[i]).Expression))
                                return false;
                            break;
                        case MemberBindingType.MemberBinding:
                            if (!EqualBindings(((MemberMemberBinding)x[i]).Bindings, ((MemberMemberBinding)y[i]).Bindings))
                                return false;
                            break;
                        // Of the three binding kinds only the list binding is left here.
                        default:
                            if (!EqualInitializers(((MemberListBinding)x[i]).Initializers, ((MemberListBinding)y[i]).Initializers))
                                return false;
                            break;
                    }
                }
                return true;
            }

            private bool EqualInitializers(ReadOnlyCollection<ElementInit> x, ReadOnlyCollection<ElementInit> y)
            {
                if (x.Count != y.Count)
                    return false;
                for (var i = 0; i < x.Count; i++)
                    if (x[i].AddMethod != y[i].AddMethod || !Equal(x[i].Arguments, y[i].Arguments))
                        return false;
                return true;
            }

            private bool EqualLambdas(LambdaExpression x, LambdaExpression y)
            {
                // Both the parameter counts and the types at each position must match before the
                // bodies are compared.
                if (x.Parameters.Count != y.Parameters.Count)
                    return false;
                for (var i = 0; i < x.Parameters.Count; i++)
                    if (x.Parameters[i].Type != y.Parameters[i].Type)
                        return false;
                // Pushed before the body is compared and popped in finally, so the stacks always
                // match how deeply the current lambdas are nested when sibling nodes are compared
                // afterwards.
                _scopesX.Add(x.Parameters);
                _scopesY.Add(y.Parameters);
                try
                {
                    return Equal(x.Body, y.Body);
                }
                finally
                {
                    _scopesX.RemoveAt(_scopesX.Count - 1);
                    _scopesY.RemoveAt(_scopesY.Count - 1);
                }
            }

            /// <summary>
            /// By index, a parameter is identified by the lambda that declares it (counted from the
            /// innermost) and its position there; parameters of no compared lambda must be the same
            /// node.
            /// </summary>
            private bool EqualParameters(ParameterExpression x, ParameterExpression y)
            {
                // Without the option, a parameter matches only itself, so x => x.Id and y => y.Id
                // are unequal.
                if (!_parametersByIndex)
                    return x == y;
                int depthX, indexX, depthY, indexY;
                Locate(_scopesX, x, out depthX, out indexX);
                Locate(_scopesY, y, out depthY, out indexY);
                // Parameters declared by no compared lambda on either side must be the same node;
                // if only one side is declared, the depths (-1 against 0 or more) differ and the
                // result is false.
                if (depthX < 0 && depthY < 0)
                    return x == y;
                // In a => b => a + b against c => d => c + d, a and c both sit at depth 1 and
                // index 0 inside the inner body, so they match; a against d gives depth 1 against
                // 0, so they do not.
                return depthX == depthY && indexX == indexY;
            }

            private static void Locate(List<ReadOnlyCollection<ParameterExpression>> scopes, ParameterExpression parameter, out int depth, out int index)
            {
                // Searching from the innermost scope outward means that a parameter object reused
                // by nested lambdas resolves to its innermost declaration.
                for (var i = scopes.Count - 1; i >= 0; i--)
                {
                    index = scopes[i].IndexOf(parameter);
                    if (index >= 0)
                    {
                        // Depth 0 is the innermost lambda entered, 1 the one around it, and so on.
                        depth = scopes.Count - 1 - i;
                        return;
                    }
                }
                depth = -1;
                index = -1;
            }
        }
    }
}
