using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.AdoNet
{
	/// <summary>
	/// Provides a set of extension methods for <see cref="DataTable"/>s and <see cref="DataSet"/>s.
	/// </summary>
	[Converter(typeof(AdoNetHintConverter))]
	public static class AdoNetExtensions
	{
		/// <summary>
		/// Keys used in ExtendedProperties. Plain object instances are used so that no
		/// user-supplied key can collide with them.
		/// </summary>
		internal static readonly object UpdateCountKey = new object();
		internal static readonly object IndexKey = new object();

		/// <summary>
		/// Returns the <see cref="IndexedDataTable{TRow}"/> associated with the specified <see cref="DataTable"/>,
		/// creating it if needed.
		/// </summary>
		/// <param name="table">The <see cref="DataTable"/> to get the <see cref="IndexedDataTable{TRow}"/> for.</param>
		/// <returns></returns>
		public static IndexedDataTable<DataRow> AsIndexed(this DataTable table)
		{
			return AsIndexed<DataRow>(table);
		}

		/// <summary>
		/// Returns the strongly-typed <see cref="IndexedDataTable{TRow}"/> associated with the specified <see cref="DataTable"/>,
		/// creating it if needed.
		/// </summary>
		/// <param name="table">The <see cref="DataTable"/> to get the <see cref="IndexedDataTable{TRow}"/> for.</param>
		/// <returns></returns>
		public static IndexedDataTable<TRow> AsIndexed<TRow>(this DataTable table) where TRow : DataRow
		{
			Argument.NotNull(table, "table");

			IndexedDataTable<TRow> indexedDataTable;
			// The indexed wrapper is cached on the table itself, so repeated calls return the same
			// instance and its indexes. The cached instance is cast to the requested row type, so
			// asking for a different TRow on the same table throws InvalidCastException.
			if (table.ExtendedProperties.ContainsKey(IndexKey))
			{
				indexedDataTable = (IndexedDataTable<TRow>)table.ExtendedProperties[IndexKey];
			}
			else
			{
				// The wrapper sits over a fresh DataView, not over the table's DefaultView, so
				// sorting it through IBindingList does not affect other bindings of the table.
				indexedDataTable = new IndexedDataTable<TRow>(new DataView(table));
				table.ExtendedProperties.Add(IndexKey, indexedDataTable);
				// A table wrapped while its data set's batch is open joins that batch.
				if (table.DataSet != null && table.DataSet.ExtendedProperties[UpdateCountKey] as int? > 0)
					indexedDataTable.BeginUpdate();
			}
			return indexedDataTable;
		}

		/// <summary>
		/// Returns the strongly-typed <see cref="IndexedDataTable{TRow}"/> associated with the specified <see cref="TypedTableBase{TRow}"/>,
		/// creating it if needed.
		/// </summary>
		/// <typeparam name="TRow">The type of the row.</typeparam>
		/// <param name="table">The <see cref="TypedTableBase{TRow}"/> to get the <see cref="IndexedDataTable{TRow}"/> for.</param>
		/// <returns></returns>
		public static IndexedDataTable<TRow> AsIndexed<TRow>(this TypedTableBase<TRow> table) where TRow : DataRow
		{
			return AsIndexed<TRow>((DataTable)table);
		}

		/// <summary>
		/// Returns the <see cref="View{TRow}"/> associated with the specified <see cref="DataTable"/>.
		/// </summary>
		/// <param name="table">The <see cref="DataTable"/> to get the <see cref="View{TRow}"/> for.</param>
		/// <returns></returns>
		public static View<DataRow> AsLive(this DataTable table)
		{
			return AsLive<DataRow>(table);
		}

		/// <summary>
		/// Returns the strongly-typed<see cref="View{TRow}"/> associated with the specified <see cref="DataTable"/>.
		/// </summary>
		/// <param name="table">The <see cref="DataTable"/> to get the <see cref="View{TRow}"/> for.</param>
		/// <returns></returns>
		public static View<TRow> AsLive<TRow>(this DataTable table) where TRow : DataRow
		{
			return ((IObservableSource<TRow>)AsIndexed<TRow>(table)).AsLive();
		}

		/// <summary>
		/// Returns the strongly-typed<see cref="View{TRow}"/> associated with the specified <see cref="TypedTableBase{TRow}"/>.
		/// </summary>
		/// <param name="table">The <see cref="TypedTableBase{TRow}"/> to get the <see cref="View{TRow}"/> for.</param>
		/// <returns></returns>
		public static View<TRow> AsLive<TRow>(this TypedTableBase<TRow> table) where TRow : DataRow
		{
			return AsLive<TRow>((DataTable)table);
		}

		/// <summary>
		/// Gets the value of a field within the row, identified by position, within a LINQ to the Live Datasets expression.
		/// </summary>
		/// <exception cref="InvalidOperationException">The method is called directly instead of being used within a LINQ to the Live Datasets expression.</exception>
		public static T IndexedField<T>(this DataRow row, int columnIndex)
		{
			// This is a marker method that only the query translator recognizes. Calling it
			// directly always throws.
			throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Gets the value of a field within the row, identified by reference, within a LINQ to the Live Datasets expression.
		/// </summary>
		/// <exception cref="InvalidOperationException">The method is called directly instead of being used within a LINQ to the Live Datasets expression.</exception>
		public static T IndexedField<T>(this DataRow row, DataColumn column)
		{
			throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Gets the value of a field within the row, identified by name, within a LINQ to the Live Datasets expression.
		/// </summary>
		/// <exception cref="InvalidOperationException">The method is called directly instead of being used within a LINQ to the Live Datasets expression.</exception>
		public static T IndexedField<T>(this DataRow row, string columnName)
		{
			throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Gets the value of a field within the row, identified by position, within a LINQ to the Live Datasets expression, specifying a custom
		/// indexing hint for this particular expression.
		/// </summary>
		/// <exception cref="InvalidOperationException">The method is called directly instead of being used within a LINQ to the Live Datasets expression.</exception>
		public static T IndexedField<T>(this DataRow row, int columnIndex, IndexingHintAction action)
		{
			throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Gets the value of a field within the row, identified by reference, within a LINQ to the Live Datasets expression, specifying a custom
		/// indexing hint for this particular expression.
		/// </summary>
		/// <exception cref="InvalidOperationException">The method is called directly instead of being used within a LINQ to the Live Datasets expression.</exception>
		public static T IndexedField<T>(this DataRow row, DataColumn column, IndexingHintAction action)
		{
			throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Gets the value of a field within the row, identified by name, within a LINQ to the Live Datasets expression, specifying a custom
		/// indexing hint for this particular expression.
		/// </summary>
		/// <exception cref="InvalidOperationException">The method is called directly instead of being used within a LINQ to the Live Datasets expression.</exception>
		public static T IndexedField<T>(this DataRow row, string columnName, IndexingHintAction action)
		{
			throw Hints.CreateForcedIndexingFailureForMethod(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Only tables that already have an indexed wrapper are signalled. A table indexed while a
		/// batch is open begins its own update when it is wrapped.
		/// </summary>
		private static void SignalUpdateEvent(DataSet dataSet, bool isBegin)
		{
			foreach (var table in dataSet.Tables.Cast<DataTable>())
			{
				if (table.ExtendedProperties.Contains(IndexKey))
				{
					var indexedDataTable = table.ExtendedProperties[IndexKey] as IUpdateScope;

					if (isBegin)
						indexedDataTable.BeginUpdate();
					else
						indexedDataTable.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Starts batch edit operation across multiple indexed data tables.
		/// </summary>
		/// <param name="dataSet">The data set.</param>
		public static void BeginUpdate(this DataSet dataSet)
		{
			Argument.NotNull(dataSet, "dataSet");

			// The nesting depth is stored on the data set, so nested BeginUpdate/EndUpdate pairs
			// signal the tables only at the outermost level.
			int batchCount = 0;
			if (dataSet.ExtendedProperties.ContainsKey(UpdateCountKey))
			{
				batchCount = (int)dataSet.ExtendedProperties[UpdateCountKey];
			}

			if (batchCount == 0)
			{
				SignalUpdateEvent(dataSet, true);
			}

			// For example, depth 0 signals the tables and becomes 1, while a nested call only
			// raises the depth to 2.
			dataSet.ExtendedProperties[UpdateCountKey] = ++batchCount;
		}

		/// <summary>
		/// Ends a batch edit operation across multiple indexed data tables.
		/// </summary>
		/// <param name="dataSet">The data set.</param>
		public static void EndUpdate(this DataSet dataSet)
		{
			Argument.NotNull(dataSet, "dataSet");

			int batchCount = 0;
			if (dataSet.ExtendedProperties.ContainsKey(UpdateCountKey))
			{
				batchCount = (int)dataSet.ExtendedProperties[UpdateCountKey];
			}

			// An unmatched EndUpdate is ignored instead of driving the count negative.
			if (batchCount == 0)
				return;

			dataSet.ExtendedProperties[UpdateCountKey] = --batchCount;

			// Tables are released only when the outermost batch closes, for example when the depth
			// goes from 1 to 0.
			if (batchCount == 0)
			{
				SignalUpdateEvent(dataSet, false);
			}
		}

		/// <summary>
		/// Turns IndexedField calls into DataRowExtensions.Field calls and extracts the indexing
		/// hint from the third argument.
		/// </summary>
		internal sealed class AdoNetHintConverter : HintConverterBase
		{
			/// <summary>
			/// Keyed by the type of the column identifier (int, DataColumn or string), which
			/// selects the matching Field overload.
			/// </summary>
			private static readonly Dictionary<Type, MethodInfo> _fieldMethods = typeof(DataRowExtensions)
				.GetMember("Field")
				.OfType<MethodInfo>()
				.Where(m => m.GetParameters().Length == 2)
				.ToDictionary(m => m.GetParameters()[1].ParameterType);

			/// <summary>
			/// Only the overloads that take an IndexingHintAction are kept, keyed the same way so
			/// the column-identifier type picks the overload.
			/// </summary>
			private static readonly Dictionary<Type, MethodInfo> _fullIndexedMethods = typeof(AdoNetExtensions)
				.GetMember("IndexedField")
				.OfType<MethodInfo>()
				.Where(m => m.GetParameters().Length == 3)
				.ToDictionary(m => m.GetParameters()[1].ParameterType);

			public override ConverterResult Convert(ref Expression expression)
			{
				var mce = expression as MethodCallExpression;

				// The generic argument T from the IndexedField call is carried over to Field<T>.
				var mi = _fieldMethods[mce.Arguments[1].Type].MakeGenericMethod(
					mce.Method.GetGenericArguments());

				expression = Expression.Call(null, mi, 
					mce.Arguments[0], mce.Arguments[1]);

				// The hint argument is evaluated at conversion time, so it must be computable
				// without a row.
				return Hints.ToIndexingResult(mce.Arguments[2].Eval<IndexingHintAction>());
			}

			protected override Expression FixVariableSettingCore(Expression expression)
			{
				var mce = expression as MethodCallExpression;

				var mi = _fullIndexedMethods[mce.Arguments[1].Type];

				return EnsureIndexedCall(mce, mi);
			}
		}
	}
}
