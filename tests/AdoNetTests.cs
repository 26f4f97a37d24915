using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.AdoNet;
using Xunit;

namespace ObservableLinq.Tests
{
	public class AdoNetTests
	{
		private static readonly string[] Cities = { "Paris", "Rome", "Oslo" };

		private static DataTable People()
		{
			var table = new DataTable("People");
			table.Columns.Add("Id", typeof(int));
			table.Columns.Add("Name", typeof(string));
			table.Columns.Add("City", typeof(string));

			for (int i = 0; i < 12; i++)
			{
				table.Rows.Add(i, "P" + i, Cities[i % 3]);
			}
			table.AcceptChanges();
			return table;
		}

		private static int[] Ids(IEnumerable<DataRow> rows)
		{
			return rows.Select(r => r.Field<int>("Id")).OrderBy(i => i).ToArray();
		}

		[Fact]
		public void IndexedAndLiveTablesFollowTheDataTable()
		{
			var table = People();
			var indexed = table.AsIndexed();
			var byCity = indexed.Indexes.Add(r => r.Field<string>("City"));

			Assert.Equal(new[] { 0, 3, 6, 9 }, Ids(byCity.Find("Paris")));
			var query = from r in table.AsIndexed() where r.IndexedField<string>("City") == "Paris" select r;
			Assert.Equal(new[] { 0, 3, 6, 9 }, Ids(query));
			Assert.Single(indexed.Indexes);

			var paris = table.AsLive().Where(r => r.Field<string>("City") == "Paris");
			table.Rows.Add(12, "P12", "Paris");
			table.Rows[0].Delete();
			table.Rows[1]["City"] = "Paris";

			Assert.Equal(new[] { 1, 3, 6, 9, 12 }, Ids(paris));
			Assert.Equal(new[] { 1, 3, 6, 9, 12 }, Ids(byCity.Find("Paris")));

			// RejectChanges drops the added row, brings back the deleted one and restores the edited value.
			table.RejectChanges();
			Assert.Equal(new[] { 0, 3, 6, 9 }, Ids(paris));
			Assert.Equal(new[] { 0, 3, 6, 9 }, Ids(byCity.Find("Paris")));

			// A row added while nothing listens is still watched by a view made later.
			var unwatched = People();
			unwatched.AsIndexed().Where(r => r.Field<string>("City") == "Rome").ToList();
			unwatched.Rows.Add(12, "P12", "Oslo");
			var rome = unwatched.AsLive().Where(r => r.Field<string>("City") == "Rome");
			rome.ToList();
			unwatched.Rows[12]["City"] = "Rome";
			Assert.Equal(new[] { 1, 4, 7, 10, 12 }, Ids(rome));

			// A DataView source takes a delete made while a new row is pending, and the new row on EndEdit.
			var view = new DataView(People());
			var rows = ((IBindingList)view).ToIndexed<DataRowView>();
			var pending = view.AddNew();
			pending["Id"] = 100;
			view.Delete(0);
			Assert.Equal(Enumerable.Range(1, 11), Ids(rows.Select(r => r.Row)));
			pending.EndEdit();
			Assert.Equal(Enumerable.Range(1, 11).Concat(new[] { 100 }), Ids(rows.Select(r => r.Row)));
		}

		[Fact]
		public void DataSetBatchHoldsChangesBackUntilTheEnd()
		{
			var table = People();
			var dataSet = new DataSet();
			dataSet.Tables.Add(table);
			var indexed = table.AsIndexed();
			var changes = new List<SourceChangeType>();
			((IObservableSource<DataRow>)indexed).Changed += (s, e) => changes.Add(e.ChangeType);

			dataSet.BeginUpdate();
			dataSet.BeginUpdate();
			table.Rows.Add(12, "P12", "Paris");
			table.Rows[0]["Name"] = "X";
			dataSet.EndUpdate();
			Assert.Empty(changes);
			dataSet.EndUpdate();

			// A batch with more than a single modification ends in one reset.
			Assert.Equal(SourceChangeType.Reset, Assert.Single(changes));

			// A table wrapped inside an open batch still batches later.
			var other = People();
			other.TableName = "Others";
			dataSet.Tables.Add(other);
			dataSet.BeginUpdate();
			((IObservableSource<DataRow>)other.AsIndexed()).Changed += (s, e) => changes.Add(e.ChangeType);
			dataSet.EndUpdate();
			dataSet.BeginUpdate();
			other.Rows.Add(12, "P12", "Paris");
			other.Rows[0]["Name"] = "X";
			Assert.Single(changes);
			dataSet.EndUpdate();
			Assert.Equal(new[] { SourceChangeType.Reset, SourceChangeType.Reset }, changes.ToArray());
		}

		[Fact]
		public void AColumnTheTableLacksFailsWithColumnNotFound()
		{
			var table = People();

			// The view listens along the path r.Field("Nope").Length, whose first step is looked up by name.
			var e = Assert.Throws<ArgumentException>(() => table.AsLive().Where(r => r.Field<string>("Nope").Length > 1).Count());
			Assert.Equal("Column Nope was not found in table People.", e.Message);
		}

		public class PersonRow : DataRow
		{
			internal PersonRow(DataRowBuilder builder)
				: base(builder)
			{
			}

			public string City
			{
				get { return (string)this["City"]; }
				set { this["City"] = value; }
			}
		}

		public class PersonTable : TypedTableBase<PersonRow>
		{
			public PersonTable()
			{
				TableName = "People";
				Columns.Add("City", typeof(string));
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new PersonRow(builder);
			}

			protected override Type GetRowType()
			{
				return typeof(PersonRow);
			}
		}

		[Fact]
		public void TypedTablesGiveTypedRows()
		{
			var table = new PersonTable();
			foreach (var city in Cities)
			{
				table.Rows.Add(city);
			}

			var indexed = table.AsIndexed();
			var byCity = indexed.Indexes.Add(r => r.City);
			((PersonRow)table.Rows[1]).City = "Paris";

			Assert.IsType<IndexedDataTable<PersonRow>>(indexed);
			Assert.Equal(new[] { table.Rows[0], table.Rows[1] }, byCity.Find("Paris").Cast<DataRow>().OrderBy(r => table.Rows.IndexOf(r)));
		}
	}
}
