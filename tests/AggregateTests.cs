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
            var product = view.LiveAggregate(1L, (a, n) => a * n, (a, n) => a / n, (a, n) => n != 0);
            var notices = new List<string>();
            ((INotifyPropertyChanged)sum).PropertyChanged += (s, e) => notices.Add(e.PropertyName);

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
            numbers[0] = 15;
            check();
            Assert.Contains("Value", notices);
            Assert.Same(sum, view.LiveSum());
        }

        [Fact]
        public void MinAndMaxAreRecomputedWhenTheExtremeItemLeaves()
        {
            var numbers = new IndexedCollection<int> { 4, 9, 1, 9 };
            var view = numbers.AsLive();
            var min = view.LiveMin();
            var max = view.LiveMax();
            // Taking the maximum out of the state is refused, so removing it rebuilds the value.
            var top = view.LiveAggregate((a, n) => Math.Max(a, n), (a, n) => a, (a, n) => n < a);
            numbers.Remove(1);
            numbers.Remove(9);
            Assert.Equal(4, min.Value);
            Assert.Equal(9, max.Value);
            Assert.Equal(9, top.Value);
            numbers.Remove(9);
            Assert.Equal(4, max.Value);
            Assert.Equal(4, top.Value);
        }

        [Fact]
        public void SelectorsAndNullableInputsSkipNulls()
        {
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
            Assert.Equal(15, total.Value);
            Assert.Equal(5, discounts.Value);
            Assert.Equal(4, maxDiscount.Value);

            items[1].Discount = 7;
            items[0].Price = 10;
            Assert.Equal(22, total.Value);
            Assert.Equal(items.Sum(i => i.Discount), discounts.Value);
            Assert.Equal(items.Max(i => i.Discount), maxDiscount.Value);
        }

        [Fact]
        public void EmptySources()
        {
            var view = new IndexedCollection<int>().AsLive();
            Assert.Equal(0, view.LiveSum().Value);
            Assert.Equal(0, view.LiveCount().Value);
            Assert.ThrowsAny<Exception>(() => view.LiveMax().Value);
            Assert.Null(new IndexedCollection<int?>().AsLive().LiveMax().Value);
        }
    }
}
