/*
 * Checks that edits made through live views over an IndexedCollection, whether filtered, sorted,
 * projected or joined, are written back into the source, and that the view then shows what its
 * filter and order say. Each test starts from the four people People() builds, but the steps
 * inside one test build on each other: a later assertion expects the names left by earlier edits.
 * Edits enter through IEditableCollectionView, IBindingList with ICancelAddNew, IList, ViewRow
 * indexers or property descriptors. Further tests cover which side of a join takes writes, what
 * reading rows posts to the synchronization context, and how a view's transaction wraps an edit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.LiveViews;
using Xunit;

namespace ObservableLinq.Tests
{
    public class EditingTests
    {
        /// <summary>
        /// Raises PropertyChanged for Name and Age but not for CityId, which the tests only read as
        /// a join key.
        /// </summary>
        public class Person : INotifyPropertyChanged
        {
            string name;
            int age;

            public string Name { get { return name; } set { name = value; OnChanged("Name"); } }
            public int Age { get { return age; } set { age = value; OnChanged("Age"); } }
            public int CityId { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            void OnChanged(string property)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Has no change notification and is only read here, as the other side of joins.
        /// </summary>
        public class City
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Each Scope call adds one to Opened, and disposing the returned object adds one to
        /// Closed, so after one edit both read 1 only if that edit opened one scope and closed it.
        /// </summary>
        class CountingTransaction : ITransaction
        {
            public int Opened, Closed;

            public IDisposable Scope()
            {
                Opened++;
                return C1.LiveLinq.Utils.Disposable.Create(() => Closed++);
            }
        }

        /// <summary>
        /// Returns a fresh collection: Ann 25, Bob 35, Cid 45, Dan 55, the first two in city 1 and
        /// the last two in city 2. A filter of Age &gt; 30 keeps Bob, Cid and Dan.
        /// </summary>
        static IndexedCollection<Person> People()
        {
            var people = new IndexedCollection<Person>();
            people.Add(new Person { Name = "Ann", Age = 25, CityId = 1 });
            people.Add(new Person { Name = "Bob", Age = 35, CityId = 1 });
            people.Add(new Person { Name = "Cid", Age = 45, CityId = 2 });
            people.Add(new Person { Name = "Dan", Age = 55, CityId = 2 });
            return people;
        }

        [Fact]
        public void EditsThroughWhereAndSelectViewsReachTheSource()
        {
            var people = People();
            var view = people.AsLive().Where(p => p.Age > 30);
            var editable = (IEditableCollectionView)view;

            // Bob is deleted from the source, leaving Ann, Cid and Dan.
            editable.Remove(people[1]);
            // An item the view has not taken in yet is not mistaken for the new one.
            people.Add(new Person { Name = "Hal", Age = 70 });
            // Hal was added straight to the source just before; cancelling this pending item must
            // leave Hal in place, which the final name list checks.
            editable.AddNew();
            editable.CancelNew();
            // A committed item takes its sorted place.
            var sorted = (ICollectionView)view;
            sorted.CollectionChanged += delegate { };
            sorted.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));
            // Eve, 60, is committed after the descending Name sort is set, so once Cid is renamed
            // the sorted view must read Hal, Eve, Dan, Carl.
            var eve = (Person)editable.AddNew();
            eve.Name = "Eve";
            eve.Age = 60;
            editable.CommitNew();
            // The rename goes through the row's indexer and lands on the source Person.
            view.Rows.Cast<ViewRow>().First(r => (string)r["Name"] == "Cid")["Name"] = "Carl";

            // The source keeps insertion order: Bob gone, Hal and Eve appended, Cid renamed.
            Assert.Equal(new[] { "Ann", "Carl", "Dan", "Hal", "Eve" }, people.Select(p => p.Name));
            Assert.Equal(new[] { "Carl", "Dan", "Eve", "Hal" }, view.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(people.Where(p => p.Age > 30).OrderByDescending(p => p.Name), sorted.Cast<Person>());

            // Clear on a filtered view deletes only its own items.
            ((IList)people.AsLive().Where(p => p.Age > 50)).Clear();
            // Dan 55, Hal 70 and Eve 60 passed the Age > 50 filter and are gone; Ann 25 and Carl
            // 45 stay.
            Assert.Equal(new[] { "Ann", "Carl" }, people.Select(p => p.Name));

            // An anonymous-type projection is edited through its dynamic view.
            var names = people.AsLive().Select(p => new { p.Name, p.Age }).AsDynamic();
            var name = ((ITypedList)names).GetItemProperties(null)["Name"];
            // The descriptor found by name reads the projected value, and setting it writes
            // through to the source person the item came from.
            name.SetValue(names.First(item => (string)name.GetValue(item) == "Ann"), "Anna");
            Assert.Equal("Anna", people[0].Name);

            // A second RemoveAt before the view is read removes the row then at 0, on each view.
            var shapes = new Func<View<Person>, View<Person>>[] { v => v.Where(p => p.Age > 30), v => v.OrderBy(p => -p.Age),
                v => v.OrderBy(p => -p.Age).Where(p => p.Age > 30), v => v.Where(p => p.Age > 30).OrderBy(p => -p.Age) };
            // For each shape, read directly and through IListSource.GetList, kept is computed
            // before any removal as the source minus the view's first two rows. With Where(Age >
            // 30) those are Bob and Cid, leaving Ann and Dan; with OrderBy(-Age) they are Dan and
            // Cid, leaving Ann and Bob.
            foreach (var shape in shapes)
                foreach (var bound in new[] { false, true })
                {
                    // A new collection for each run, since every run removes two people.
                    var some = People();
                    var shaped = shape(some.AsLive(ViewOrder.Preserved));
                    var list = bound ? ((IListSource)shaped).GetList() : shaped;
                    var kept = some.Except(shaped.Take(2)).ToList();
                    list.RemoveAt(0);
                    list.RemoveAt(0);
                    Assert.Equal(kept, some);
                }

            // Removing a row after the source gained an item the view has not taken in removes that row.
            var more = People();
            var older = more.AsLive(ViewOrder.Preserved).Where(p => p.Age > 30);
            // The row is taken before Kai is inserted, so the view has not seen Kai when Bob's row
            // is removed.
            var bob = older.Rows[0];
            more.Insert(0, new Person { Name = "Kai", Age = 80 });
            older.Rows.Remove(bob);
            Assert.Equal(new[] { "Kai", "Ann", "Cid", "Dan" }, more.Select(p => p.Name));

            // AsNonUpdatable keeps a view out of a join's writes: the same edit through it is refused.
            var cities = new IndexedCollection<City> { new City { Id = 1, Name = "Rome" }, new City { Id = 2, Name = "Oslo" } };
            // The people side is marked updatable and then non-updatable; the assertions show its
            // Name column read-only, the write refused, and Ann still named Anna from the edit
            // above.
            var join = people.AsLive().AsUpdatable().AsNonUpdatable()
                .Join(cities.AsLive().AsUpdatable(), p => p.CityId, c => c.Id, (p, c) => new { p.Name, City = c.Name }).AsDynamic();
            Assert.True(((ITypedList)join).GetItemProperties(null)["Name"].IsReadOnly);
            Assert.Throws<InvalidOperationException>(() => join.Rows[0]["Name"] = "Ada");
            Assert.Equal("Anna", people[0].Name);
        }

        [Fact]
        public void ANewRowStaysInTheViewUntilCommittedThenFollowsTheFilter()
        {
            var people = People();
            var view = people.AsLive(ViewOrder.Preserved).Where(p => p.Age > 30);
            // The list is the IBindingList from IListSource; AddNew on it returns a ViewRow whose
            // columns are set by name.
            var list = (IBindingList)((IListSource)view).GetList();

            // Kim, 10, fails Age > 30 yet is listed while pending; once EndNew commits her she is
            // in the source but in neither the view nor its list.
            var kim = (ViewRow)list.AddNew();
            kim["Name"] = "Kim";
            kim["Age"] = 10;
            Assert.Contains(kim, list.Cast<ViewRow>());
            ((ICancelAddNew)list).EndNew(list.IndexOf(kim));

            Assert.Contains(people, p => p.Name == "Kim");
            Assert.DoesNotContain(view, p => p.Name == "Kim");
            Assert.DoesNotContain(kim, list.Cast<ViewRow>());

            // A committed row that passes the filter is in the view once, in source order.
            var eve = (ViewRow)list.AddNew();
            // Eve, 50, is appended to the source, so the view reads Bob, Cid, Dan, Eve with Eve
            // once.
            eve["Name"] = "Eve";
            eve["Age"] = 50;
            ((ICancelAddNew)list).EndNew(list.IndexOf(eve));
            Assert.Equal(people.Where(p => p.Age > 30), view);

            // On sorted views a new row that its sort key moves is read at its place, CancelNew
            // removes it, and once committed it leaves the filter like any other row.
            var live = people.AsLive(ViewOrder.Preserved);
            // Each tuple pairs a sorted shape with the age bound its expected list filters on; the
            // unfiltered OrderBy gets 0, which every age here is above.
            foreach (var shape in new[] { Tuple.Create((View<Person>)live.OrderBy(p => p.Age), 0),
                Tuple.Create(live.OrderBy(p => p.Age).Where(p => p.Age > 30), 30), Tuple.Create((View<Person>)live.Where(p => p.Age > 30).OrderBy(p => p.Age), 30) })
            {
                var sorted = shape.Item1;
                var sortedList = (IBindingList)((IListSource)sorted).GetList();
                var ida = (ViewRow)sortedList.AddNew();
                ida["Name"] = "Ida";
                ida["Age"] = 40;
                // Ida is still pending, yet the expected list is built from the source, so she is
                // already in the source and read at age 40 in the sorted view.
                Assert.Equal(people.Where(p => p.Age > shape.Item2).OrderBy(p => p.Age), sorted);
                ((ICancelAddNew)sortedList).CancelNew(sortedList.IndexOf(ida));
                // CancelNew takes Ida back out of the source.
                Assert.DoesNotContain(people, p => p.Name == "Ida");

                var jon = (ViewRow)sortedList.AddNew();
                jon["Name"] = "Jon";
                jon["Age"] = 60;
                ((ICancelAddNew)sortedList).EndNew(sortedList.IndexOf(jon));
                // Jon is edited in the source after commit; at 28 he falls below the filter in
                // both filtered shapes and moves between Ann 25 and Bob 35 in the unfiltered one.
                people.Single(p => p.Name == "Jon").Age = 28;
                Assert.Equal(people.Where(p => p.Age > shape.Item2).OrderBy(p => p.Age), sorted);
                // Jon is removed so the next shape starts from the same people.
                people.Remove(people.Single(p => p.Name == "Jon"));
            }
            // It leaves the filter also where its sort key change does not move it.
            foreach (var older in people.Where(p => p.Age > 30).ToList())
                people.Remove(older);
            // After the removals only Ann 25 and Kim 10 remain, so this view starts empty.
            var filtered = (IBindingList)((IListSource)live.OrderBy(p => p.Age).Where(p => p.Age > 30)).GetList();
            var liz = (ViewRow)filtered.AddNew();
            liz["Age"] = 60;
            ((ICancelAddNew)filtered).EndNew(filtered.IndexOf(liz));
            // In age order Liz stays after Kim 10 and Ann 25 whether she is 60 or 28, so only the
            // filter takes her out.
            liz["Age"] = 28;
            Assert.Empty(filtered);
        }

        [Fact]
        public void RowsOfAnAnonymousProjectionAreReadThroughItsDynamicView()
        {
            // Posted callbacks are captured instead of run; the previous context is restored in
            // finally so later code on this thread does not inherit it.
            var context = new CapturingContext();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var view = People().AsLive().Select(p => new { p.Name, p.Age });
                // Counting the rows of the plain anonymous projection posts exactly one callback,
                // and running that callback throws InvalidOperationException.
                Assert.Equal(4, view.Rows.Count);
                Assert.Throws<InvalidOperationException>(() => Assert.Single(context.Posted)());

                context.Posted.Clear();
                // The same count through the dynamic view posts nothing.
                Assert.Equal(4, view.AsDynamic().Rows.Count);
                Assert.Empty(context.Posted);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Only Post is overridden: each callback is wrapped with its state and stored in Posted
        /// rather than run by the context.
        /// </summary>
        class CapturingContext : SynchronizationContext
        {
            public readonly List<Action> Posted = new List<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                Posted.Add(() => callback(state));
            }
        }

        [Fact]
        public void AJoinWritesToItsUpdatableSideOnly()
        {
            var people = People();
            var cities = new IndexedCollection<City>();
            cities.Add(new City { Id = 1, Name = "Rome" });
            cities.Add(new City { Id = 2, Name = "Oslo" });

            // A join whose two sides are both updatable is refused as soon as it is built.
            Assert.Throws<InvalidOperationException>(() =>
                people.AsLive().AsUpdatable().Join(cities.AsLive().AsUpdatable(), p => p.CityId, c => c.Id, (p, c) => new { p.Name, City = c.Name }));

            var join = people.AsLive().AsUpdatable().Join(cities.AsLive().AsUpdatable().AsNonUpdatable(), p => p.CityId, c => c.Id, (p, c) => new { p.Name, City = c.Name });
            // Cid, in city 2, is joined to Oslo.
            var row = join.RootOp.AsRowSequence().First(r => (string)r["Name"] == "Cid");

            // Name writes through to the people side; City has no update target, so the write
            // throws and Oslo stays.
            row["Name"] = "Cyd";
            Assert.Equal("Cyd", people[2].Name);
            var refused = Assert.Throws<InvalidOperationException>(() => row["City"] = "Bern");
            Assert.StartsWith("Row doesn't have an update target", refused.Message);
            Assert.Equal("Oslo", cities[1].Name);
        }

        [Fact]
        public void EditsOfAViewWithATransactionRunInItsScope()
        {
            var people = People();
            var view = people.AsLive().Select(p => new { p.Name, p.Age }).AsDynamic();
            var transaction = new CountingTransaction();

            // A transaction cannot be set on a Where view; the dynamic projection below accepts
            // one.
            Assert.Throws<InvalidOperationException>(() => people.AsLive().Where(p => p.Age > 30).SetTransaction(transaction));

            view.SetTransaction(transaction);
            view.Rows.Cast<ViewRow>().First(r => (string)r["Name"] == "Bob")["Name"] = "Bert";

            Assert.Same(transaction, view.Transaction);
            Assert.Equal("Bert", people[1].Name);
            // One edit of one row opened and closed exactly one scope.
            Assert.Equal(1, transaction.Opened);
            Assert.Equal(1, transaction.Closed);
        }
    }
}
