/*
 * Describes one DataColumn as a property bound to that exact column object, so equality and
 * hashing follow the column.
 */
using System;
using System.Data;
using System.Linq.Expressions;

internal sealed class DataColumnDescriptor : DataColumnDescriptorBase
{
	private readonly DataColumn _column;

	public DataColumnDescriptor(DataColumn column)
		: base(column.ColumnName, column.DataType)
	{
		_column = column;
	}

	protected override DataColumn GetColumn(DataRow row)
	{
		// The row is ignored; the column is fixed when the descriptor is constructed.
		return _column;
	}

	public override LambdaExpression AsExpression()
	{
		// The lambda indexes the row by the captured column reference.
		return (Expression<Func<DataRow, object>>)(r => r[_column]);
	}

	public bool EqualsColumn(DataColumnDescriptor other)
	{
		if (other == null)
			return false;

		if (ReferenceEquals(this, other))
			return true;

		// Equality compares column objects, not names.
		return object.Equals(other._column, _column);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;

		if (ReferenceEquals(this, obj))
			return true;

		return EqualsColumn(obj as DataColumnDescriptor);
	}

	public override int GetHashCode()
	{
		return _column.GetHashCode();
	}
}
