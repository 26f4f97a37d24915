using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.LiveViews;
using Xunit;

namespace ObservableLinq.Tests
{
    public class EditingTests
    {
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

        public class City
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        class CountingTransaction : ITransaction
        {
            public int Opened, Closed;

            public IDisposable Scope()
            {
                Opened++;
                return C1.LiveLinq.Utils.Disposable.Create(() => Closed++);
            }
        }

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
        public void EditsThroughAWhereViewReachTheSource()
        {
            var people = People();
            var view = people.AsLive().Where(p => p.Age > 30);

            Assert.True(((ICollection<Person>)view).Remove(people[1]));

            var added = view.Rows.CreateRow();
            added["Name"] = "Eve";
            added["Age"] = 60;
            added.EndEdit();

            var cancelled = view.Rows.CreateRow();
            cancelled.CancelEdit();

            view.Rows.Cast<ViewRow>().First(r => (string)r["Name"] == "Cid")["Name"] = "Carl";
            view.Maintain();

            Assert.Equal(new[] { "Ann", "Carl", "Dan", "Eve" }, people.Select(p => p.Name));
            Assert.Equal(new[] { "Carl", "Dan", "Eve" }, view.Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public void ANewRowThatFailsTheFilterStaysInTheSourceOnly()
        {
            var people = People();
            var view = people.AsLive().Where(p => p.Age > 30);

            var added = view.Rows.CreateRow();
            added["Name"] = "Kim";
            added["Age"] = 10;
            added.EndEdit();
            view.Maintain();

            Assert.Contains(people, p => p.Name == "Kim");
            Assert.DoesNotContain(view, p => p.Name == "Kim");
        }

        [Fact]
        public void AnEditOfAProjectedMemberReachesTheSourceItem()
        {
            var people = People();
            var view = people.AsLive().Select(p => new { p.Name, p.Age });

            // Rows of a view of anonymous-type items are reached through its implementation.
            view.RootOp.AsRowSequence().Cast<ViewRow>().First(r => (string)r["Name"] == "Ann")["Name"] = "Anna";
            view.Maintain();

            Assert.Equal("Anna", people[0].Name);
            Assert.Contains("Anna", view.RootOp.AsRowSequence().Select(r => (string)r["Name"]));
        }

        [Fact]
        public void AJoinWritesToItsUpdatableSideOnly()
        {
            var people = People();
            var cities = new IndexedCollection<City>();
            cities.Add(new City { Id = 1, Name = "Rome" });
            cities.Add(new City { Id = 2, Name = "Oslo" });

            Assert.Throws<InvalidOperationException>(() =>
                people.AsLive().AsUpdatable().Join(cities.AsLive().AsUpdatable(), p => p.CityId, c => c.Id, (p, c) => new { p.Name, City = c.Name }));

            var join = people.AsLive().AsUpdatable().Join(cities.AsLive().AsUpdatable().AsNonUpdatable(), p => p.CityId, c => c.Id, (p, c) => new { p.Name, City = c.Name });
            var row = join.RootOp.AsRowSequence().First(r => (string)r["Name"] == "Cid");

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

            Assert.Throws<InvalidOperationException>(() => people.AsLive().Where(p => p.Age > 30).SetTransaction(transaction));

            view.SetTransaction(transaction);
            view.Rows.Cast<ViewRow>().First(r => (string)r["Name"] == "Bob")["Name"] = "Bert";

            Assert.Same(transaction, view.Transaction);
            Assert.Equal("Bert", people[1].Name);
            Assert.Equal(1, transaction.Opened);
            Assert.Equal(1, transaction.Closed);
        }
    }
}
