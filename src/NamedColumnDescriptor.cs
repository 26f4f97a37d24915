/*
 * Finds the column by name in each row's own table, so one descriptor can serve any table that has
 * a column of that name.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;

internal sealed class NamedColumnDescriptor : DataColumnDescriptorBase
{
	private readonly string _name;

	public NamedColumnDescriptor(string name, Type type)
		: base(name, type)
	{
		_name = name;
	}

	protected override DataColumn GetColumn(DataRow row)
	{
		var column = row.Table.Columns[_name];
		// A missing name throws, naming both the column and the table.
		if (column == null)
			throw new ArgumentException(ExceptionMessages.ColumnNotFound.InvariantFormat(_name, row.Table.TableName));

		return column;
	}

	public override LambdaExpression AsExpression()
	{
		return (Expression<Func<DataRow, object>>)(r => r[_name]);
	}
}
