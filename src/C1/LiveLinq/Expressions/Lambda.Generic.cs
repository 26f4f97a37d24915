using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// An expression tree of a delegate type together with its delegate, compiled on first use.
    /// </summary>
    /// <typeparam name="TDelegate">The delegate type of the expression.</typeparam>
    public class Lambda<TDelegate> where TDelegate : class
    {
        private readonly Expression<TDelegate> _expression;
        private TDelegate _compiled;

        internal Lambda(Expression<TDelegate> expression)
        {
            _expression = expression;
        }

        /// <summary>
        /// Used when the delegate is known already, so it is never compiled from the expression.
        /// </summary>
        internal Lambda(Expression<TDelegate> expression, TDelegate compiled)
        {
            _expression = expression;
            _compiled = compiled;
        }

        /// <summary>
        /// Gets the expression tree.
        /// </summary>
        public Expression<TDelegate> Expression
        {
            get { return _expression; }
        }

        /// <summary>
        /// Gets the delegate, compiling it on the first call and reusing it afterwards.
        /// </summary>
        public TDelegate AsDelegate()
        {
            if (_compiled == null)
                _compiled = Compile();
            return _compiled;
        }

        /// <summary>
        /// Builds the delegate; derived classes may supply one that skips compiling the expression.
        /// </summary>
        protected virtual TDelegate Compile()
        {
            return _expression.Compile();
        }

        /// <summary>
        /// A null lambda converts to a null delegate.
        /// </summary>
        public static implicit operator TDelegate(Lambda<TDelegate> lambda)
        {
            return lambda == null ? null : lambda.AsDelegate();
        }

        /// <summary>
        /// The text of the expression tree.
        /// </summary>
        public override string ToString()
        {
            return _expression.ToString();
        }
    }
}
