/*
 * Checks that live aggregates built over a live view of an IndexedCollection keep matching a fresh
 * LINQ computation over the source after adds, removes, replacements, property changes, clears and
 * batched updates. They also check when the aggregates raise PropertyChanged. Each test fills a
 * collection, wraps it with AsLive, creates the aggregates, changes the source and then compares
 * each Value with the plain LINQ result.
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
    public class AggregateTests
    {
        public class Item : INotifyPropertyChanged
        {
            int price;
            int? discount;
            public int Price { get { return price; } set { price = value; Changed("Price"); } }
            public int? Discount { get { return discount; } set { discount = value; Changed("Discount"); } }
            public event PropertyChangedEventHandler PropertyChanged;
            void Changed(string property) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(property)); }
        }

        [Fact]
        public void AggregatesFollowAddsRemovesAndValueChanges()
        {
            var numbers = new IndexedCollection<int>();
            foreach (var n in new[] { 5, 3, 9, 1, 7, 2, 8, 6, 4, 12, 10, 11 })
                numbers.Add(n);
            var view = numbers.AsLive();
            var sum = view.LiveSum();
            var count = view.LiveCount();
            var evens = view.LiveCount(n => n % 2 == 0);
            var average = view.LiveAverage();
            var min = view.LiveMin();
            var max = view.LiveMax();
            // The seed is 1; each added item multiplies the state, and each removed item divides
            // it back out. The third function tells whether a removal may be undone this way, so a
            // zero item, which cannot be divided out, is refused. For the twelve starting numbers
            // the product is 12! = 479001600, which fits in a long.
            var product = view.LiveAggregate(1L, (a, n) => a * n, (a, n) => a / n, (a, n) => n != 0);
            var notices = new List<string>();
            ((INotifyPropertyChanged)sum).PropertyChanged += (s, e) => notices.Add(e.PropertyName);

            // Every aggregate is compared with LINQ run again over the current contents, so the
            // check holds after any sequence of changes. The average is compared to 10 decimal
            // places.
            Action check = () =>
            {
                Assert.Equal(numbers.Sum(), sum.Value);
                Assert.Equal(numbers.Count, count.Value);
                Assert.Equal(numbers.Count(n => n % 2 == 0), evens.Value);
                Assert.Equal(numbers.Average(), average.Value, 10);
                Assert.Equal(numbers.Min(), min.Value);
                Assert.Equal(numbers.Max(), max.Value);
                Assert.Equal(numbers.Aggregate(1L, (a, n) => a * n), product.Value);
            };
            check();

            numbers.Add(20);
            numbers.Remove(1);
            // This replaces an item in place, so the sum and product must take out the old value
            // and take in the new one.
            numbers[0] = 15;
            check();
            Assert.Contains("Value", notices);
            // Asking the same view for LiveSum again must return the existing aggregate object
            // rather than a new one.
            Assert.Same(sum, view.LiveSum());

            // Clearing resets the source; the new sum is reported.
            notices.Clear();
            numbers.Clear();
            Assert.Equal(0, sum.Value);
            Assert.Equal(new[] { "Value" }, notices);
        }

        [Fact]
        public void MinAndMaxAreRecomputedWhenTheExtremeItemLeaves()
        {
            // The maximum 9 appears twice, so removing one copy must leave the maximum unchanged.
            var numbers = new IndexedCollection<int> { 4, 9, 1, 9 };
            var view = numbers.AsLive();
            var min = view.LiveMin();
            var max = view.LiveMax();
            // Taking the maximum out of the state is refused, so removing it rebuilds the value.
            var top = view.LiveAggregate((a, n) => Math.Max(a, n), (a, n) => a, (a, n) => n < a);
            var maxNotices = 0;
            ((INotifyPropertyChanged)max).PropertyChanged += (s, e) => maxNotices++;
            numbers.Remove(1);
            numbers.Remove(9);
            Assert.Equal(4, min.Value);
            Assert.Equal(9, max.Value);
            Assert.Equal(9, top.Value);
            // Removing the first 9 leaves the value at 9, so no notice is raised.
            Assert.Equal(0, maxNotices);
            numbers.Remove(9);
            Assert.Equal(4, max.Value);
            Assert.Equal(4, top.Value);
            // The rebuild after the last 9 left is reported once.
            Assert.Equal(1, maxNotices);
        }

        [Fact]
        public void SelectorsAndNullableInputsSkipNulls()
        {
            // The discounts are 1, null and 4. Nullable aggregates skip the null, so the sum is 5,
            // the maximum is 4 and the average is (1 + 4) / 2 = 2.5, as LINQ gives.
            var items = new IndexedCollection<Item>
            {
                new Item { Price = 3, Discount = 1 },
                new Item { Price = 5, Discount = null },
                new Item { Price = 7, Discount = 4 },
            };
            var view = items.AsLive();
            var total = view.LiveSum(i => i.Price);
            var discounts = view.LiveSum(i => i.Discount);
            var maxDiscount = view.LiveMax(i => i.Discount);
            var averageDiscount = view.LiveAverage(i => i.Discount);
            Assert.Equal(items.Average(i => i.Discount), averageDiscount.Value);
            Assert.Equal(15, total.Value);
            Assert.Equal(5, discounts.Value);
            Assert.Equal(4, maxDiscount.Value);

            items[1].Discount = 7;
            items[0].Price = 10;
            // The price of the first item rises from 3 to 10, so the total becomes 10 + 5 + 7 =
            // 22.
            Assert.Equal(22, total.Value);
            Assert.Equal(items.Sum(i => i.Discount), discounts.Value);
            Assert.Equal(items.Max(i => i.Discount), maxDiscount.Value);
            Assert.Equal(items.Average(i => i.Discount), averageDiscount.Value);

            foreach (var item in items)
                item.Discount = null;
            // With every discount null, the nullable average and maximum become null, as in LINQ.
            Assert.Null(averageDiscount.Value);
            Assert.Null(maxDiscount.Value);

            // A view of nullable values whose null rows later get a value or leave.
            var values = view.Select(i => i.Discount);
            var max = values.LiveMax();
            var sum = values.LiveSum();
            Assert.Null(max.Value);
            Assert.Equal(0, sum.Value);
            // Two null rows get the values 5 and 2, and the third row, whose discount is null,
            // leaves. That gives a maximum of 5 and a sum of 7.
            items[0].Discount = 5;
            items[1].Discount = 2;
            items.Remove(items[2]);
            Assert.Equal(5, max.Value);
            Assert.Equal(7, sum.Value);
        }

        [Fact]
        public void OtherPredicatesSelectorsOrSeedsGiveOtherAggregates()
        {
            // Over 1, 5 and 8, a maximum of -n is -1 and of n * 2 is 16. A sum seeded with 0 is
            // 14, and with 100 it is 114.
            var view = new IndexedCollection<int> { 1, 5, 8 }.AsLive();
            Assert.Equal(1, view.LiveCount(n => n > 6).Value);
            Assert.Equal(2, view.LiveCount(n => n < 6).Value);
            Assert.Equal(-1, view.LiveMax(n => -n).Value);
            Assert.Equal(16, view.LiveMax(n => n * 2).Value);
            Assert.Equal(14, view.LiveAggregate(0, (a, n) => a + n, (a, n) => a - n, (a, n) => true).Value);
            Assert.Equal(114, view.LiveAggregate(100, (a, n) => a + n, (a, n) => a - n, (a, n) => true).Value);
            // Two separately written but identical predicates must return the same aggregate
            // object.
            Assert.Same(view.LiveCount(n => n > 6), view.LiveCount(n => n > 6));
        }

        [Fact]
        public void EmptySources()
        {
            var view = new IndexedCollection<int>().AsLive();
            Assert.Equal(0, view.LiveSum().Value);
            Assert.Equal(0, view.LiveCount().Value);
            // Like LINQ Max on an empty non-nullable sequence, the value cannot be produced and an
            // exception is expected. The nullable form gives null instead.
            Assert.ThrowsAny<Exception>(() => view.LiveMax().Value);
            Assert.Null(new IndexedCollection<int?>().AsLive().LiveMax().Value);

            // A batch ends in a reset; filling the empty source is reported, though the value
            // equals the empty one.
            var numbers = new IndexedCollection<int>();
            var max = numbers.AsLive().LiveMax();
            var notices = 0;
            ((INotifyPropertyChanged)max).PropertyChanged += (s, e) => notices++;
            numbers.BeginUpdate();
            numbers.Add(0);
            numbers.EndUpdate();
            Assert.Equal(0, max.Value);
            Assert.Equal(1, notices);
        }
    }
}
