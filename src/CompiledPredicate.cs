using System;
using System.Linq;
using System.Data.SqlTypes;
using System.Globalization;

internal class CompiledPredicate
{
	internal Token Node;

	/// <summary>
	/// The token of an operator, call or identifier node; it is the node's own token.
	/// </summary>
	internal Token OperatorToken
	{
		get { return Node; }
		set { Node = value; }
	}

	internal CompiledPredicate () { }
	internal CompiledPredicate (Token rootExpr) { Node = rootExpr; }

	internal static double ToDouble (object obj)
	{
		if (obj is string)
		{
			string str = (string)obj;
			// Text "true" maps to -1, the same value as bool true below. Other strings fall
			// through to invariant parsing.
			if (string.Compare (str, "true", StringComparison.InvariantCultureIgnoreCase) == 0)
				return -1;
			if (string.Compare (str, "false", StringComparison.InvariantCultureIgnoreCase) == 0)
				return 0;
		}
		if (obj is double)
			return (double)obj;
		if (obj is int)
			return (int)obj;
		if (obj is bool)
			return ((bool)obj) ? -1 : 0;
		if (obj == null || obj == System.DBNull.Value)
			return (double)0;
		return double.Parse (obj.ToString (), NumberStyles.Any, CultureInfo.InvariantCulture);
	}

	public virtual object Evaluate ()
	{
		// Only a reduced Literal node carries a constant value.
		if (Node.Kind != TokenCategory.Literal)
			throw new ArgumentException ("Bad expression.");
		return Node.Value;
	}
}
