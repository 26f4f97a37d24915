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
        public class Person : INotifyPropertyChanged
        {
            string name;
            int age;
            public string Name { get { return name; } set { name = value; Changed("Name"); } }
            public int Age { get { return age; } set { age = value; Changed("Age"); } }
            public event PropertyChangedEventHandler PropertyChanged;
            void Changed(string property) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(property)); }
        }

        static IndexedCollection<Person> People()
        {
            var people = new IndexedCollection<Person>();
            string[] names = { "Ann", "Bob", "Cid", "Dee", "Eli", "Fay", "Gus", "Hal", "Ida", "Jon", "Kim", "Lea" };
            for (int i = 0; i < names.Length; i++)
                people.Add(new Person { Name = names[i], Age = 15 + 3 * i });
            return people;
        }

        static List<string> Names(IEnumerable items)
        {
            return items.Cast<object>().Select(o => o is ViewRow ? ((Person)((ViewRow)o).Value).Name : ((Person)o).Name).ToList();
        }

        [Fact]
        public void ViewBoundToADataGridViewFollowsItsSource()
        {
            var people = People();
            var adults = people.AsLive().Where(p => p.Age >= 21);
            using (var form = new Form())
            {
                var grid = new DataGridView { AllowUserToAddRows = false, Dock = DockStyle.Fill };
                form.Controls.Add(grid);
                grid.DataSource = adults;
                form.Show();
                Application.DoEvents();
                Assert.Equal(adults.Count, grid.Rows.Count);
                Assert.Contains("Name", grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));
                Assert.Contains("Age", grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));

                people.Add(new Person { Name = "Max", Age = 40 });
                Application.DoEvents();
                Assert.Equal(people.Count(p => p.Age >= 21), grid.Rows.Count);

                var ran = 0;
                var synced = new Synced();
                synced.StartTimer(TimeSpan.FromMilliseconds(10), () => ran++, once: true);
                var until = DateTime.Now.AddMilliseconds(500);
                while (DateTime.Now < until)
                    Application.DoEvents();
                Assert.Equal(1, ran);
            }
        }

        [Fact]
        public void BindingListReportsChangesSortsFiltersAndCancelsNew()
        {
            var people = People();
            var view = people.AsLive().Where(p => p.Age >= 21);
            var list = (IBindingListView)((IListSource)view).GetList();
            var kinds = new List<ListChangedType>();
            list.ListChanged += (s, e) => kinds.Add(e.ListChangedType);

            people.Add(new Person { Name = "Max", Age = 40 });
            people[2].Age = 50;
            people.Remove(people[3]);
            Assert.Contains(ListChangedType.ItemAdded, kinds);
            Assert.Contains(ListChangedType.ItemChanged, kinds);
            Assert.Contains(ListChangedType.ItemDeleted, kinds);

            var age = ((ITypedList)list).GetItemProperties(null)["Age"];
            list.ApplySort(new ListSortDescriptionCollection(new[] { new ListSortDescription(age, ListSortDirection.Descending) }));
            Assert.Equal(people.Where(p => p.Age >= 21).OrderByDescending(p => p.Age).Select(p => p.Name), Names(list));
            people.Add(new Person { Name = "Old", Age = 90 });
            Assert.Equal("Old", Names(list)[0]);

            var name = ((ITypedList)list).GetItemProperties(null)["Name"];
            Assert.Equal(Names(list).IndexOf("Cid"), list.Find(name, "Cid"));
            list.Filter = "Name = 'Cid'";
            Assert.Equal(new[] { "Cid" }, Names(list));
            list.RemoveFilter();

            // A new item (Age 0) would fail the Where, so AddNew goes through an unfiltered view.
            var all = (IBindingList)((IListSource)people.AsLive()).GetList();
            var before = people.Count;
            var added = all.AddNew();
            Assert.Equal(before + 1, people.Count);
            ((ICancelAddNew)all).CancelNew(all.IndexOf(added));
            Assert.Equal(before, people.Count);
        }

        [Fact]
        public void CollectionViewFiltersSortsAndKeepsCurrency()
        {
            var people = People();
            ICollectionView cv = people.AsLive().Where(p => p.Age >= 21);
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
            people.Remove(ida);
            Assert.Equal(position, cv.CurrentPosition);
            Assert.Same(cv.Cast<object>().ElementAt(position), cv.CurrentItem);

            var c1 = people.AsLive().Where(p => p.Age >= 21).CreateCollectionView();
            c1.SortDescriptions.Add(new SortDescription("Age", ListSortDirection.Ascending));
            Assert.Equal(people.Where(p => p.Age >= 21).OrderBy(p => p.Age).Select(p => p.Name), Names(c1));
        }

        [Fact]
        public void LiveWhereLivePageAndSyncOneWayFollowAnObservableCollection()
        {
            var source = new ObservableCollection<int>(Enumerable.Range(1, 10));
            var evens = CollectionExtensions.LiveWhere<int>(source, x => x % 2 == 0);
            var page = CollectionExtensions.LivePage<int>(source, 3, 1);
            var target = new List<int>();
            CollectionExtensions.SyncOneWay<int>(source, target);
            Assert.Equal(new[] { 2, 4, 6, 8, 10 }, evens);
            Assert.Equal(new[] { 4, 5, 6 }, page);

            source.Add(12);
            source.Remove(4);
            source.Insert(0, 0);
            Assert.Equal(source.Where(x => x % 2 == 0), evens);
            Assert.Equal(source.Skip(3).Take(3), page);
            Assert.Equal(source.OrderBy(x => x), target.OrderBy(x => x));

            // The last page runs off the end of the source.
            var last = CollectionExtensions.LivePage<int>(source, 4, 2);
            Assert.Equal(source.Skip(8), last);
        }
    }
}
