using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Rebuilds an expression tree, node by node; derived classes override the visits of the nodes
    /// they rewrite. Unchanged subtrees are kept as they are.
    /// </summary>
    internal class ExpressionRewriterBase
    {
        private readonly Rewriter _rewriter;

        public ExpressionRewriterBase()
        {
            _rewriter = new Rewriter(this);
        }

        /// <summary>
        /// Rewrites the whole tree.
        /// </summary>
        public Expression Rewrite(Expression expression)
        {
            return Visit(expression);
        }

        protected virtual Expression Visit(Expression packetExpression)
        {
            return _rewriter.VisitCore(packetExpression);
        }

        protected virtual Expression VisitBinary(BinaryExpression node)
        {
            return _rewriter.VisitBinaryCore(node);
        }

        /// <summary>
        /// The framework visitor walks every node kind; its visits of any node and of binary nodes
        /// come back to the overridable methods above.
        /// </summary>
        private sealed class Rewriter : ExpressionVisitor
        {
            private readonly ExpressionRewriterBase _owner;

            public Rewriter(ExpressionRewriterBase owner)
            {
                _owner = owner;
            }

            public override Expression Visit(Expression node)
            {
                return _owner.Visit(node);
            }

            protected override Expression VisitBinary(BinaryExpression node)
            {
                return _owner.VisitBinary(node);
            }

            public Expression VisitCore(Expression node)
            {
                return base.Visit(node);
            }

            public Expression VisitBinaryCore(BinaryExpression node)
            {
                return base.VisitBinary(node);
            }
        }
    }
}
