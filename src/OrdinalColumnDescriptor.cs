/*
 * Finds the column by position in each row's table and names the descriptor Column plus that
 * position, for example Column2 for ordinal 2.
 */
using System;
using System.Data;
using System.Linq.Expressions;

internal sealed class OrdinalColumnDescriptor : DataColumnDescriptorBase
{
	private readonly int _ordinal;

	public OrdinalColumnDescriptor(int ordinal, Type type)
		: base("Column" + ordinal, type)
	{
		_ordinal = ordinal;
	}

	protected override DataColumn GetColumn(DataRow row)
	{
		return row.Table.Columns[_ordinal];
	}

	public override LambdaExpression AsExpression()
	{
		return(Expression<Func<DataRow, object>>)(r => r[_ordinal]);
	}
}
