/*
 * Builds an indexed collection of three people, runs one query through an index on Age, then
 * builds a live view of the people over 30, sorted by name, and prints it before and after
 * changing an age and adding a person. Only the Age setter raises PropertyChanged, so only age
 * changes are reported to listeners; setting Name raises nothing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.LiveViews;

namespace Example
{
    public class Person : INotifyPropertyChanged
    {
        private int _age;

        public string Name { get; set; }

        public int Age
        {
            get { return _age; }
            set
            {
                _age = value;
                // Raised after the field is assigned, so a handler that reads Age sees the new
                // value; it fires even when the value does not change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Age)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public static class Program
    {
        public static void Main()
        {
            var people = new IndexedCollection<Person>();
            people.Add(new Person { Name = "Ann", Age = 34 });
            people.Add(new Person { Name = "Bob", Age = 25 });
            people.Add(new Person { Name = "Cid", Age = 41 });

            // An index on Age; Indexed() makes the query below find its items through it.
            people.Indexes.Add(p => p.Age);
            var over30 = people.Where(p => p.Age.Indexed() > 30).Select(p => p.Name);
            Console.WriteLine("Indexed query, Age > 30: " + string.Join(", ", over30));

            // A live view follows the collection.
            View<string> names = people.AsLive().Where(p => p.Age > 30).OrderBy(p => p.Name).Select(p => p.Name);
            Console.WriteLine("Live view: " + string.Join(", ", names));

            // The message below calls this item Bob; his age goes from 25 to 52, so he now passes
            // the Age > 30 filter, and the setter's notification reports the change.
            people[1].Age = 52;
            people.Add(new Person { Name = "Abe", Age = 60 });
            // Ann (34) and Cid (41) passed before; now Bob (52) and Abe (60) pass too, so ordered
            // by name the view reads Abe, Ann, Bob, Cid.
            Console.WriteLine("After Bob turns 52 and Abe (60) joins: " + string.Join(", ", names));
        }
    }
}
