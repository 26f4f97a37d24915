/*
 * Before the base rewriter descends, each visited expression is first rewritten by the converter
 * its hint supplies, when it has one.
 */
using System.Linq.Expressions;

using C1.LiveLinq;

internal class HintStrippingVisitor : AssociativeExpressionRewriter
{
    override protected Expression Visit(Expression packetExpression)
    {
        IExpressionConverter hint = Hints.GetConverter(packetExpression);
        if (hint != null)
        {
            packetExpression = hint.Rewrite(packetExpression);
        }
        return base.Visit(packetExpression);
    }
}
