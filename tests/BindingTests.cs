/*
 * Checks that live views bind to the list interfaces UI code uses. A Where view is shown in a
 * DataGridView through a BindingSource. The IBindingListView got through IListSource is tested for
 * change events, sort, AddNew/CancelNew and text filters. ICollectionView and C1 collection views
 * are tested for filters, sort descriptions and currency, and CollectionExtensions for live Where,
 * paging and one-way sync over an ObservableCollection. Person raises PropertyChanged from each
 * setter, which is how edits to items reach the views. Most expected values come from plain LINQ
 * over the same source at the time of the check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using CollectionExtensions = C1.CollectionExtensions;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Threading;
using Xunit;

namespace ObservableLinq.Tests
{
    public class BindingTests
    {
        /// <summary>
        /// Each setter stores the value, then raises PropertyChanged with the property's name;
        /// views see edits such as people[3].Age = 18 through this event.
        /// </summary>
        public class Person : INotifyPropertyChanged
        {
            string name;
            int age;
            public string Name { get { return name; } set { name = value; Changed("Name"); } }
            public int Age { get { return age; } set { age = value; Changed("Age"); } }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The handler is copied to a local before the null check, so an unsubscribe between
            /// the check and the call cannot leave a null delegate.
            /// </summary>
            void Changed(string property) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(property)); }
        }

        /// <summary>
        /// Ages are 15 + 3 * i: Ann 15, Bob 18, Cid 21, Dee 24 and so on up to Lea 48, so Age &gt;=
        /// 21 keeps the ten people from Cid onward.
        /// </summary>
        static IndexedCollection<Person> People()
        {
            var people = new IndexedCollection<Person>();
            string[] names = { "Ann", "Bob", "Cid", "Dee", "Eli", "Fay", "Gus", "Hal", "Ida", "Jon", "Kim", "Lea" };
            for (int i = 0; i < names.Length; i++)
                people.Add(new Person { Name = names[i], Age = 15 + 3 * i });
            return people;
        }

        /// <summary>
        /// Items of the binding list come wrapped in ViewRow, whose Value is the Person; other
        /// views yield the Person itself.
        /// </summary>
        static List<string> Names(IEnumerable items)
        {
            return items.Cast<object>().Select(o => o is ViewRow ? ((Person)((ViewRow)o).Value).Name : ((Person)o).Name).ToList();
        }

        [Fact]
        public void WhereViewBoundToADataGridViewFollowsItsSourceSortsFiltersAndCancelsNew()
        {
            var people = People();
            var adults = people.AsLive().Where(p => p.Age >= 21);
            using (var form = new Form())
            {
                var source = new BindingSource { DataSource = adults };
                var grid = new DataGridView { AllowUserToAddRows = false, Dock = DockStyle.Fill, DataSource = source };
                form.Controls.Add(grid);
                // The form is shown and messages are pumped so the grid creates its rows before
                // they are read.
                form.Show();
                Application.DoEvents();
                // Reads the Name cell of each grid row in display order.
                Func<List<string>> shown = () => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Name"].Value).ToList();
                Assert.Equal(people.Where(p => p.Age >= 21).Select(p => p.Name).OrderBy(n => n), shown().OrderBy(n => n));
                // The grid's columns come from Person's public properties, in the order Name, Age.
                Assert.Equal(new[] { "Name", "Age" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));

                // Max (40) joins the view, and the next line drops Dee to 18, which takes her out
                // of it.
                people.Add(new Person { Name = "Max", Age = 40 });
                people[3].Age = 18;
                Application.DoEvents();
                Assert.Equal(people.Where(p => p.Age >= 21).Select(p => p.Name).OrderBy(n => n), shown().OrderBy(n => n));

                // The sort is applied through the BindingSource. Find returns Fay's grid index,
                // and -1 for Dee, who no longer passes the Where.
                source.Sort = "Age DESC";
                Application.DoEvents();
                Assert.Equal(people.Where(p => p.Age >= 21).OrderByDescending(p => p.Age).Select(p => p.Name), shown());
                Assert.Equal(shown().IndexOf("Fay"), source.Find("Name", "Fay"));
                Assert.Equal(-1, source.Find("Name", "Dee"));
                source.Filter = "Name = 'Fay'";
                Application.DoEvents();
                Assert.Equal(new[] { "Fay" }, shown());
                source.RemoveFilter();

                // The new item (Age 0) fails the Where, but the view keeps it while it is pending.
                var list = (IBindingList)source.List;
                // AddNew adds the item to people itself, one more than before. CancelNew at its
                // index takes it out again, so people equals the saved copy and the grid is back
                // to the Where count.
                var before = people.ToList();
                var added = list.AddNew();
                Assert.Equal(before.Count + 1, people.Count);
                Assert.Contains(added, list.Cast<object>());
                ((ICancelAddNew)list).CancelNew(list.IndexOf(added));
                Application.DoEvents();
                Assert.Equal(before, people);
                Assert.Equal(people.Where(p => p.Age >= 21).Count(), grid.Rows.Count);

                var ran = 0;
                // A one-shot timer fires after 10 ms, next to the Post below. The loop pumps
                // messages for 300 ms so both get their chance to run, and counts of exactly 1
                // show that neither ran twice.
                new Synced().StartTimer(TimeSpan.FromMilliseconds(10), () => ran++, once: true);
                // A due time under 1 ms still posts, once, on the WinForms timer.
                var posted = 0;
                new Synced().Post(() => posted++, TimeSpan.Zero);
                var until = DateTime.Now.AddMilliseconds(300);
                while (DateTime.Now < until)
                    Application.DoEvents();
                Assert.Equal(1, ran);
                Assert.Equal(1, posted);
            }
        }

        [Fact]
        public void BindingListReportsEachChangeKindAndKeepsItsSortAndPendingRow()
        {
            var people = People();
            // IListSource.GetList on the Where view gives an IBindingListView over it, whose
            // ListChanged events are recorded.
            var list = (IBindingListView)((IListSource)people.AsLive().Where(p => p.Age >= 21)).GetList();
            var changes = new List<ListChangedType>();
            list.ListChanged += (s, e) => changes.Add(e.ListChangedType);

            // Each change raises its own kind: Max (40) passes the Where and is added, Fay (30) is
            // renamed, and people[4], Eli (27), is removed. The rename is checked through
            // Distinct, so only the kind raised is checked, not how often.
            people.Add(new Person { Name = "Max", Age = 40 });
            Assert.Equal(ListChangedType.ItemAdded, Assert.Single(changes));
            changes.Clear();
            people[5].Name = "Faye";
            Assert.Equal(ListChangedType.ItemChanged, Assert.Single(changes.Distinct()));
            changes.Clear();
            people.Remove(people[4]);
            Assert.Equal(ListChangedType.ItemDeleted, Assert.Single(changes));

            // The sort stays on: an item added or changed later takes its sorted place.
            var age = ((ITypedList)list).GetItemProperties(null)["Age"];
            list.ApplySort(age, ListSortDirection.Descending);
            // Old (90) is added. Gus goes from 33 to 20 and leaves. Kim goes from 45 to 95 and
            // must move to the top of the descending sort.
            people.Add(new Person { Name = "Old", Age = 90 });
            people.First(p => p.Name == "Gus").Age = 20;
            people.First(p => p.Name == "Kim").Age = 95;
            Assert.Equal(people.Where(p => p.Age >= 21).OrderByDescending(p => p.Age).Select(p => p.Name), Names(list));
            Assert.True(list.IsSorted);

            // A CancelNew for another index than the pending row's is ignored.
            var added = list.AddNew();
            ((ICancelAddNew)list).CancelNew(0);
            Assert.Contains(added, list.Cast<object>());
            ((ICancelAddNew)list).CancelNew(list.IndexOf(added));
            Assert.DoesNotContain(added, list.Cast<object>());
            // 13 = the 12 people + Max - Eli + Old; the cancelled new item is no longer in people.
            Assert.Equal(13, people.Count);

            // Text filters give the rows DataView.RowFilter gives for the same filter on the same data.
            var few = new IndexedCollection<Person>();
            // Each string is split into name and age; the three 60-year-olds, two of whose names
            // end in ab, feed the Like cases.
            foreach (var p in new[] { "Ann 28", "Bob 45", "Cid 33", "abab 60", "xab 60", "y 60" })
                few.Add(new Person { Name = p.Split(' ')[0], Age = int.Parse(p.Split(' ')[1]) });
            // The view is made with ViewOrder.Preserved, and each expected list below is in the
            // order the items were added.
            var filtered = (IBindingListView)((IListSource)few.AsLive(ViewOrder.Preserved)).GetList();
            // Each entry is filter|expected names. The first and fourth show And binding tighter
            // than Or: Age = 28 Or (Age = 45 And Name = 'Cid') keeps only Ann, since Bob is 45 but
            // not Cid. Like 'B*' matches a prefix and '*ab' a suffix, so abab and xab match it but
            // Bob does not.
            foreach (var f in new[] {
                "Age = 28 Or Age = 45 And Name = 'Cid'|Ann", "Age = 45 And Name Like 'B*'|Bob",
                "Age In (28,45) And Name = 'Ann'|Ann", "Name = 'Cid' Or Age In (28,45) And Name = 'Ann'|Ann Cid",
                "Not Name = 'Ann'|Bob Cid abab xab y", "Not Age > 30|Ann", "Name Like '*ab'|abab xab" })
            {
                filtered.Filter = f.Split('|')[0];
                Assert.Equal(f.Split('|')[1], string.Join(" ", Names(filtered)));
            }
        }

        [Fact]
        public void CollectionViewFiltersSortsAndKeepsCurrency()
        {
            var people = People();
            ICollectionView cv = people.AsLive().Where(p => p.Age >= 21);
            // The filter and sort descriptions apply on top of the Where. Dee is already under 21,
            // and the order is by Name descending, so Ida sits at position 3 after Lea, Kim and
            // Jon.
            cv.Filter = o => ((Person)o).Name != "Dee";
            cv.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));
            var expected = people.Where(p => p.Age >= 21 && p.Name != "Dee").OrderByDescending(p => p.Name).Select(p => p.Name);
            Assert.Equal(expected, Names(cv));

            var ida = people.First(p => p.Name == "Ida");
            Assert.True(cv.MoveCurrentTo(ida));
            Assert.Same(ida, cv.CurrentItem);
            Assert.Equal(expected.ToList().IndexOf("Ida"), cv.CurrentPosition);

            // The current item leaves: currency stays at its position, on the item that moved up.
            var position = cv.CurrentPosition;
            // Removing Ida keeps the current position at 3, where Hal now is.
            people.Remove(ida);
            Assert.Equal(position, cv.CurrentPosition);
            Assert.Same(cv.Cast<object>().ElementAt(position), cv.CurrentItem);

            // CreateCollectionView gives a separate view over the same Where, here sorted by Age
            // ascending.
            var c1 = people.AsLive().Where(p => p.Age >= 21).CreateCollectionView();
            c1.SortDescriptions.Add(new SortDescription("Age", ListSortDirection.Ascending));
            Assert.Equal(people.Where(p => p.Age >= 21).OrderBy(p => p.Age).Select(p => p.Name), Names(c1));

            // An item inserted under a filter, and under a filter and a sort, takes the place plain LINQ gives.
            foreach (var sorted in new[] { false, true })
            {
                // Ages 1, 2, 30, 40, 60 under filter Age > 10 show p30, p40, p60. x (50) is
                // inserted at index 4, between p40 and p60, and must appear between them in both
                // modes.
                var coll = new IndexedCollection<Person>();
                foreach (var a in new[] { 1, 2, 30, 40, 60 })
                    coll.Add(new Person { Name = "p" + a, Age = a });
                var view = (ICollectionView)coll.AsLive(ViewOrder.Preserved);
                view.Filter = o => ((Person)o).Age > 10;
                if (sorted)
                    view.SortDescriptions.Add(new SortDescription("Age", ListSortDirection.Ascending));
                // Reading first makes the view hold its result before the insert; the later cases
                // read first for the same reason.
                Names(view);
                coll.Insert(4, new Person { Name = "x", Age = 50 });
                // OrderBy with a constant key is stable, so the unsorted expectation keeps source
                // order.
                Assert.Equal(coll.Where(p => p.Age > 10).OrderBy(p => sorted ? p.Age : 0).Select(p => p.Name), Names(view));
            }

            // An item added and an item leaving the Where between two reads: the added item takes its sorted place.
            foreach (var filtered in new[] { false, true })
            {
                var coll = new IndexedCollection<Person>();
                // The Where keeps 34, 41, 30, 38, shown sorted as 30, 34, 38, 41. Then New (33) is
                // added and 41 drops to 28, so the view must read p30, New, p34, p38.
                foreach (var a in new[] { 34, 25, 41, 30, 38 })
                    coll.Add(new Person { Name = "p" + a, Age = a });
                ICollectionView view = coll.AsLive().Where(p => p.Age >= 30);
                if (filtered)
                    view.Filter = o => ((Person)o).Name != "Lima";
                view.SortDescriptions.Add(new SortDescription("Age", ListSortDirection.Ascending));
                Names(view);
                coll.Add(new Person { Name = "New", Age = 33 });
                coll[2].Age = 28;
                Assert.Equal(coll.Where(p => p.Age >= 30).OrderBy(p => p.Age).Select(p => p.Name), Names(view));
            }

            // Several sort-key changes taken in at one read, with or without a kept order: every item takes its sorted place
            // (an add with a leaving item only with a kept order; the case above covers it without).
            var changes = new Action<IndexedCollection<Person>>[]
            {
                c => { c[3].Age = 40; c[0].Age = 45; },
                c => { c[2].Age = 31; c[4].Age = 20; },
                c => { c[1].Age = 37; c[2].Age = 24; },
                c => { c[1].Age = 37; c[2].Age = 32; },
                c => { c.Add(new Person { Name = "Fay", Age = 36 }); c[2].Age = 24; },
            };
            // For example, the first change sets p30 to 40 and p34 to 45, so the sorted view must
            // read p38, p30, p41, p34 (ages 38, 40, 41, 45). Without a kept order only the first
            // four changes run; the fifth, an add together with a leaving item, runs only with
            // ViewOrder.Preserved.
            foreach (var order in new[] { ViewOrder.NotPreserved, ViewOrder.Preserved })
                foreach (var change in changes.Take(order == ViewOrder.Preserved ? 5 : 4))
                {
                    var coll = new IndexedCollection<Person>();
                    foreach (var a in new[] { 34, 25, 41, 30, 38 })
                        coll.Add(new Person { Name = "p" + a, Age = a });
                    ICollectionView view = coll.AsLive(order).Where(p => p.Age >= 30);
                    view.SortDescriptions.Add(new SortDescription("Age", ListSortDirection.Ascending));
                    Names(view);
                    change(coll);
                    Assert.Equal(coll.Where(p => p.Age >= 30).OrderBy(p => p.Age).Select(p => p.Name), Names(view));
                }
        }

        [Fact]
        public void LiveWhereLivePageAndSyncOneWayFollowAnObservableCollection()
        {
            var source = new ObservableCollection<int>(Enumerable.Range(1, 10));
            // With source 1 to 10 the view keeps the even items, so it starts as 2, 4, 6, 8, 10.
            var evens = CollectionExtensions.LiveWhere<int>(source, x => x % 2 == 0);
            // Compared with Skip(3).Take(3) below, so this page starts as 4, 5, 6.
            var page = CollectionExtensions.LivePage<int>(source, 3, 1);
            var target = new List<int>();
            // target is compared only after sorting, while inOrder, made with the extra arguments
            // null and false, is compared item by item in source order.
            CollectionExtensions.SyncOneWay<int>(source, target);
            var inOrder = new List<int>();
            CollectionExtensions.SyncOneWay<int>(source, inOrder, null, false);
            Assert.Equal(new[] { 2, 4, 6, 8, 10 }, evens);
            Assert.Equal(new[] { 4, 5, 6 }, page);

            // After these four steps the source is 0, 42, 2, 3, 5, 6, 7, 8, 9, 10, 12: 12
            // appended, 4 removed, 0 inserted at the front and 1 replaced by 42.
            source.Add(12);
            source.Remove(4);
            source.Insert(0, 0);
            source[1] = 42;
            Assert.Equal(source.Where(x => x % 2 == 0), evens);
            Assert.Equal(source.Skip(3).Take(3), page);
            Assert.Equal(source.OrderBy(x => x), target.OrderBy(x => x));
            Assert.Equal(source, inOrder);

            // The last page runs off the end of the source.
            var last = CollectionExtensions.LivePage<int>(source, 4, 2);
            // Skip(8) leaves 9, 10, 12, fewer items than the page size of 4.
            Assert.Equal(source.Skip(8), last);

            // A page wholly past the end stays empty when an item before it leaves.
            var beyond = CollectionExtensions.LivePage<int>(source, 4, 3);
            // RemoveAt(0) and Move(0, 5) give 2, 3, 5, 6, 7, 42, 8, 9, 10, 12. Ten items still end
            // before position 12, so beyond stays empty, and last now holds 10, 12.
            source.RemoveAt(0);
            source.Move(0, 5);
            Assert.Empty(beyond);
            Assert.Equal(source.Skip(8), last);
            // Three more items make 13, so position 12 holds 15, the only item on the page.
            foreach (var x in new[] { 13, 14, 15 })
                source.Add(x);
            Assert.Equal(new[] { 15 }, beyond);
        }

        [Fact]
        public void C1CollectionViewFollowsItsSourceAndCurrencyMovesOffARemovedLastItem()
        {
            var people = People();
            // Ida is made current under a Name-descending sort. Then Max joins, Eli, renamed Zed,
            // moves to the top, and Lea drops to 20 and leaves; Ida must stay current at her new
            // position.
            var c1 = people.AsLive().Where(p => p.Age >= 21).CreateCollectionView();
            c1.Filter = o => ((Person)o).Name != "Dee";
            c1.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));
            var ida = people.First(p => p.Name == "Ida");
            Assert.True(c1.MoveCurrentTo(ida));

            people.Add(new Person { Name = "Max", Age = 40 });
            people.First(p => p.Name == "Eli").Name = "Zed";
            people.First(p => p.Name == "Lea").Age = 20;
            Assert.Equal(people.Where(p => p.Age >= 21 && p.Name != "Dee").OrderByDescending(p => p.Name).Select(p => p.Name), Names(c1));
            Assert.Same(ida, c1.CurrentItem);
            Assert.Equal(Names(c1).IndexOf("Ida"), c1.CurrentPosition);

            // The current item is the last one and leaves: currency moves to the new last item.
            foreach (var view in new[] { c1, people.AsLive().Where(p => p.Age >= 21) })
            {
                // For c1 the last item is Cid; each removal shortens the view by one, so the
                // position must equal its new count minus one.
                Assert.True(view.MoveCurrentToLast());
                people.Remove((Person)view.CurrentItem);
                Assert.Equal(view.Cast<object>().Count() - 1, view.CurrentPosition);
                Assert.Same(view.Cast<object>().Last(), view.CurrentItem);
            }
        }
    }
}
