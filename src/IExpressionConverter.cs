using System.Linq.Expressions;

/// <summary>
/// Translates the indexing hint at the root of an expression.
/// </summary>
internal interface IExpressionConverter
{
    /// <summary>Strips the hint from the expression and tells what it asks for.</summary>
    ConverterResult Convert(ref Expression expression);

    /// <summary>Returns the hint call in its normal form.</summary>
    Expression Rewrite(Expression expression);
}
