/*
 * Removes one outer Convert or ConvertChecked node from an expression and remembers its target
 * type and checked flag, so the same conversion can later be wrapped around a rewritten
 * expression. Because RestoreConversion clears the stored type, the conversion is applied at most
 * once.
 */
using System;
using System.Linq.Expressions;

class UnaryConversionScope
{
    Type _type;
    bool _isChecked;

    public UnaryConversionScope(ref Expression expression)
    {
        if (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
        {
            _type = expression.Type;
            _isChecked = expression.NodeType == ExpressionType.ConvertChecked;
            UnaryExpression unary = (UnaryExpression)expression;
            expression = unary.Operand;
        }
    }

    public void RestoreConversion(ref Expression expression)
    {
        if (_type == null)
            return;

        if (_isChecked)
            expression = Expression.ConvertChecked(expression, _type);
        else
            expression = Expression.Convert(expression, _type);

        _type = null;
    }

    public Expression ApplyConversion(Expression expression)
    {
        RestoreConversion(ref expression);
        return expression;
    }
}
