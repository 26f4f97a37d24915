/*
 * Covers dynamic views over anonymous projections and their enhancement helper, the rule on
 * virtual properties for result types, and stand-alone sequence helpers checked against plain LINQ
 * results. Each test builds its own two products, pen at 2 and ink at 5, from Products(). The last
 * tests cover caching sequences and the exception types and messages of the Ensure and Assert
 * helpers.
 */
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
    public class HelpersTests
    {
        /// <summary>
        /// Only Name raises PropertyChanged; Price is a plain property.
        /// </summary>
        public class Product : INotifyPropertyChanged
        {
            string name;

            public string Name { get { return name; } set { name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name")); } }
            public int Price { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Name is virtual and Price is not; Select rejects this mix and reports Price as the
        /// offending property.
        /// </summary>
        public class Priced
        {
            public virtual string Name { get; set; }
            public int Price { get; set; }
        }

        /// <summary>
        /// Same shape as Priced, but the test registers it with View.AllowInResult before selecting
        /// into it.
        /// </summary>
        public class Labelled
        {
            public virtual string Name { get; set; }
            public int Price { get; set; }
        }

        static IndexedCollection<Product> Products()
        {
            var products = new IndexedCollection<Product>();
            products.Add(new Product { Name = "pen", Price = 2 });
            products.Add(new Product { Name = "ink", Price = 5 });
            return products;
        }

        /// <summary>
        /// Reads through TypeDescriptor, so descriptors that the item supplies itself are the ones
        /// used.
        /// </summary>
        static object Value(object item, string property)
        {
            return TypeDescriptor.GetProperties(item)[property].GetValue(item);
        }

        [Fact]
        public void AsDynamicGivesEnhancedItemsThatFollowTheSource()
        {
            var products = Products();
            View<object> view = products.AsLive().Select(p => new { p.Name, p.Price }).AsDynamic();

            // The item is an IViewRowItem exposing Name and Price in projection order, and the
            // view's ITypedList descriptors read the same values.
            var first = view.First();
            Assert.IsAssignableFrom<IViewRowItem>(first);
            Assert.Equal(new[] { "Name", "Price" }, TypeDescriptor.GetProperties(first).Cast<PropertyDescriptor>().Select(p => p.Name));
            Assert.Equal("pen", Value(first, "Name"));
            Assert.Equal(5, Value(view.ElementAt(1), "Price"));
            var typed = ((ITypedList)view).GetItemProperties(null);
            Assert.Equal(2, typed["Price"].GetValue(first));

            // After the source changes, Maintain is called before reading, and the item then shows
            // nib.
            products[0].Name = "nib";
            view.Maintain();
            Assert.Equal("nib", Value(view.First(), "Name"));
        }

        [Fact]
        public void SetThroughTheEnhancementHelperReachesPropertyChanged()
        {
            var products = Products();
            View<object> view = products.AsLive().Select(p => new { p.Name, p.Price }).AsDynamic();
            var item = view.First();
            var changed = new List<string>();
            ((INotifyPropertyChanged)item).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // The helper is reached through reflection on the generated item type's
            // EnhancementHelper property.
            var helper = (ViewItemEnhancementHelper)item.GetType().GetProperty("EnhancementHelper").GetValue(item, null);
            // Set returns true and writes through to the source product; Get then reads nib rather
            // than its none default.
            Assert.True(helper.Set("Name", "nib"));
            view.Maintain();

            Assert.Equal("nib", products[0].Name);
            Assert.Equal("nib", helper.Get("Name", "none"));
            // The helper's descriptors read the item it names as their owner.
            var described = (ICustomTypeDescriptor)helper;
            var name = described.GetProperties()["Name"];
            Assert.Equal("nib", name.GetValue(described.GetPropertyOwner(name)));
            Assert.Contains("Name", changed);
        }

        [Fact]
        public void AsDynamicNeedsASelectorCreatingAnAnonymousType()
        {
            var products = Products();
            // A selector yielding a plain string creates no anonymous type, so AsDynamic throws.
            Assert.Throws<NotSupportedException>(() => products.AsLive().Select(p => p.Name).AsDynamic());
        }

        [Fact]
        public void ATypeWithVirtualAndNonVirtualPropertiesNeedsAllowInResult()
        {
            var products = Products();
            var error = Assert.Throws<PropertyIsNotVirtualException>(() => products.AsLive().Select(p => new Priced { Name = p.Name, Price = p.Price }));
            Assert.Equal("Price", error.Property.Name);

            // Once registered, the mixed type is accepted and items come back as Labelled itself.
            View.AllowInResult(typeof(Labelled));
            var view = products.AsLive().Select(p => new Labelled { Name = p.Name, Price = p.Price });
            Assert.Equal(typeof(Labelled), view.First().GetType());
        }

        [Fact]
        public void SequenceAndAlgorithmsAgreeWithLinq()
        {
            // Sorting gives 1, 3, 5, 7, 9; in data, 9 sits at index 2, which is also ElementAt(2).
            var data = new[] { 5, 3, 9, 1, 7 };
            var sorted = data.ToList();
            sorted.QuickSort();

            Assert.Equal(data.OrderBy(x => x), sorted);
            Assert.Equal(sorted.BinarySearch(7), sorted.BinarySearch(7, x => x));
            Assert.Equal(data.Count(), data.ActualCount());
            Assert.Equal(data.ElementAt(2), data.ActualElementAt(2));
            Assert.Equal(Array.IndexOf(data, 9), data.IndexOf(x => x == 9));
            Assert.True(sorted.IsAscending(x => x));
            // data is not ascending, since 5 comes before 3.
            Assert.False(data.IsAscending(x => x));
            Assert.Equal(string.Join(",", data), data.ConcatString(","));
            Assert.True(data.SetEquals(sorted));

            // Shifting right moves the count items from index one place up, as shifting left moves them one down.
            var shifted = new[] { 1, 2, 3, 4, 5 };
            // Indices 1 and 2 (values 2, 3) move to 2 and 3 while index 1 keeps its 2: 1,2,2,3,5.
            // ShiftLeft then moves indices 2 and 3 (2, 3) down to 1 and 2: 1,2,3,3,5.
            C1.CollectionExtensions.ShiftRight(shifted, 1, 2);
            Assert.Equal(new[] { 1, 2, 2, 3, 5 }, shifted);
            C1.CollectionExtensions.ShiftLeft(shifted, 2, 2);
            Assert.Equal(new[] { 1, 2, 3, 3, 5 }, shifted);

            // Only 3 and 9 occur in both inputs, so the expected results are 33 and 99, taken from
            // LINQ Join in ascending order.
            var joined = data.MergeJoin(new[] { 9, 3, 4 }, x => x, y => y, Comparer<int>.Default, true, (x, y) => x * 10 + y);
            Assert.Equal(data.Join(new[] { 9, 3, 4 }, x => x, y => y, (x, y) => x * 10 + y).OrderBy(x => x), joined);
        }

        [Fact]
        public void ACachingSequenceReadsItsSourceOnce()
        {
            int reads = 0;
            // reads counts how many items the source has yielded.
            var cached = Enumerable.Range(1, 3).Select(x => { reads++; return x; }).WithCaching();

            Assert.Equal(new[] { 1, 2, 3 }, cached.ToArray());
            Assert.Equal(new[] { 1, 2, 3 }, cached.ToArray());
            // Two full reads cost three source reads; the second is served from the cache.
            Assert.Equal(3, reads);

            // After InvalidateCache, Count reads the source again: 3 more reads, 6 in all.
            cached.InvalidateCache();
            Assert.Equal(3, cached.Count);
            Assert.Equal(6, reads);
        }

        [Fact]
        public void EnsureAndAssertThrowTheirMessages()
        {
            // Both helpers throw an exception whose type is named AssertionException; the type is
            // compared by name only.
            var notEqual = Assert.ThrowsAny<Exception>(() => C1.Ensure.AreEqual(1, 2));
            Assert.Equal("AssertionException", notEqual.GetType().Name);
            Assert.StartsWith("Values are not equal: expected 1, actual 2.", notEqual.Message);

            var failed = Assert.ThrowsAny<Exception>(() => C1.Assert.Fail("broken"));
            Assert.Equal("AssertionException", failed.GetType().Name);
            Assert.Contains("broken", failed.Message);

            C1.Ensure.AreEqual(3, 3);

            // The params IsNull checks each value: nulls pass, a non-null value fails.
            C1.Ensure.IsNull(null, null);
            C1.Assert.IsNull(null, null);
            // The second value, x, is not null, so this IsNull call fails.
            Assert.Equal("AssertionException", Assert.ThrowsAny<Exception>(() => C1.Ensure.IsNull(null, "x")).GetType().Name);
        }
    }
}
