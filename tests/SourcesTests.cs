/*
 * Checks the wrappers and adapters that turn a BindingList or an ObservableCollection into a
 * source raising Changed notices and answering index lookups. Record subscribes to a wrapper's
 * Changed and writes each notice as "Type:Item@Ordinal"; Person.ToString gives the name, so a
 * notice without an item prints an empty name. FollowsEdits runs one fixed sequence of edits on
 * either list type and checks the wrapper's items, its notices and an index on City. The other
 * tests cover a silent BindingList add caught up by a reset, an ObservableCollection move, edits
 * made through the wrapper itself, and the ordinals the two adapter kinds report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Collections.Adapters;
using C1.LiveLinq.LiveViews;
using C1.WPF.LiveLinq;
using Xunit;

namespace ObservableLinq.Tests
{
	public class SourcesTests
	{
		/// <summary>
		/// Only City raises PropertyChanged; a change of Name sends no notice.
		/// </summary>
		public class Person : INotifyPropertyChanged
		{
			private string city;

			public string Name { get; set; }

			public string City
			{
				get { return city; }
				set
				{
					city = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("City"));
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public override string ToString()
			{
				return Name;
			}
		}

		/// <summary>
		/// Ann and Cid live in Paris, Bob in Rome, Dan in Oslo.
		/// </summary>
		private static Person[] People()
		{
			return new[]
			{
				new Person { Name = "Ann", City = "Paris" },
				new Person { Name = "Bob", City = "Rome" },
				new Person { Name = "Cid", City = "Paris" },
				new Person { Name = "Dan", City = "Oslo" },
			};
		}

		private static string Names(IEnumerable<Person> people)
		{
			return string.Join(",", people.Select(p => p.Name).OrderBy(n => n));
		}

		private static List<string> Record(IndexedCollection<Person> wrapper)
		{
			var changes = new List<string>();
			wrapper.Changed += (s, e) => changes.Add(e.ChangeType + ":" + e.Item + "@" + e.Ordinal);
			return changes;
		}

		/// <summary>
		/// The same edits on the wrapped list, whichever list it is: the wrapper's items, its Changed
		/// notices and the index's answers follow each of them.
		/// </summary>
		private static void FollowsEdits(IList<Person> source, IndexedCollection<Person> wrapper)
		{
			// The index is added before the edits, so its answers after them show that it was kept
			// up to date.
			var byCity = wrapper.Indexes.Add(p => p.City);
			Assert.Equal("Ann,Cid", Names(byCity.Find("Paris")));
			var changes = Record(wrapper);

			var eve = new Person { Name = "Eve", City = "Paris" };
			// Traced from Ann, Bob, Cid, Dan: adding Eve gives ordinal 4; RemoveAt(0) drops Ann at
			// 0.
			source.Add(eve);
			source.RemoveAt(0);
			var fay = new Person { Name = "Fay", City = "Rome" };
			// Replacing Bob at 0 with Fay is reported as a Remove of Bob followed by an Add of
			// Fay, both at 0.
			source[0] = fay;
			// source[2] is now Dan; his City edit is reported as Modify with ordinal -1, and moves
			// him from the Oslo key to Paris.
			source[2].City = "Paris";

			Assert.Equal(source.ToArray(), wrapper.ToArray());
			Assert.Equal(new[] { "Add:Eve@4", "Remove:Ann@0", "Remove:Bob@0", "Add:Fay@0", "Modify:Dan@-1" }, changes);
			Assert.Equal("Cid,Dan,Eve", Names(byCity.Find("Paris")));
			Assert.Equal("Fay", Names(byCity.Find("Rome")));

			// Clear is reported as one Reset with no item and ordinal -1, after which both the
			// wrapper and the index are empty.
			source.Clear();
			Assert.Empty(wrapper);
			Assert.Equal("Reset:@-1", changes.Last());
			Assert.Empty(byCity.Find("Paris"));
		}

		[Fact]
		public void ToIndexedWrapsBindingListsAndObservableCollections()
		{
			var bindingList = new BindingList<Person>(People().ToList());
			FollowsEdits(bindingList, bindingList.ToIndexed());

			var observable = new ObservableCollection<Person>(People());
			FollowsEdits(observable, observable.ToIndexed());
		}

		[Fact]
		public void BindingListResetIsCaughtUpWith()
		{
			var source = new BindingList<Person>(People().ToList());
			var wrapper = source.ToIndexed();
			var changes = Record(wrapper);

			// With events switched off, Eve's add raises no ListChanged, so the wrapper misses it
			// until ResetBindings raises a reset.
			source.RaiseListChangedEvents = false;
			source.Add(new Person { Name = "Eve", City = "Oslo" });
			source.RaiseListChangedEvents = true;
			source.ResetBindings();

			Assert.Equal(source.ToArray(), wrapper.ToArray());
			Assert.Contains("Reset:@-1", changes);

			// Items are still watched after the reset.
			changes.Clear();
			// Eve came in only through the reset, so a Modify for her shows her PropertyChanged is
			// subscribed too.
			source[4].City = "Rome";
			Assert.Equal(new[] { "Modify:Eve@-1" }, changes);
		}

		[Fact]
		public void ObservableCollectionMoveIsRemoveThenAdd()
		{
			var source = new ObservableCollection<Person>(People());
			var wrapper = source.ToIndexed();
			var changes = Record(wrapper);

			// Moving Ann from 0 to 2 gives Bob, Cid, Ann, Dan and is reported as two notices, not
			// a single move.
			source.Move(0, 2);

			Assert.Equal(source.ToArray(), wrapper.ToArray());
			Assert.Equal(new[] { "Remove:Ann@0", "Add:Ann@2" }, changes);
		}

		[Fact]
		public void IndexedObservableCollectionRaisesCollectionChangedForItsOwnEdits()
		{
			var source = new ObservableCollection<Person>(People());
			var wrapper = new IndexedObservableCollection<Person>(source);
			var actions = new List<string>();
			// Writes each CollectionChanged as the action and its index, the old index for a
			// Remove and the new one otherwise.
			wrapper.CollectionChanged += (s, e) => actions.Add(e.Action + "@" + (e.Action == NotifyCollectionChangedAction.Remove ? e.OldStartingIndex : e.NewStartingIndex));

			var eve = new Person { Name = "Eve", City = "Oslo" };
			wrapper.Add(eve);
			// source[1] is Bob, so the removal reported is at index 1, after Eve was added at 4.
			wrapper.Remove(source[1]);

			// The edits went to the source, which the wrapper follows.
			Assert.Equal(new[] { "Ann", "Cid", "Dan", "Eve" }, source.Select(p => p.Name));
			Assert.Equal(source.ToArray(), wrapper.ToArray());
			Assert.Equal(new[] { "Add@4", "Remove@1" }, actions);
		}

		[Fact]
		public void ObservableAdaptersReportReplaceResetAndOrdinals()
		{
			var source = new ObservableCollection<Person>(People());
			var adapter = new NotifyCollectionChangedToObservableAdapter<Person>(source, null);
			var changes = new List<string>();
			adapter.Changed += (s, e) => changes.Add(e.ChangeType + ":" + e.Item + "@" + e.Ordinal);

			// Replacing Bob at 1 comes out as a Remove and an Add at the same ordinal.
			source[1] = new Person { Name = "Eve", City = "Oslo" };
			source[3].City = "Rome";
			// Before this call Dan's Modify has ordinal -1; after it the same kind of edit reports
			// his position, 3.
			adapter.EnableItemOrdinals();
			source[3].City = "Paris";
			source.Clear();
			source.Add(new Person { Name = "Fay" });

			// After Clear the adapter holds only Fay, added at ordinal 0.
			Assert.Equal(new[] { "Remove:Bob@1", "Add:Eve@1", "Modify:Dan@-1", "Modify:Dan@3", "Reset:@-1", "Add:Fay@0" }, changes);
			Assert.Equal(new[] { "Fay" }, adapter.Select(p => p.Name));

			// The plain adapter reports no ordinal for a Modify, and a move as a remove and an add.
			var plain = new ObservableAdapter<Person>(source, null);
			var plainChanges = new List<string>();
			plain.Changed += (s, e) => plainChanges.Add(e.ChangeType + ":" + e.Item + "@" + e.Ordinal);
			// A preserved-order view over the same collection, read once with ToList so it is
			// built before the edits below.
			var names = source.AsLive(ViewOrder.Preserved).Select(p => p.Name);
			names.ToList();
			source.Add(new Person { Name = "Gus" });
			// After Gus is added the list is Fay, Gus; moving index 1 to 0 gives Gus, Fay.
			source.Move(1, 0);
			source[0].City = "Oslo";
			// The plain adapter was created after Fay was added, so its first notice is Gus's add
			// at 1.
			Assert.Equal(new[] { "Add:Gus@1", "Remove:Gus@1", "Add:Gus@0", "Modify:Gus@-1" }, plainChanges);
			Assert.Equal(new[] { "Gus", "Fay" }, names);
		}
	}
}
