using System.Collections.Generic;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// A queue of expressions for walking a tree breadth first without recursion.
    /// </summary>
    internal class ExpressionWorklist
    {
        private readonly Queue<Expression> _queue = new Queue<Expression>();
        private readonly ChildCollector _collector;

        public ExpressionWorklist()
        {
            _collector = new ChildCollector(this);
        }

        public int Count
        {
            get { return _queue.Count; }
        }

        public void Enqueue(Expression expression)
        {
            _queue.Enqueue(expression);
        }

        public Expression Dequeue()
        {
            return _queue.Dequeue();
        }

        /// <summary>
        /// Queues the direct sub-expressions of the node (for a lambda, its body and parameters).
        /// </summary>
        public void EnqueueChildren(Expression expression)
        {
            _collector.Collect(expression);
        }

        /// <summary>
        /// Lets the framework visitor find the children of every node kind: the root is visited
        /// one level deep, each child reached from it is queued instead of visited.
        /// </summary>
        private sealed class ChildCollector : ExpressionVisitor
        {
            private readonly ExpressionWorklist _owner;

            public ChildCollector(ExpressionWorklist owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// The non-virtual base call dispatches on the root's kind; every child then comes back
            /// through the override below.
            /// </summary>
            public void Collect(Expression root)
            {
                base.Visit(root);
            }

            public override Expression Visit(Expression node)
            {
                if (node != null)
                    _owner.Enqueue(node);
                return node;
            }
        }
    }
}
