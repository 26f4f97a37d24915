/*
 * Covers IndexedCollection change notices and update batching, a property-change listener over a
 * DataTable, and key indexes kept on a collection: exact and range lookups, prefix search, key
 * lists, joins and group joins, subindexes, index removal and item replacement. Most tests start
 * from People(), four people in three cities, and add indexes that must keep up as people are
 * added, removed or edited. One test drives thousands of random edits and compares the index with
 * a plain list; others cover duplicate keys and ranges that hold nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Indexing.Search;
using Xunit;

namespace ObservableLinq.Tests
{
    public class IndexingTests
    {
        /// <summary>
        /// Name raises no notice; City and Age raise PropertyChanged, which is how the indexes
        /// keyed on them follow edits such as bob.City and newAnn.Age.
        /// </summary>
        public class Person : INotifyPropertyChanged
        {
            private string city;
            private int age;

            public string Name { get; set; }

            public string City
            {
                get { return city; }
                set { city = value; OnPropertyChanged("City"); }
            }

            public int Age
            {
                get { return age; }
                set { age = value; OnPropertyChanged("Age"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string name)
            {
                var handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Equals and GetHashCode use Name only, so two instances with one name count as equal.
        /// </summary>
        public class SameNamePerson : Person
        {
            public override bool Equals(object obj) { return obj is Person && ((Person)obj).Name == Name; }

            public override int GetHashCode() { return Name.GetHashCode(); }
        }

        public class Town
        {
            public string Name { get; set; }
            public string Country { get; set; }
        }

        // No INotifyPropertyChanged: a NameChanged event tells of changes; two indexers share one name.
        public class Tag
        {
            string name;
            public string Name { get { return name; } set { name = value; NameChanged?.Invoke(this, EventArgs.Empty); } }
            public event EventHandler NameChanged;
            public char this[int i] { get { return name[i]; } }
            public bool this[string s] { get { return name == s; } }
        }

        /// <summary>
        /// Ann Paris 30, Bob London 25, Cid Paris 41, Dan Rome 35, in that order.
        /// </summary>
        private static IndexedCollection<Person> People(out Person ann, out Person bob, out Person dan)
        {
            ann = new Person { Name = "Ann", City = "Paris", Age = 30 };
            bob = new Person { Name = "Bob", City = "London", Age = 25 };
            dan = new Person { Name = "Dan", City = "Rome", Age = 35 };
            var people = new IndexedCollection<Person>();
            people.Add(ann);
            people.Add(bob);
            people.Add(new Person { Name = "Cid", City = "Paris", Age = 41 });
            people.Add(dan);
            return people;
        }

        private static string Names(IEnumerable<Person> people)
        {
            return string.Join(",", people.Select(p => p.Name));
        }

        [Fact]
        public void IndexedCollectionReportsChangesAndBatches()
        {
            var people = new IndexedCollection<Person>();
            var log = new List<string>();
            // Each Changed notice is logged as its change type and the item's name, or as the type
            // alone when no item is given.
            people.Changed += (s, e) => log.Add(e.ChangeType + " " + (e.Item == null ? "" : e.Item.Name));
            var ann = new Person { Name = "Ann", Age = 30 };
            people.Add(ann);
            people.Insert(0, new Person { Name = "Bob", Age = 25 });
            people.Remove(ann);
            // Insert at 0 is reported as Add, like Add itself.
            Assert.Equal(new[] { "Add Ann", "Add Bob", "Remove Ann" }, log);

            // A batch folds its changes into one notice when it ends.
            log.Clear();
            people.BeginUpdate();
            people.Add(new Person { Name = "Cid", Age = 41 });
            people.Add(new Person { Name = "Dan", Age = 35 });
            Assert.Empty(log);
            people.EndUpdate();
            // One Reset notice, with no item, stands for the two batched Adds.
            Assert.Equal(new[] { "Reset " }, log);
            Assert.Equal("Bob,Cid,Dan", Names(people));

            var tags = new IndexedCollection<Tag>();
            var tag = new Tag { Name = "a" };
            tags.Add(tag);
            var tagLog = new List<string>();
            tags.Changed += (s, e) => tagLog.Add(e.ChangeType + " " + e.Item.Name);
            // Tag has no INotifyPropertyChanged, yet its NameChanged event makes the collection
            // report Modify.
            tag.Name = "b";
            Assert.Equal(new[] { "Modify b" }, tagLog);

            // A list source is watched through its list until it is stopped.
            var listener = C1.LiveLinq.Listeners.PropertyChangeListener<object>.CreateDefault();
            var table = new System.Data.DataTable();
            table.Columns.Add("Name");
            var senders = new List<object>();
            listener.PropertyChanged += (s, e) => senders.Add(s);
            // While listening, adding Eve's row reports the table as sender once; after
            // StopListening, Fay's row reports nothing.
            listener.StartListening(table);
            table.Rows.Add("Eve");
            listener.StopListening(table);
            table.Rows.Add("Fay");
            Assert.Equal(new object[] { table }, senders);
        }

        [Fact]
        public void IndexesFollowTheCollection()
        {
            Person ann, bob, dan;
            var people = People(out ann, out bob, out dan);
            // Two indexes on one collection; the later edits to the collection and to bob must
            // reach both.
            var byCity = people.Indexes.Add(p => p.City);
            var byAge = people.Indexes.Add(p => p.Age);

            Assert.Equal("Ann,Cid", Names(byCity.Find("Paris").OrderBy(p => p.Name)));
            Assert.Equal(new[] { "London", "Paris", "Rome" }, byCity.Keys(Order.Ascending));

            // After these edits: Ann Paris 30, Bob Paris 25, Cid Paris 41, Eve Berlin 28, and Rome
            // has no one left.
            bob.City = "Paris";
            people.Remove(dan);
            people.Add(new Person { Name = "Eve", City = "Berlin", Age = 28 });

            Assert.Equal("Ann,Bob,Cid", Names(byCity.Find("Paris").OrderBy(p => p.Name)));
            Assert.Equal(new[] { "Paris", "Berlin" }, byCity.Keys(Order.Descending));
            Assert.False(byCity.ContainsKey("Rome"));
            // Strictly above 25, ascending, gives Eve 28, Ann 30, Cid 41; 25 to 30 inclusive,
            // descending, gives Ann, Eve, Bob.
            Assert.Equal("Eve,Ann,Cid", Names(byAge.FindGreater(25, false, null, Order.Ascending)));
            Assert.Equal("Ann,Eve,Bob", Names(byAge.FindBetween(25, true, 30, true, null, Order.Descending)));
            // A key predicate also filters the one key that equal bounds name.
            foreach (var order in new[] { Order.Ascending, Order.Descending, Order.Unordered })
                Assert.Empty(byAge.FindBetween(30, true, 30, true, k => k != 30, order));
            Assert.Empty(people.Where(p => p.Age >= 30 && p.Age <= 30 && p.Age != 30));
            Assert.Equal("Bob", Names(byAge.FindLess(28, false, null, Order.Ascending)));
            Assert.Equal("Cid", byAge.FindSingle(41).Name);
            // Results come in ascending key order, not the order the keys were given, and the
            // missing 99 adds nothing: Eve 28, then Cid 41.
            Assert.Equal("Eve,Cid", Names(byAge.FindKeys(new[] { 41, 28, 99 }, Order.Ascending)));
            // The prefix Pa matches only Paris, held by Ann, Bob and Cid.
            Assert.Equal("Ann,Bob,Cid", Names(byCity.FindStartingWith("Pa", null, Order.Ascending).OrderBy(p => p.Name)));
            // Untyped keys that only cast to a nullable or interface key type still find their items.
            C1.LiveLinq.Indexing.Index<Person> byNullableAge = people.Indexes.Add(p => (int?)p.Age);
            // The key 41 is passed as a boxed int, while the index's key type is int?.
            Assert.Equal("Cid", Names(byNullableAge.Find((object)41)));
            Assert.Equal("Eve,Cid", Names(byNullableAge.FindKeys(new[] { 41, 28 }, Order.Ascending)));
            C1.LiveLinq.Indexing.Index<Person> byComparableCity = people.Indexes.Add(p => (IComparable)p.City);
            Assert.True(byComparableCity.ContainsKey("Berlin"));

            var towns = new IndexedCollection<Town>();
            towns.Add(new Town { Name = "Paris", Country = "FR" });
            towns.Add(new Town { Name = "Berlin", Country = "DE" });
            towns.Add(new Town { Name = "Oslo", Country = "NO" });
            var byName = towns.Indexes.Add(t => t.Name);
            // The equal join pairs each person with the town of the same name: Paris with three
            // people, Berlin with Eve; Oslo has no match.
            Assert.Equal(new[] { "Ann FR", "Bob FR", "Cid FR", "Eve DE" },
                byCity.Join(byName, (p, t) => p.Name + " " + t.Country, JoinOperator.Equal).OrderBy(x => x));
            // GroupJoin keeps every town, Oslo included, with the count of people in it.
            Assert.Equal(new[] { "Berlin 1", "Oslo 0", "Paris 3" },
                byName.GroupJoin(byCity, (t, ps) => t.Name + " " + ps.Count()).OrderBy(x => x));

            // Range joins pair each item with the outer keys its key is below, or at or above.
            var others = new IndexedCollection<Person> { new Person { Name = "Gus", Age = 28 }, new Person { Name = "Hal", Age = 35 } };
            var otherAges = others.Indexes.Add(p => p.Age);
            // Less pairs an item with each outer key strictly above its own: 28 takes Bob 25, and
            // 35 takes Bob, Eve 28 and Ann 30. Against otherAges, Gus 28 and Hal 35 play those
            // keys.
            Assert.Equal(new[] { "Ann 35", "Bob 28", "Bob 35", "Eve 35" },
                byAge.Join(new[] { 28, 35 }, k => k, (p, k) => p.Name + " " + k, JoinOperator.Less).OrderBy(x => x));
            Assert.Equal(new[] { "Ann Hal", "Bob Gus", "Bob Hal", "Eve Hal" },
                byAge.Join(otherAges, (p, o) => p.Name + " " + o.Name, JoinOperator.Less).OrderBy(x => x));
            // GreaterOrEqual pairs items at or above each outer key: 28 takes Ann 30, Cid 41 and
            // Eve 28, and 35 takes only Cid.
            Assert.Equal(new[] { "Ann 28", "Cid 28", "Cid 35", "Eve 28" },
                byAge.Join(new[] { 28, 35 }, k => k, (p, k) => p.Name + " " + k, JoinOperator.GreaterOrEqual).OrderBy(x => x));
            Assert.Equal(new[] { "Ann Gus", "Cid Gus", "Cid Hal", "Eve Gus" },
                byAge.Join(otherAges, (p, o) => p.Name + " " + o.Name, JoinOperator.GreaterOrEqual).OrderBy(x => x));

            // Within Paris the age subindex orders Cid 41, Ann 30, Bob 25 when read descending.
            var ageInCity = byCity.Subindexes.Add(p => p.Age);
            Assert.Equal("Cid,Ann,Bob", Names(byCity.Find("Paris").Subindex(ageInCity).All(Order.Descending)));
            // A query's Indexes.Add gives the scanner of a subindex it already has, also one that is not its last.
            byCity.Subindexes.Add(p => p.Name);
            Assert.Equal("Cid,Ann,Bob", Names(byCity.Find("Paris").Indexes.Add(p => p.Age).All(Order.Descending)));
            // GroupByKey yields one group per city key in index order: Berlin, then Paris.
            Assert.Equal(new[] { "Berlin", "Paris" }, byCity.All(Order.Ascending).GroupByKey().Select(g => g.Key));
            // A subindex added after Clear scans its own key, not a cleared one's tree.
            byCity.Subindexes.Clear();
            var nameInCity = byCity.Subindexes.Add(p => p.Name);
            Assert.Equal("Ann,Bob,Cid", Names(byCity.Find("Paris").Subindex(nameInCity).All(Order.Ascending)));

            // Remove reports true, and Find then returns null for the same key expression.
            Assert.True(people.Indexes.Remove(p => p.City));
            Assert.Null(people.Indexes.Find(p => p.City));

            // An item that only Equals the one it replaces still takes its place.
            var twins = new IndexedCollection<Person> { new SameNamePerson { Name = "Ann", Age = 30 } };
            var twinAges = twins.Indexes.Add(p => p.Age);
            var older = twins.AsLive().Where(p => p.Age > 35);
            Assert.Empty(older);
            var newAnn = new SameNamePerson { Name = "Ann", Age = 40 };
            // The new Ann Equals the old one by name; her later change to 50 must be seen by the
            // age index and by the Age > 35 view, which was empty before.
            twins[0] = newAnn;
            newAnn.Age = 50;
            Assert.Same(newAnn, twins[0]);
            Assert.Same(newAnn, twinAges.FindSingle(50));
            Assert.Same(newAnn, older.Single());
        }

        [Fact]
        public void TreeStaysRightThroughManyRemovals()
        {
            // Random inserts, removals and key changes drive every rebalancing case; the index
            // must keep answering like a plain scan of the items.
            var random = new Random(7);
            var people = new IndexedCollection<Person>();
            var byAge = people.Indexes.Add(p => p.Age);
            var live = new List<Person>();
            // Each of 4000 steps adds a person aged 0 to 499 when op is 0 to 3 or the list is
            // empty, removes one at random for 4 to 7, and re-ages one for 8 and 9; live mirrors
            // the collection, and the fixed seed 7 makes every run the same.
            for (int step = 0; step < 4000; step++)
            {
                int op = random.Next(10);
                if (op < 4 || live.Count == 0)
                {
                    var p = new Person { Name = step.ToString(), Age = random.Next(500) };
                    people.Add(p);
                    live.Add(p);
                }
                else if (op < 8)
                {
                    var p = live[random.Next(live.Count)];
                    people.Remove(p);
                    live.Remove(p);
                }
                else
                {
                    live[random.Next(live.Count)].Age = random.Next(500);
                }
            }

            // Distinct ages from the mirror list are the keys the index must hold; KeyCount counts
            // those keys and ItemCount counts people.
            var keys = live.Select(p => p.Age).Distinct().OrderBy(a => a).ToList();
            Assert.Equal(keys, byAge.Keys(Order.Ascending));
            Assert.Equal(keys.AsEnumerable().Reverse(), byAge.Keys(Order.Descending));
            Assert.Equal(keys.Count, byAge.KeyCount);
            Assert.Equal(live.Count, byAge.ItemCount);
            // A half-open range, 100 inclusive to 300 exclusive, and an open range above 250 are
            // checked against the same filters on the list.
            Assert.Equal(live.Where(p => p.Age >= 100 && p.Age < 300).Select(p => p.Age).OrderBy(a => a),
                byAge.FindBetween(100, true, 300, false, null, Order.Ascending).Select(p => p.Age));
            Assert.Equal(live.Where(p => p.Age > 250).Select(p => p.Age).OrderByDescending(a => a),
                byAge.FindGreater(250, false, null, Order.Descending).Select(p => p.Age));
        }

        [Fact]
        public void DuplicateKeysShareOneNode()
        {
            Person ann, bob, dan;
            var people = People(out ann, out bob, out dan);
            var byCity = people.Indexes.Add(p => p.City);
            // Fay makes a third Paris person, so three keys now hold five items.
            people.Add(new Person { Name = "Fay", City = "Paris", Age = 50 });

            Assert.Equal(3, byCity.KeyCount);
            Assert.Equal(5, byCity.ItemCount);
            Assert.Equal(new[] { "London", "Paris", "Rome" }, byCity.Keys(Order.Ascending));

            // Removing one item of a key keeps the key while other items have it.
            people.Remove(ann);
            Assert.Equal("Cid,Fay", Names(byCity.Find("Paris").OrderBy(p => p.Name)));
            Assert.Equal(3, byCity.KeyCount);
            // Dan was the only person in Rome, so Rome goes with him.
            people.Remove(dan);
            Assert.Equal(new[] { "London", "Paris" }, byCity.Keys(Order.Ascending));
        }

        [Fact]
        public void EmptyRangesFindNothing()
        {
            Person ann, bob, dan;
            var people = People(out ann, out bob, out dan);
            var byAge = people.Indexes.Add(p => p.Age);

            // No age lies in 36 to 40; a lower bound above the upper one, or an exclusive upper
            // bound equal to the lower, holds nothing either.
            Assert.Empty(byAge.FindBetween(36, true, 40, true, null, Order.Ascending));
            Assert.Empty(byAge.FindBetween(40, true, 30, true, null, Order.Descending));
            Assert.Empty(byAge.FindBetween(30, true, 30, false, null, Order.Unordered));
            // Nothing lies above the largest age, 41, or below the smallest, 25.
            Assert.Empty(byAge.FindGreater(41, false, null, Order.Ascending));
            Assert.Empty(byAge.FindLess(25, false, null, Order.Descending));
            Assert.Empty(byAge.Find(99));
            // Equal inclusive bounds find exactly the items with that key: Ann at 30.
            Assert.Equal("Ann", Names(byAge.FindBetween(30, true, 30, true, null, Order.Ascending)));
        }
    }
}
