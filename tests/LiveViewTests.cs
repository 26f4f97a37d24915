/*
 * Checks that live views built with AsLive keep matching what plain LINQ over the source's current
 * items returns, through adds, removes, property edits and key changes that reorder rows. Person
 * raises PropertyChanged from both setters, so an edit to a person reaches the views built over
 * the collection holding it. Items reads a view twice, through its indexer and by enumeration, and
 * checks that the two agree before its result is compared with LINQ. Later tests cover deferred
 * maintenance, the rule that deferred mode and Changed listeners cannot be combined, and sources
 * other than IndexedCollection, among them XML parents and an item held twice.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;
using C1.WPF.LiveLinq;
using Xunit;

namespace ObservableLinq.Tests
{
    public class LiveViewTests
    {
        /// <summary>
        /// Each setter stores the value and then raises PropertyChanged with the property's name;
        /// during the object initializers in People nobody is subscribed yet, so those raises reach
        /// no handler.
        /// </summary>
        public class Person : INotifyPropertyChanged
        {
            private int _age;
            private string _name;

            public string Name
            {
                get { return _name; }
                set { _name = value; Raise(nameof(Name)); }
            }

            public int Age
            {
                get { return _age; }
                set { _age = value; Raise(nameof(Age)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Four people whose ages sort as Ann 28, Cid 33, Dan 45, Bea 51; three of them (Dan, Cid,
        /// Bea) are older than 30.
        /// </summary>
        private static IndexedCollection<Person> People()
        {
            return new IndexedCollection<Person>
            {
                new Person { Name = "Dan", Age = 45 },
                new Person { Name = "Ann", Age = 28 },
                new Person { Name = "Cid", Age = 33 },
                new Person { Name = "Bea", Age = 51 },
            };
        }

        /// <summary>
        /// Indexes 0 to Count-1 and also enumerates, so a view whose indexer and enumerator
        /// disagree fails here rather than in the caller's comparison.
        /// </summary>
        private static List<T> Items<T>(View<T> view)
        {
            var byIndexer = Enumerable.Range(0, view.Count).Select(i => view[i]).ToList();
            Assert.Equal(byIndexer, view.ToList());
            return byIndexer;
        }

        [Fact]
        public void ViewsFollowAddRemoveAndChange()
        {
            var people = People();
            var live = people.AsLive();
            var where = live.Where(p => p.Age > 30);
            var select = live.Select(p => p.Name);
            var ordered = live.OrderBy(p => p.Name);
            var chain = live.Where(p => p.Age > 30).OrderBy(p => p.Name).Select(p => p.Name);
            var changed = new HashSet<string>();
            where.Changed += (s, e) => changed.Add("where");
            select.Changed += (s, e) => changed.Add("select");
            ordered.Changed += (s, e) => changed.Add("ordered");
            chain.Changed += (s, e) => changed.Add("chain");

            // Three kinds of edit in a row: Eve (39) joins, Dan leaves, and Ann's age moves from
            // 28 to 60, which carries her into the Age > 30 filter.
            people.Add(new Person { Name = "Eve", Age = 39 });
            people.Remove(people.First(p => p.Name == "Dan"));
            people.First(p => p.Name == "Ann").Age = 60;

            var now = people.ToList();
            // The Where and Select views promise no row order here, so both sides are sorted
            // before comparing; the OrderBy view and the chain are compared in their own order.
            Assert.Equal(now.Where(p => p.Age > 30).OrderBy(p => p.Name), Items(where).OrderBy(p => p.Name));
            Assert.Equal(now.Select(p => p.Name).OrderBy(n => n), Items(select).OrderBy(n => n));
            Assert.Equal(now.OrderBy(p => p.Name), Items(ordered));
            Assert.Equal(now.Where(p => p.Age > 30).OrderBy(p => p.Name).Select(p => p.Name), Items(chain));
            // Four distinct names means each of the four views raised Changed at least once.
            Assert.Equal(4, changed.Count);
        }

        [Fact]
        public void ItemLeavesAndReentersFilter()
        {
            var people = People();
            // ViewOrder.Preserved keeps the filtered rows in source order, which is why the result
            // below is compared with LINQ without sorting.
            var where = people.AsLive(ViewOrder.Preserved).Where(p => p.Age > 30);
            var cid = people.First(p => p.Name == "Cid");
            var seen = new List<SourceChangeType>();
            where.Changed += (s, e) => seen.Add(e.ChangeType);

            // 33 to 20 drops Cid out of Age > 30 (a Remove notice); 20 to 35 brings him back (an
            // Add notice).
            cid.Age = 20;
            Assert.DoesNotContain(cid, where);
            cid.Age = 35;
            Assert.Equal(people.ToList().Where(p => p.Age > 30), Items(where));
            Assert.Contains(SourceChangeType.Remove, seen);
            Assert.Contains(SourceChangeType.Add, seen);
        }

        [Fact]
        public void OrderKeyChangeMovesRow()
        {
            var people = People();
            var byAge = people.AsLive().OrderBy(p => p.Age);
            Assert.Equal(new[] { "Ann", "Cid", "Dan", "Bea" }, Items(byAge).Select(p => p.Name));

            // Raising Ann from 28 to 99 moves her from the first row to the last, past Bea's 51.
            people.First(p => p.Name == "Ann").Age = 99;
            Assert.Equal(new[] { "Cid", "Dan", "Bea", "Ann" }, Items(byAge).Select(p => p.Name));

            // Built after Ann's change, so it starts from ages 99, 51, 45, 33.
            var desc = people.AsLive().OrderByDescending(p => p.Age);
            Assert.Equal(new[] { "Ann", "Bea", "Dan", "Cid" }, Items(desc).Select(p => p.Name));
        }

        [Fact]
        public void OrderedViewsFollowAChangeThenARemove()
        {
            var people = People();
            var others = People();
            var live = people.AsLive();
            // Each case pairs a live view with the same query in plain LINQ: ordering before a
            // Select, ordering after a Select of strings such as "Ann28", and a join against a
            // second, independent set of people ordered by the first side's age.
            var cases = new (View<string> view, System.Func<List<Person>, IEnumerable<string>> linq)[]
            {
                (live.OrderBy(p => p.Age).Select(p => p.Name), now => now.OrderBy(p => p.Age).Select(p => p.Name)),
                (live.Select(p => p.Name + p.Age).OrderBy(s => s), now => now.Select(p => p.Name + p.Age).OrderBy(s => s)),
                (live.Join(others.AsLive(), p => p.Name, o => o.Name, (p, o) => new { p, o }).OrderBy(z => z.p.Age).Select(z => z.o.Name),
                    now => now.Join(others, p => p.Name, o => o.Name, (p, o) => new { p, o }).OrderBy(z => z.p.Age).Select(z => z.o.Name)),
            };
            // Reads each view once so they hold rows before the edits, and the change and removal
            // below must be folded into existing state.
            foreach (var c in cases) Items(c.view);

            // Ann is changed and then removed before the views are read again.
            var ann = people.First(p => p.Name == "Ann");
            ann.Age = 40;
            people.Remove(ann);
            // Ann is gone from people but still in others, so the join case must also drop her
            // pair.
            foreach (var c in cases) Assert.Equal(c.linq(people.ToList()), Items(c.view));
        }

        [Fact]
        public void DeferredViewChangesOnlyAtMaintain()
        {
            var people = People();
            var where = people.AsLive().Where(p => p.Age > 30);
            where.MaintenanceMode = ViewMaintenanceMode.Deferred;
            // 3 rows: Dan, Cid and Bea pass Age > 30.
            Assert.Equal(3, where.RootOp.Count);

            people.Add(new Person { Name = "Eve", Age = 39 });
            // Eve (39) would pass the filter, but in deferred mode the count stays at 3 until
            // Maintain is called.
            Assert.Equal(3, where.RootOp.Count);

            where.Maintain();
            Assert.Equal(4, where.RootOp.Count);
        }

        [Fact]
        public void DeferredModeAndListenersExcludeEachOther()
        {
            var people = People();
            var deferred = people.AsLive().Where(p => p.Age > 30);
            deferred.MaintenanceMode = ViewMaintenanceMode.Deferred;
            // Subscribing to Changed on a deferred view throws.
            Assert.Throws<System.InvalidOperationException>(() => deferred.Changed += (s, e) => { });

            var listened = people.AsLive().Where(p => p.Age > 30);
            listened.Changed += (s, e) => { };
            Assert.False(listened.DeferredMaintenance);
            // The reverse order also throws: a view with a Changed listener cannot be switched to
            // deferred mode.
            Assert.Throws<System.InvalidOperationException>(() => listened.MaintenanceMode = ViewMaintenanceMode.Deferred);
        }

        [Fact]
        public void AsLiveOverBindingListAndObservableCollection()
        {
            var list = new BindingList<Person>(People().ToList());
            var fromBindingList = list.AsLive().Where(p => p.Age > 30);
            // Eve is added after the view is built; the comparison sorts names because this view's
            // order is not asserted.
            list.Add(new Person { Name = "Eve", Age = 70 });
            Assert.Equal(list.Where(p => p.Age > 30).Select(p => p.Name).OrderBy(n => n), Items(fromBindingList).Select(p => p.Name).OrderBy(n => n));

            var collection = new ObservableCollection<Person>(People());
            var fromCollection = collection.AsLive(ViewOrder.Preserved).Where(p => p.Age > 30);
            // Removes Dan at position 0; with ViewOrder.Preserved the remaining matches must keep
            // the collection's order.
            collection.RemoveAt(0);
            Assert.Equal(collection.Where(p => p.Age > 30), Items(fromCollection));

            // A parent that left the collection no longer brings its new children into the view.
            var a = new XElement("a");
            var b = new XElement("b");
            var parents = new ObservableCollection<XElement>();
            var children = parents.AsLive().Elements();
            // Reads the view between the edits so each step is applied to a built view.
            Items(children);
            parents.Add(a);
            parents.Add(b);
            Items(children);
            parents.Remove(b);
            Items(children);
            // b has left parents, so its new child must not appear; only a's child does.
            b.Add(new XElement("k"));
            a.Add(new XElement("k"));
            Assert.Equal(a.Elements(), Items(children));

            // An item held twice: a change of it reaches both of its rows.
            var ann = new Person { Name = "Ann", Age = 3 };
            // Ann sits at positions 0 and 2, so one PropertyChanged from her has to update two
            // rows in each view.
            var twice = new ObservableCollection<Person> { ann, new Person { Name = "Bob", Age = 4 }, ann };
            // The same checks over three sources: an ObservableCollection with default and with
            // preserved order, and an IndexedCollection holding the same three items in the same
            // order.
            foreach (var live in new[] { twice.AsLive(), twice.AsLive(ViewOrder.Preserved), new IndexedCollection<Person> { ann, twice[1], ann }.AsLive() })
            {
                var select = live.Select(p => p.Name + p.Age);
                var where = live.Where(p => p.Age > 4);
                var ordered = live.OrderBy(p => p.Age);
                Items(select); Items(where); Items(ordered);
                // Age 5 puts both Ann rows into Age > 4 (Bob at 4 stays out) and after Bob in the
                // ordering; age 1 takes both out again and moves them ahead of Bob.
                foreach (var age in new[] { 5, 1 })
                {
                    ann.Age = age;
                    Assert.Equal(twice.Select(p => p.Name + p.Age).OrderBy(n => n), Items(select).OrderBy(n => n));
                    Assert.Equal(twice.Where(p => p.Age > 4), Items(where));
                    Assert.Equal(twice.OrderBy(p => p.Age), Items(ordered));
                }
            }
        }
    }
}
