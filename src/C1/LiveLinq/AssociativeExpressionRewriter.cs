/*
 * Normalizes expression trees in two ways: a Visual Basic CompareString(a, b, flag) == 0 becomes a
 * plain equality, and a nested associative operation on its right side is rotated into a
 * left-leaning chain. VisitBinary tries the string rewrite first, then visits both operands, then
 * reshapes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq
{
  internal class AssociativeExpressionRewriter : ExpressionRewriterBase
  {
    /// <summary>
    /// Returns null whenever the node does not match, so VisitBinary falls through to its other
    /// cases.
    /// </summary>
    Expression RewriteCompareString(BinaryExpression node)
    {
      if (node.NodeType != ExpressionType.Equal || node.Left.NodeType != ExpressionType.Call || node.Right.NodeType != ExpressionType.Constant)
      {
        return null;
      }
      ConstantExpression right = node.Right as ConstantExpression;
      if (right.Type != typeof(int) || (int)right.Value != 0)
      {
        return null;
      }
      MethodCallExpression methodCallExpression = (MethodCallExpression)node.Left;
      Type declaringType = methodCallExpression.Method.DeclaringType;
      if (declaringType == null
        || !declaringType.Assembly.FullName.StartsWith("Microsoft.VisualBasic")
        || declaringType.Namespace != "Microsoft.VisualBasic.CompilerServices"
        || declaringType.Name != "Operators"
        || methodCallExpression.Method.Name != "CompareString"
        || methodCallExpression.Arguments.Count != 3)
      {
        return null;
      }
      ConstantExpression constantExpression = methodCallExpression.Arguments[2] as ConstantExpression;
      // Only a constant false third argument is rewritten; a true or non-constant flag keeps the
      // call.
      if (constantExpression == null || constantExpression.Type != typeof(bool) || (bool)constantExpression.Value)
      {
        return null;
      }
      // Both operands are visited so that rewrites nested inside them still apply.
      return Expression.Equal(Visit(methodCallExpression.Arguments[0]), Visit(methodCallExpression.Arguments[1]));
    }

    protected override Expression VisitBinary(BinaryExpression node)
    {
      Expression expression = this.RewriteCompareString(node);
      if (expression != null)
      {
        return expression;
      }
      if (!node.IsAssociative())
      {
        return base.VisitBinary(node);
      }
      Expression expression2 = Visit(node.Left);
      Expression expression3 = Visit(node.Right);
      // Example: a + ((b + c) + d) becomes ((a + b) + c) + d. Lifted nodes are left unrotated.
      if (expression3.NodeType == node.NodeType && expression3.IsAssociative() && !node.IsLifted)
      {
        BinaryExpression binaryExpression = expression3 as BinaryExpression;
        Stack<BinaryExpression> stack = null;
        if (binaryExpression.Left.NodeType == node.NodeType)
        {
          // The stack records the left spine of the right operand, outermost first, down to the
          // innermost same-operator node.
          stack = new Stack<BinaryExpression>();
          do
          {
            stack.Push(binaryExpression);
            expression3 = binaryExpression.Left;
            binaryExpression = expression3 as BinaryExpression;
          }
          while (binaryExpression.Left.NodeType == node.NodeType && binaryExpression.Left.IsAssociative());
        }
        // This joins the new left operand with the innermost node's left operand. Popping then
        // re-attaches each outer right operand in order.
        BinaryExpression binaryExpression2 = Expression.MakeBinary(node.NodeType, Expression.MakeBinary(node.NodeType, expression2, binaryExpression.Left), binaryExpression.Right);
        if (stack != null)
        {
          while (stack.Count > 0)
          {
            binaryExpression = stack.Pop();
            binaryExpression2 = Expression.MakeBinary(node.NodeType, binaryExpression2, binaryExpression.Right);
          }
        }
        return binaryExpression2;
      }
      // Returns the original node when neither operand changed, avoiding a rebuild.
      if (expression2 == node.Left && expression3 == node.Right)
      {
        return node;
      }
      return Expression.MakeBinary(node.NodeType, expression2, expression3);
    }
  }
}
