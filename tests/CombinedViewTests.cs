/*
 * Checks that live Join, GroupJoin, GroupBy, SelectMany, Concat and Union views stay equal to
 * ordinary LINQ over the current sources after adds, removes and property changes on either side.
 * People gives five persons in cities 1, 2, 1, 3 and 2, with pets on the first two. Cities gives
 * only ids 1 and 2, so Dee's city 3 starts unmatched. Results are sorted before comparison, so
 * only content is checked, not view order.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.LiveViews;
using Xunit;

namespace ObservableLinq.Tests
{
    public class CombinedViewTests
    {
        public class Person : INotifyPropertyChanged
        {
            string name;
            int cityId;
            public string Name { get { return name; } set { name = value; Changed("Name"); } }
            public int CityId { get { return cityId; } set { cityId = value; Changed("CityId"); } }
            public IndexedCollection<string> Pets { get; } = new IndexedCollection<string>();
            public event PropertyChangedEventHandler PropertyChanged;
            void Changed(string property) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(property)); }
        }

        public class City : INotifyPropertyChanged
        {
            int id;
            public int Id { get { return id; } set { id = value; var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs("Id")); } }
            public string Name { get; set; }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        static IndexedCollection<Person> People()
        {
            var people = new IndexedCollection<Person>();
            // Each entry is "Name:CityId", split into the name and the parsed city id.
            foreach (var p in new[] { "Ann:1", "Bob:2", "Cid:1", "Dee:3", "Eli:2" })
                people.Add(new Person { Name = p.Split(':')[0], CityId = int.Parse(p.Split(':')[1]) });
            people[0].Pets.Add("cat");
            people[1].Pets.Add("dog");
            people[1].Pets.Add("fish");
            return people;
        }

        static IndexedCollection<City> Cities()
        {
            var cities = new IndexedCollection<City>();
            cities.Add(new City { Id = 1, Name = "Rome" });
            cities.Add(new City { Id = 2, Name = "Oslo" });
            return cities;
        }

        /// <summary>
        /// An ordinal sort makes the comparison independent of the order the views produce.
        /// </summary>
        static List<string> Sorted(IEnumerable<string> items)
        {
            return items.OrderBy(s => s, System.StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void JoinFollowsAddRemoveAndKeyChangeOnBothSides()
        {
            var people = People();
            var cities = Cities();
            var view = people.AsLive().Join(cities, p => p.CityId, c => c.Id, (p, c) => p.Name + "@" + c.Name);
            System.Func<List<string>> expected = () => Sorted(people.Join(cities, p => p.CityId, c => c.Id, (p, c) => p.Name + "@" + c.Name));
            Assert.Equal(expected(), Sorted(view));

            // After Ann's removal, people[1] is Cid, who moves to city 2. Rome is removed, and
            // Oslo, now cities[0], changes its id from 2 to 1, so the join keys change on both
            // sides at once.
            people.Add(new Person { Name = "Fay", CityId = 2 });
            people.Remove(people[0]);
            people[1].CityId = 2;
            cities.Remove(cities[0]);
            cities[0].Id = 1;
            Assert.Equal(expected(), Sorted(view));

            // Dee's city 3 appears only now: the join partner arrives late.
            cities.Add(new City { Id = 3, Name = "Lima" });
            Assert.True(view.Contains("Dee@Lima"), string.Join(",", Sorted(view)));
            Assert.Equal(expected(), Sorted(view));
        }

        [Fact]
        public void GroupJoinGivesEachOuterItemItsInnerGroup()
        {
            var people = People();
            var cities = Cities();
            // Each city yields one result even with no matching people. At first Rome has Ann and
            // Cid, and Oslo has Bob and Eli, giving "Rome:2" and "Oslo:2".
            var view = cities.AsLive().GroupJoin(people, c => c.Id, p => p.CityId, (c, g) => c.Name + ":" + g.Count());
            System.Func<List<string>> expected = () => Sorted(cities.GroupJoin(people, c => c.Id, p => p.CityId, (c, g) => c.Name + ":" + g.Count()));
            Assert.Equal(expected(), Sorted(view));

            // After Bob's removal, people[3] is Eli, who moves to city 1. That gives "Rome:4" and
            // "Oslo:0", and the empty group must still appear.
            people.Add(new Person { Name = "Fay", CityId = 1 });
            people.Remove(people[1]);
            people[3].CityId = 1;
            Assert.Equal(expected(), Sorted(view));

            // Rome takes id 3 and Oslo is removed, so Rome and the new Lima both match Dee alone.
            cities.Add(new City { Id = 3, Name = "Lima" });
            cities[0].Id = 3;
            cities.Remove(cities[1]);
            Assert.Equal(expected(), Sorted(view));
        }

        [Fact]
        public void GroupByMovesRowsBetweenGroupsAndPurgesEmptyOnes()
        {
            var people = People();
            var view = people.AsLive().GroupBy(p => p.CityId);
            // Each group is rendered as its key and its sorted member names, so groups are
            // compared by key and membership.
            System.Func<View<GroupView<int, Person>>, List<string>> shape = v =>
                Sorted(v.Select(g => g.Key + ":" + string.Join(",", g.Select(p => p.Name).OrderBy(n => n))));
            System.Func<List<string>> expected = () =>
                Sorted(people.GroupBy(p => p.CityId).Select(g => g.Key + ":" + string.Join(",", g.Select(p => p.Name).OrderBy(n => n))));
            Assert.Equal(expected(), shape(view));

            // Dee moves from group 3 to group 1, which empties group 3.
            people[3].CityId = 1;
            // Fay's city 4 has no group yet, so a new group must appear. Bob's removal shrinks
            // group 2.
            people.Add(new Person { Name = "Fay", CityId = 4 });
            people.Remove(people[1]);
            view.PurgeEmptyGroups();
            Assert.Equal(expected(), shape(view));
            Assert.DoesNotContain(view, g => g.Key == 3);
        }

        [Fact]
        public void GroupEmptiedThroughItselfStaysUntilPurged()
        {
            var people = People();
            var view = people.AsLive().GroupBy(p => p.CityId);
            Assert.Contains(view, g => g.Key == 3);
            // Emptied through the source, a group goes at once; a purge right after the change finds nothing left.
            people.Remove(people[3]);
            view.PurgeEmptyGroups();
            Assert.DoesNotContain(view, g => g.Key == 3);

            // Emptied through its own Clear, it stays, empty, until PurgeEmptyGroups.
            ((IList)view.First(g => g.Key == 2)).Clear();
            Assert.DoesNotContain(people, p => p.CityId == 2);
            Assert.Empty(view.First(g => g.Key == 2));
            view.PurgeEmptyGroups();
            // Group 3 already went with Dee, and group 2 now goes through the purge, so only group
            // 1 remains.
            Assert.Equal(new[] { 1 }, view.Select(g => g.Key));
        }

        [Fact]
        public void GroupEmptiedByKeyChangeAndRemovalGoes()
        {
            // Both orders are run: key change then removal, and removal then key change. Either
            // way Dee ends outside the source, and group 3 must go without Dee being added to
            // group 1.
            foreach (var changeFirst in new[] { true, false })
            {
                var people = People();
                var view = people.AsLive().GroupBy(p => p.CityId);
                Assert.Contains(view, g => g.Key == 3);
                // Dee, alone in group 3, moves to group 1 and is removed, in either order.
                var dee = people[3];
                if (changeFirst) dee.CityId = 1;
                people.Remove(dee);
                if (!changeFirst) dee.CityId = 1;
                Assert.Equal(new[] { 1, 2 }, view.Select(g => g.Key).OrderBy(k => k));
            }
        }

        [Fact]
        public void SelectManyExpandsChildListsAndFollowsThem()
        {
            var people = People();
            // The view starts as Ann:cat, Bob:dog and Bob:fish. Every entry contains a colon, so
            // the Where keeps them all and only tests that changes pass through a second view.
            var view = people.AsLive().SelectMany(p => p.Pets, (p, pet) => p.Name + ":" + pet);
            var chained = view.Where(s => s.Length > 0);
            System.Func<List<string>> expected = () => Sorted(people.SelectMany(p => p.Pets, (p, pet) => p.Name + ":" + pet));
            Assert.Equal(expected(), Sorted(view));
            Assert.Equal(expected(), Sorted(chained));

            // Changes inside the child lists alone reach the view and a view over it.
            people[0].Pets.Add("owl");
            people[1].Pets.Remove("dog");
            Assert.Equal(expected(), Sorted(chained));
            Assert.Equal(expected(), Sorted(view));

            // Renaming the parent must rewrite its entries, so Bob:fish becomes Bo:fish.
            people[1].Name = "Bo";
            people.Remove(people[0]);
            Assert.Equal(expected(), Sorted(view));
        }

        [Fact]
        public void ConcatKeepsDuplicatesAndUnionDropsThem()
        {
            var first = new IndexedCollection<int> { 1, 2, 3 };
            var second = new IndexedCollection<int> { 3, 4 };
            // The 3 held by both sides appears twice in the concatenation and once in the union.
            var concat = first.AsLive().Concat(second);
            var union = first.AsLive().Union(second);
            Assert.Equal(new[] { 1, 2, 3, 3, 4 }, concat.OrderBy(x => x));
            Assert.Equal(new[] { 1, 2, 3, 4 }, union.OrderBy(x => x));

            // 3 stays in the union while either side still has it.
            first.Remove(3);
            second.Add(5);
            Assert.Equal(first.Concat(second).OrderBy(x => x), concat.OrderBy(x => x));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, union.OrderBy(x => x));
            // Now that neither side has 3, it must leave the union.
            second.Remove(3);
            Assert.Equal(first.Union(second).OrderBy(x => x), union.OrderBy(x => x));
        }

        [Fact]
        public void ConcatAndUnionOfViewsFollowPropertyChanges()
        {
            var people = People();
            var more = People();
            // At first the left side shows Ann and Cid, and the right side shows Ann, Cid and Dee.
            var left = people.AsLive().Where(p => p.CityId == 1).Select(p => p.Name);
            var right = more.AsLive().Where(p => p.CityId != 2).Select(p => p.Name);
            var concat = left.Concat(right);
            var union = left.Union(right);
            System.Func<IEnumerable<string>> l = () => people.Where(p => p.CityId == 1).Select(p => p.Name);
            System.Func<IEnumerable<string>> r = () => more.Where(p => p.CityId != 2).Select(p => p.Name);
            Assert.Equal(Sorted(l().Union(r())), Sorted(union));

            // Ann leaves the left side but stays in the union through the right one, until renamed there.
            people[0].CityId = 2;
            Assert.Contains("Ann", union);
            // Renaming Ann on the right side removes the last source of "Ann" from the union.
            more[0].Name = "Ada";
            // Cid renamed to Dee, which the right side already shows: Dee stays once, then only through the left.
            people[2].Name = "Dee";
            Assert.Equal(Sorted(l().Union(r())), Sorted(union));
            // Dee in the second collection moves to city 2 and leaves the right side, so both the
            // concatenation and the union must drop that copy.
            more[3].CityId = 2;
            Assert.Equal(Sorted(l().Concat(r())), Sorted(concat));
            Assert.Equal(Sorted(l().Union(r())), Sorted(union));

            // Dee, shown by both sides, is renamed where the union shows it: a union over it follows.
            var outer = union.Where(n => n != "").Union(right);
            more[2].Name = "Dee";
            Assert.Equal(Sorted(union), Sorted(outer));
            // The left side's Dee is renamed to Fay, so the outer union must still show Dee
            // through the right side and add Fay.
            people[2].Name = "Fay";
            Assert.Equal(Sorted(l().Union(r())), Sorted(outer));
        }

        [Fact]
        public void ItemLeavingAWhereSideLeavesTheUnion()
        {
            // The same checks run under each ViewOrder setting, so removal must work whether or
            // not the views preserve order.
            foreach (var order in new[] { ViewOrder.NotPreserved, ViewOrder.Preserved, ViewOrder.PartiallyPreserved })
            {
                var people = People();
                var more = People();
                // No person is in city 9, so the union shows exactly the city 1 people of the
                // first collection.
                var union = people.AsLive(order).Where(p => p.CityId == 1).Union(more.AsLive(order).Where(p => p.CityId == 9));
                var fay = new Person { Name = "Fay", CityId = 1 };
                people.Add(fay);
                Assert.Contains(fay, union);
                fay.CityId = 2;
                // The union is put into source order with IndexOf, so the comparison with the
                // filtered source can be done element by element.
                Assert.Equal(people.Where(p => p.CityId == 1), union.OrderBy(p => people.IndexOf(p)));

                // Renamed out of a Where over a Select, Fay leaves under the name she had.
                var names = people.AsLive(order).Select(p => p.Name).Where(n => n == "Fay")
                    .Concat(more.AsLive(order).Select(p => p.Name)).Union(new IndexedCollection<string>());
                Assert.Contains("Fay", names);
                fay.Name = "Gus";
                // After the rename, the union holds only the names from the second collection.
                Assert.Equal(Sorted(more.Select(p => p.Name)), Sorted(names));
            }
        }
    }
}
