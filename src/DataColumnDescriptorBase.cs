/*
 * Base for property descriptors that read and write one DataRow column. Subclasses decide how the
 * column is found for a given row and supply a matching lambda.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Metadata;
using System.Runtime.CompilerServices;

internal abstract class DataColumnDescriptorBase : PropertyDescriptorBase, IExpressionProvider
{
	private readonly Type _type;
	protected abstract DataColumn GetColumn(DataRow row);

	public override Type PropertyType
	{
		get { return _type; }
	}

	public override Type ComponentType
	{
		get { return typeof(DataRow); }
	}

	protected DataColumnDescriptorBase(string name, Type type)
		: base(name, EmptyArray<Attribute>.Instance)
	{
		_type = type;
	}

	protected override object GetValueCore(object component)
	{
		var row = component as DataRow;
		// Components that are not rows read as null, and writes to them are ignored.
		if (row == null)
			return null;

		return row[GetColumn(row)];
	}

	protected override void SetValueCore(object component, object value)
	{
		var row = component as DataRow;
		if (row == null)
			return;
		row[GetColumn(row)] = value;
	}

	public override bool CanResetValue(object component)
	{
		return component is DataRow;
	}

	public override void ResetValue(object component)
	{
		// The cast throws for a component that is not a row, so only null returns early.
		var row = (DataRow)component;
		if (row == null)
			return;

		var column = GetColumn(row);
		// Nullable columns reset to DBNull; other columns reset to whatever GetDefaultValue
		// returns for their data type.
		if (column.AllowDBNull)
			row[column] = DBNull.Value;
		else
			row[column] = column.DataType.GetDefaultValue();
	}

	public abstract LambdaExpression AsExpression();
}
