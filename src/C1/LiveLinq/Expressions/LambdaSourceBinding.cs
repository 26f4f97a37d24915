using System.Linq.Expressions;
using C1.LiveLinq.LiveViews.Transformation;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Binds a result to a whole source function, when it is not a property of the source.
    /// </summary>
    internal class LambdaSourceBinding : ExpressionBinding
    {
        private readonly LambdaExpression _sourceFunction;

        public LambdaSourceBinding(LambdaExpression sourceFunction)
        {
            _sourceFunction = sourceFunction;
        }

        public override LambdaExpression SourceFunction
        {
            get { return _sourceFunction; }
        }
    }
}
