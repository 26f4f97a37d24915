/*
 * Checks that indexed and live views over ADO.NET tables follow the table. Row adds, deletes,
 * Rows.Remove, field edits, cancelled edits and RejectChanges must reach indexes and Where,
 * GroupBy, Join, Union, Distinct, OrderBy and aggregate views. A DataView source takes a pending
 * AddNew row, nested DataSet batches hold events back until the outer EndUpdate, a missing column
 * fails with a named error, and typed tables give typed rows. The helpers build fresh tables with
 * accepted rows, so each scenario starts from unchanged rows, and they sort ids or names, so the
 * checks do not depend on view order.
 */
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
		/// <summary>
		/// People puts row i in Cities[i % 3], so ids 0, 3, 6, 9 are in Paris, 1, 4, 7, 10 in Rome
		/// and 2, 5, 8, 11 in Oslo; the expected id lists below come from this.
		/// </summary>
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
			// Accepting the rows makes them unchanged, so a later RejectChanges rolls back to
			// these rows instead of removing them.
			table.AcceptChanges();
			return table;
		}

		/// <summary>
		/// Sorted ascending, so a check compares the set of ids whatever order the view yields.
		/// </summary>
		private static int[] Ids(IEnumerable<DataRow> rows)
		{
			return rows.Select(r => r.Field<int>("Id")).OrderBy(i => i).ToArray();
		}

		/// <summary>
		/// Six rows E0 to E5 with Dept chosen by i % 3, so Ops holds E0 and E3, Sales E1 and E4,
		/// Dev E2 and E5; Pay is 1000 + 10 * i.
		/// </summary>
		private static DataTable Staff()
		{
			var table = new DataTable("Staff");
			table.Columns.Add("Name", typeof(string));
			table.Columns.Add("Dept", typeof(string));
			table.Columns.Add("Pay", typeof(int));

			for (int i = 0; i < 6; i++)
			{
				table.Rows.Add("E" + i, new[] { "Ops", "Sales", "Dev" }[i % 3], 1000 + 10 * i);
			}
			table.AcceptChanges();
			return table;
		}

		private static string[] Sorted(IEnumerable<string> items)
		{
			return items.OrderBy(s => s).ToArray();
		}

		private static string[] Names(IEnumerable<DataRow> rows)
		{
			return Sorted(rows.Select(r => r.Field<string>("Name")));
		}

		/// <summary>
		/// A live self-join on Dept: each row pairs with every row of its department, itself
		/// included, so the full Staff table gives 3 departments times 2 times 2 = 12 pairs such as
		/// E0-E3.
		/// </summary>
		private static IEnumerable<string> Pairs(DataTable table)
		{
			var live = table.AsLive();
			return live.Join(live, a => a.Field<string>("Dept"), b => b.Field<string>("Dept"), (a, b) => a.Field<string>("Name") + "-" + b.Field<string>("Name"));
		}

		[Fact]
		public void IndexedAndLiveTablesFollowTheDataTable()
		{
			var table = People();
			var indexed = table.AsIndexed();
			var byCity = indexed.Indexes.Add(r => r.Field<string>("City"));

			Assert.Equal(new[] { 0, 3, 6, 9 }, Ids(byCity.Find("Paris")));
			// The query calls AsIndexed again on the same table; the assertion after it checks
			// that indexed still lists a single index.
			var query = from r in table.AsIndexed() where r.IndexedField<string>("City") == "Paris" select r;
			Assert.Equal(new[] { 0, 3, 6, 9 }, Ids(query));
			Assert.Single(indexed.Indexes);

			var paris = table.AsLive().Where(r => r.Field<string>("City") == "Paris");
			// Three changes follow: id 12 joins Paris, id 0 (Paris) is deleted and id 1 moves from
			// Rome to Paris, so both the view and the index give 1, 3, 6, 9, 12.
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
			// The indexed query is read and dropped before row 12 is added to Oslo; the live view
			// made afterwards must still see row 12 move to Rome, giving 1, 4, 7, 10, 12.
			unwatched.AsIndexed().Where(r => r.Field<string>("City") == "Rome").ToList();
			unwatched.Rows.Add(12, "P12", "Oslo");
			var rome = unwatched.AsLive().Where(r => r.Field<string>("City") == "Rome");
			rome.ToList();
			unwatched.Rows[12]["City"] = "Rome";
			Assert.Equal(new[] { 1, 4, 7, 10, 12 }, Ids(rome));

			// A DataView source takes a delete made while a new row is pending, and the new row on EndEdit.
			var view = new DataView(People());
			var rows = ((IBindingList)view).ToIndexed<DataRowView>();
			// AddNew leaves row 100 pending; deleting view row 0 removes id 0 at once, while the
			// pending row shows up only after EndEdit.
			var pending = view.AddNew();
			pending["Id"] = 100;
			view.Delete(0);
			Assert.Equal(Enumerable.Range(1, 11), Ids(rows.Select(r => r.Row)));
			pending.EndEdit();
			Assert.Equal(Enumerable.Range(1, 11).Concat(new[] { 100 }), Ids(rows.Select(r => r.Row)));

			// Views read no deleted or removed row: a GroupBy after a delete, a Where after a change
			// and delete of a row, a Join after a change of a row whose partner goes.
			foreach (var remove in new[] { false, true })
			{
				// Each pass runs once with DataRow.Delete and once with Rows.Remove. Both views
				// are read first so they hold results before the changes. Dropping E5 leaves Dev
				// with one row, and editing E4 then dropping it leaves Sales with E1 only.
				var staff = Staff();
				Action<DataRow> drop = r => { if (remove) staff.Rows.Remove(r); else r.Delete(); };
				var groups = staff.AsLive().GroupBy(r => r.Field<string>("Dept")).Select(g => g.Key + ":" + g.Count());
				var sales = staff.AsLive().Where(r => r.Field<string>("Dept") == "Sales").Select(r => r.Field<string>("Name"));
				sales.ToList();
				groups.ToList();
				drop(staff.Rows[5]);
				Assert.Equal(new[] { "Dev:1", "Ops:2", "Sales:2" }, Sorted(groups));
				staff.Rows[4]["Pay"] = 1200;
				drop(staff.Rows[4]);
				Assert.Equal(new[] { "E1" }, sales);
			}
			var removed = Staff();
			// E2 is edited, then E5, its only Dev partner, is removed; Dev keeps the single pair
			// E2-E2, so 12 pairs become 9.
			var pairs = Pairs(removed);
			pairs.ToList();
			removed.Rows[2]["Pay"] = 1010;
			removed.Rows.Remove(removed.Rows[5]);
			Assert.Equal(new[] { "E0-E0", "E0-E3", "E1-E1", "E1-E4", "E2-E2", "E3-E0", "E3-E3", "E4-E1", "E4-E4" }, Sorted(pairs));

			// RejectChanges rolls back a change of a row whose new partner it drops.
			var rejected = Staff();
			// E3 is edited and N0 joins Ops, which adds pairs with E0 and the edited E3. Reads
			// between the steps make the view take in each one before RejectChanges drops N0 and
			// restores E3, so the pairs must go back to the first 12.
			pairs = Pairs(rejected);
			var firstPairs = Sorted(pairs);
			rejected.Rows[3]["Pay"] = 1111;
			pairs.ToList();
			rejected.Rows.Add("N0", "Ops", 1020);
			pairs.ToList();
			rejected.RejectChanges();
			Assert.Equal(firstPairs, Sorted(pairs));

			// A cancelled edit leaves indexes and views on the values before the edit.
			var edited = Staff();
			// E5 starts in Dev; inside BeginEdit it gets a new Pay and moves to Ops, and the view
			// is read while the edit is still open.
			var byDept = edited.AsIndexed().Indexes.Add(r => r.Field<string>("Dept"));
			var ops = edited.AsLive().Where(r => r.Field<string>("Dept") == "Ops").Select(r => r.Field<string>("Name"));
			var e5 = edited.Rows[5];
			ops.ToList();
			e5.BeginEdit();
			e5["Pay"] = 1030;
			e5["Dept"] = "Ops";
			ops.ToList();
			e5.CancelEdit();
			Assert.Equal(new[] { "E2", "E5" }, Names(byDept.Find("Dev")));
			Assert.Equal(new[] { "E0", "E3" }, Names(byDept.Find("Ops")));
			Assert.Equal(new[] { "E2", "E5" }, Names(from r in edited.AsIndexed() where r.IndexedField<string>("Dept") == "Dev" select r));
			Assert.Equal(new[] { "E0", "E3" }, Sorted(ops));

			// Views read no row whose removal is pending: a change then a delete (A) or a remove (B) of a
			// row, a key change with a row removed in the same batch (C) or by RejectChanges (D).
			Func<DataTable> four = () =>
			{
				var s = Staff();
				s.Clear();
				s.Rows.Add("Ann", "Ops", 10);
				s.Rows.Add("Bob", "Dev", 20);
				s.Rows.Add("Cid", "Ops", 30);
				s.Rows.Add("Dee", "Dev", 40);
				s.AcceptChanges();
				return s;
			};
			// A changes Bob's Pay, then deletes him. B moves Bob to Ops, then removes him. C
			// removes Cid, then moves Bob to Ops. D moves Ann to Dev, adds Eve and rolls both back
			// with RejectChanges; only D calls the read callback between its steps.
			var sequences = new Action<DataTable, Action>[]
			{
				(s, read) => { s.Rows[1]["Pay"] = 25; s.Rows[1].Delete(); },
				(s, read) => { s.Rows[1]["Dept"] = "Ops"; s.Rows.Remove(s.Rows[1]); },
				(s, read) => { s.Rows.Remove(s.Rows[2]); s.Rows[1]["Dept"] = "Ops"; },
				(s, read) => { s.Rows[0]["Dept"] = "Dev"; read(); s.Rows.Add("Eve", "Ops", 50); read(); s.RejectChanges(); },
			};
			// Joins name, pay and department into one string, e.g. Ann10Ops, so a single
			// comparison covers all three fields.
			System.Linq.Expressions.Expression<Func<DataRow, string>> text = r => r.Field<string>("Name") + r.Field<int>("Pay") + r.Field<string>("Dept");
			Func<IEnumerable<string>, Func<string>> list = v => () => string.Join(",", Sorted(v));
			Func<C1.LiveLinq.LiveViews.View<DataRow>, Func<string>> join = l => list(l.Join(l, a => a.Field<string>("Dept"), b => b.Field<string>("Dept"), (a, b) => a.Field<string>("Name") + "-" + b.Field<string>("Name")));
			Func<C1.LiveLinq.LiveViews.View<DataRow>, Func<string>> union = l => list(l.Where(r => r.Field<int>("Pay") > 15).Union(l.Where(r => r.Field<string>("Dept") == "Ops")).Select(r => r.Field<string>("Name")));
			// Each case names the sequences it runs under, a view builder and the text expected
			// after them. After A or B Bob is gone: Pay sums to 10 + 30 + 40 = 80, the minimum is
			// 10, and both departments total 40. After C Ops holds Ann and Bob and Dev holds only
			// Dee. After D the four original rows are back, so union gives all four names (Pay
			// over 15: Bob, Cid, Dee; Ops: Ann, Cid).
			var cases = new (string Sequences, Func<C1.LiveLinq.LiveViews.View<DataRow>, Func<string>> View, string Right)[]
			{
				("AB", l => list(l.Select(text)), "Ann10Ops,Cid30Ops,Dee40Dev"),
				("AB", l => { var v = l.OrderBy(r => r.Field<int>("Pay")).Select(text); return () => string.Join(",", v); }, "Ann10Ops,Cid30Ops,Dee40Dev"),
				("AB", l => { var v = l.LiveSum(r => r.Field<int>("Pay")); return () => v.Value.ToString(); }, "80"),
				("AB", l => { var v = l.LiveMin(r => r.Field<int>("Pay")); return () => v.Value.ToString(); }, "10"),
				("AB", l => list(l.GroupBy(r => r.Field<string>("Dept"), r => r.Field<int>("Pay")).Select(g => g.Key + ":" + g.Sum())), "Dev:40,Ops:40"),
				("AB", l => list(l.Select(r => r.Field<string>("Dept")).Distinct()), "Dev,Ops"),
				("C", join, "Ann-Ann,Ann-Bob,Bob-Ann,Bob-Bob,Dee-Dee"),
				("D", join, "Ann-Ann,Ann-Cid,Bob-Bob,Bob-Dee,Cid-Ann,Cid-Cid,Dee-Bob,Dee-Dee"),
				("C", union, "Ann,Bob,Dee"),
				("D", union, "Ann,Bob,Cid,Dee"),
			};
			foreach (var c in cases)
				foreach (var q in c.Sequences)
				{
					var s = four();
					var read = c.View(s.AsLive());
					// Reading once before the changes means the view already holds results when
					// the changes arrive.
					read();
					// q - 'A' turns the letters A to D into indexes 0 to 3 of sequences.
					sequences[q - 'A'](s, () => read());
					Assert.Equal(c.Right, read());
				}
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

			// BeginUpdate nests: the inner EndUpdate leaves the batch open, so the added row and
			// the edited name raise nothing until the outer EndUpdate.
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
			// Renamed because the DataSet already holds a table named People and table names in a
			// DataSet must differ.
			other.TableName = "Others";
			dataSet.Tables.Add(other);
			dataSet.BeginUpdate();
			((IObservableSource<DataRow>)other.AsIndexed()).Changed += (s, e) => changes.Add(e.ChangeType);
			// This batch carries no change; the assertion below shows it raised nothing, since
			// changes still holds only the first Reset.
			dataSet.EndUpdate();
			dataSet.BeginUpdate();
			other.Rows.Add(12, "P12", "Paris");
			other.Rows[0]["Name"] = "X";
			Assert.Single(changes);
			// The second batch, with an add and an edit, also ends in a single Reset.
			dataSet.EndUpdate();
			Assert.Equal(new[] { SourceChangeType.Reset, SourceChangeType.Reset }, changes.ToArray());
		}

		[Fact]
		public void AColumnTheTableLacksFailsWithColumnNotFound()
		{
			var table = People();

			// The view listens along the path r.Field("Nope").Length, whose first step is looked up by name.
			var e = Assert.Throws<ArgumentException>(() => table.AsLive().Where(r => r.Field<string>("Nope").Length > 1).Count());
			// The message names both the missing column and the table.
			Assert.Equal("Column Nope was not found in table People.", e.Message);
		}

		/// <summary>
		/// A typed row whose City property reads and writes the City column by name.
		/// </summary>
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

			/// <summary>
			/// Overriding NewRowFromBuilder and GetRowType makes the table create PersonRow
			/// instances for its rows.
			/// </summary>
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
				// City is the only column, so Rows.Add(city) gives rows 0 Paris, 1 Rome and 2
				// Oslo.
				table.Rows.Add(city);
			}

			var indexed = table.AsIndexed();
			// AsIndexed on a typed table yields an IndexedDataTable<PersonRow>, as the assertion
			// below checks, so the key selector can use r.City directly.
			var byCity = indexed.Indexes.Add(r => r.City);
			((PersonRow)table.Rows[1]).City = "Paris";

			Assert.IsType<IndexedDataTable<PersonRow>>(indexed);
			// Row 1 moved to Paris after the index was made, so Find gives rows 0 and 1, ordered
			// here by position in the table.
			Assert.Equal(new[] { table.Rows[0], table.Rows[1] }, byCity.Find("Paris").Cast<DataRow>().OrderBy(r => table.Rows.IndexOf(r)));
		}
	}
}
