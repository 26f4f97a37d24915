/*
 * Checks that queries run on an IndexedCollection return what LINQ to Objects returns on a list
 * copy of the same objects. It also checks when those queries read items and when they answer from
 * an index. Items share one ReadCounter, whose count goes up on every read of Value, so a test can
 * tell an index lookup from a scan. The Create helpers build rows, items and tags with known
 * values. SameItems sorts both sides by a key before comparing, so result order only matters where
 * a test asserts it directly. Other tests cover Indexed() hints, a required index that is missing,
 * and keeping or dropping an ordering under a filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using Xunit;

namespace ObservableLinq.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// One instance is shared by every item of a collection; tests set Reads back to zero
        /// before the part they measure.
        /// </summary>
        public class ReadCounter
        {
            public int Reads;
        }

        public class Item
        {
            private readonly ReadCounter _counter;
            /// <summary>
            /// Backs Value, so the constructor and the setter change it without adding to the read
            /// count.
            /// </summary>
            private int _value;

            public Item(ReadCounter counter, int id, int value, string name)
            {
                _counter = counter;
                Id = id;
                _value = value;
                Name = name;
            }

            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Derived from Id, so it ranges over 0 to 3; for example, Id 6 gives Group 2, which
            /// makes four groups for the 40 items.
            /// </summary>
            public int Group { get { return Id % 4; } }

            // Counts reads, so a test can tell an index lookup from a scan of every item.
            public int Value
            {
                get { _counter.Reads++; return _value; }
                set { _value = value; }
            }
        }

        public class Tag
        {
            public int Value { get; set; }
            public string Label { get; set; }
        }

        public class Row
        {
            public int Id { get; set; }
            public int A { get; set; }
            public int B { get; set; }
            public int C { get; set; }
            public string S { get; set; }
        }

        /// <summary>
        /// The length of a sets the row count, and b, c and s must be at least that long when
        /// given. Missing b or c give 0, and a missing s cycles "a", "b", "c" by i % 3, so row 4
        /// gets "b". No index is added here; each caller adds its own.
        /// </summary>
        private static IndexedCollection<Row> CreateRows(int[] a, int[] b = null, int[] c = null, string[] s = null)
        {
            var rows = new IndexedCollection<Row>();
            for (int i = 0; i < a.Length; i++)
                rows.Add(new Row { Id = i, A = a[i], B = b == null ? 0 : b[i], C = c == null ? 0 : c[i], S = s == null ? "abc".Substring(i % 3, 1) : s[i] });
            return rows;
        }

        /// <summary>
        /// Values are (i * 7) % 23 and fall in 0 to 22; for example, i = 5 gives 35 % 23 = 12, so
        /// several items share a Value. Names cycle through n0 to n8, and the Value index is added
        /// only after all items are in.
        /// </summary>
        private static IndexedCollection<Item> CreateItems(ReadCounter counter)
        {
            var items = new IndexedCollection<Item>();
            for (int i = 0; i < 40; i++)
                items.Add(new Item(counter, i, (i * 7) % 23, "n" + (i % 9)));
            items.Indexes.Add(x => x.Value);
            return items;
        }

        /// <summary>
        /// Tags have the even Values 0 to 28, so items with an odd Value match no tag: Join drops
        /// them and GroupJoin gives them an empty group.
        /// </summary>
        private static IndexedCollection<Tag> CreateTags()
        {
            var tags = new IndexedCollection<Tag>();
            for (int i = 0; i < 30; i += 2)
                tags.Add(new Tag { Value = i, Label = "t" + i });
            tags.Indexes.Add(t => t.Value);
            return tags;
        }

        /// <summary>
        /// Sorting both sides by the key makes the check independent of result order. Items compare
        /// by reference, which works because the list copy holds the same objects.
        /// </summary>
        private static void SameItems<T, TKey>(IEnumerable<T> expected, IEnumerable<T> actual, Func<T, TKey> key)
        {
            Assert.Equal(expected.OrderBy(key).ToList(), actual.OrderBy(key).ToList());
        }

        [Fact]
        public void IndexedQueriesGiveTheResultsOfLinqToObjects()
        {
            var counter = new ReadCounter();
            var items = CreateItems(counter);
            var tags = CreateTags();
            // Typed as IEnumerable so the operators below bind to Enumerable and give the
            // reference results for the indexed queries beside them.
            IEnumerable<Item> plain = items.ToList();
            // Captured locals, so the predicate reads closure fields rather than constants.
            int low = 5, high = 12;

            SameItems(plain.Where(x => x.Value == 7), items.Where(x => x.Value == 7), x => x.Id);
            SameItems(plain.Where(x => x.Value > 15), items.Where(x => x.Value > 15), x => x.Id);
            SameItems(plain.Where(x => x.Value <= 3), items.Where(x => x.Value <= 3), x => x.Id);
            SameItems(plain.Where(x => x.Value >= low && x.Value < high), items.Where(x => x.Value >= low && x.Value < high), x => x.Id);
            SameItems(plain.Where(x => x.Value > 4 && x.Name == "n2"), items.Where(x => x.Value > 4 && x.Name == "n2"), x => x.Id);

            // No index on Name exists yet, and the Indexed() query on the next line creates one.
            Assert.Null(items.Indexes.Find(x => x.Name));
            SameItems(plain.Where(x => x.Name == "n3"), items.Where(x => x.Name.Indexed() == "n3"), x => x.Id);
            Assert.NotNull(items.Indexes.Find(x => x.Name));

            SameItems(plain.Select(x => x.Id * 2), items.Select(x => x.Id * 2), x => x);
            SameItems(plain.SelectMany(x => new[] { x.Id, -x.Id }, (x, y) => y + x.Value), items.SelectMany(x => new[] { x.Id, -x.Id }, (x, y) => y + x.Value), x => x);
            SameItems(plain.Join(tags, x => x.Value, t => t.Value, (x, t) => x.Id + ":" + t.Label),
                items.Join(tags, x => x.Value, t => t.Value, (x, t) => x.Id + ":" + t.Label), x => x);
            SameItems(plain.GroupJoin(tags, x => x.Value, t => t.Value, (x, ts) => x.Id + ":" + string.Join(",", ts.Select(t => t.Label))),
                items.GroupJoin(tags, x => x.Value, t => t.Value, (x, ts) => x.Id + ":" + string.Join(",", ts.Select(t => t.Label))), x => x);
            SameItems(plain.SelectMany(x => tags, (x, t) => x.Id + ":" + t.Label), items.SelectMany(x => tags, (x, t) => x.Id + ":" + t.Label), x => x);
            SameItems(plain.GroupBy(x => x.Group, (k, g) => k + ":" + g.Sum(x => x.Id)), items.GroupBy(x => x.Group, (k, g) => k + ":" + g.Sum(x => x.Id)), x => x);
            // The groups from the indexed collection are turned into a list before Select, then
            // compared as "key:sum" strings.
            SameItems(plain.GroupBy(x => x.Value, x => x.Id).Select(g => g.Key + ":" + g.Sum()), items.GroupBy(x => x.Value, x => x.Id).ToList().Select(g => g.Key + ":" + g.Sum()), x => x);
            // Compared in exact order, but by Value only, because items with equal Values may come
            // out in a different order.
            Assert.Equal(plain.OrderBy(x => x.Value).Select(x => x.Value), items.OrderBy(x => x.Value).Select(x => x.Value));
            Assert.Equal(plain.OrderByDescending(x => x.Name).Select(x => x.Name), items.OrderByDescending(x => x.Name).Select(x => x.Name));

            // A string index whose culture equals the current one, as another instance, still serves the query.
            var rows = CreateRows(new[] { 1, 2, 3, 4 });
            // The culture is a new CultureInfo built from the current culture's name, so it equals
            // the current culture without being the same instance.
            rows.Indexes.Add(x => x.S, false, false, new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name));
            SameItems(rows.ToList().Where(x => x.S == "b"), rows.Where(x => x.S == "b"), x => x.Id);
            // Plain keys come in first-appearance order a, b, c, which already matches the sorted
            // keys from the indexed side.
            Assert.Equal(rows.ToList().GroupBy(x => x.S).Select(g => g.Key), rows.GroupBy(x => x.S).Select(g => g.Key).OrderBy(k => k));
        }

        [Fact]
        public void CombinedPredicatesOnIndexesGiveTheResultsOfLinqToObjects()
        {
            // Rows have A values 20, 25, 30, 35 and 40, so each key names exactly one row.
            var byA = CreateRows(new[] { 20, 25, 30, 35, 40 });
            byA.Indexes.Add(x => x.A);
            var small = CreateRows(new[] { 2, 3, 4 });
            var smallA = small.Indexes.Add(x => x.A);
            var byAB = CreateRows(new[] { 1, 1, 3, 7, 4 }, new[] { 5, 3, 1, 4, 0 });
            byAB.Indexes.Add(x => x.A);
            byAB.Indexes.Add(x => x.B);
            var hinted = CreateRows(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, new[] { 1, 4, 3, 5, 2, 6, 3, 7, 4 }, new[] { 3, 1, 3, 1, 2, 1, 3, 3, 1 });
            // Captured lists, so Contains is called on a closure field rather than an inline
            // array.
            var keys = new List<int> { 30 };
            var three = new List<int> { 3 };
            var arr = new[] { 2, 3 };
            var cases = new List<Tuple<IndexedCollection<Row>, Expression<Func<Row, bool>>>>();
            Action<IndexedCollection<Row>, Expression<Func<Row, bool>>> add = (c, p) => cases.Add(Tuple.Create(c, p));
            add(byA, x => x.A > 20 && (x.A == 25 || x.A == 30));
            add(byA, x => x.A > 20 && (x.A == 25 || x.A == 30 || x.A == 35));
            // The right side must bring back the row with A = 30 that the left side excludes,
            // giving A in 20, 25, 30 and 35.
            add(byA, x => (x.A < 40 && x.A != 30) || x.A == 30);
            add(byA, x => (x.A < 40 && x.A != 30) || keys.Contains(x.A));
            add(byA, x => (x.A >= 25 && x.A <= 35 && x.A != 30) || x.A == 30);
            add(byA, x => (x.A < 40 && x.A != 30) || x.A < 35);
            // Contradictory sides: no row with A = 3 has A < 2, so the result is empty.
            add(small, x => three.Contains(x.A) && x.A < 2);
            add(small, x => (x.A == 3 || x.A == 4) && x.A < 4);
            add(small, x => new[] { 3, 3 }.Contains(x.A));
            // A key list that repeats one key does not hide the keys of the other side of an ||.
            var rep = new List<int> { 30, 30, 30, 30 };
            add(byA, x => (x.A == 20 || x.A == 25) || rep.Contains(x.A));
            add(byA, x => rep.Contains(x.A) || (x.A == 20 || x.A == 25));
            add(byA, x => rep.Contains(x.A) || new[] { 20, 25 }.Contains(x.A));
            // Rows (A, B) are (1,5), (1,3), (3,1), (7,4) and (4,0); B > 3 keeps rows 0 and 3, and
            // A <= 2 leaves only row 0.
            add(byAB, x => x.B > 3 && x.A <= 2);
            add(byAB, x => x.A >= 0 && arr.Contains(x.B));
            add(hinted, x => x.S.Indexed() == "c" && x.B.Indexed() > 2 && (x.C == 3 || x.C == 1));
            foreach (var t in cases)
                SameItems(t.Item1.ToList().Where(t.Item2.Compile()), t.Item1.Where(t.Item2), x => x.Id);
            Assert.Empty(small.Where(x => x.A == 3 && x.A < 2).GroupBy(x => x.A));
            // The duplicated key 3 yields a single entry.
            Assert.Single(smallA.FindKeys(new[] { 3, 3 }, Order.Ascending));
            Assert.Single(hinted.Indexes.Find(x => x.S).Subindexes);

            // A condition between two bounds is kept, a hint leaves the collection's own indexes in place, and prefix tests joined by || unite.
            var ids = Enumerable.Range(1, 12).ToArray();
            // Rows 1 to 12 have A = i % 8, B = i % 5, C = i % 3, and S taken from a, b, bb, c by i
            // % 4.
            var own = CreateRows(ids.Select(i => i % 8).ToArray(), ids.Select(i => i % 5).ToArray(), ids.Select(i => i % 3).ToArray(), ids.Select(i => new[] { "a", "b", "bb", "c" }[i % 4]).ToArray());
            own.Indexes.Add(x => x.A);
            own.Indexes.Add(x => x.S);
            // Includes an empty range (A > 1, A == 4, A <= 3), a duplicated StartsWith on both
            // sides, and StartsWith("") on one side, which matches every row.
            foreach (var p in new Expression<Func<Row, bool>>[] { x => x.A > 1 && x.A % 2 == 0 && x.A <= 7, x => x.A > 1 && x.A == 4 && x.A <= 3,
                x => x.B.Indexed() > 1 && x.B == 4 && x.B.Indexed() <= 7, x => x.A.Indexed() < 2 || x.C == 2, x => x.A.Indexed() == 2 || x.S.Indexed() == "b",
                x => x.C >= 1 && x.A.Indexed() <= 3, x => x.S == "b" && x.B.Indexed() == 1 && (x.S.Indexed() == "bb" || x.B.Indexed() == 4),
                x => x.S.StartsWith("ba") || x.S.StartsWith("c"), x => x.S.StartsWith("b") || x.S.StartsWith("b"), x => x.S.Indexed().StartsWith("ba") || x.S.Indexed().StartsWith("c"),
                x => (x.S.StartsWith("b") || x.S.StartsWith("c")) && x.A > 2, x => x.S.StartsWith("ba") || x.S.Indexed().StartsWith("") })
            {
                SameItems(own.ToList().Where(p.Compile()), own.Where(p), x => x.Id);
                // A hint on a column must not replace the index the collection already had on it.
                Assert.NotNull(own.Indexes.Find(x => x.A));
                Assert.NotNull(own.Indexes.Find(x => x.S));
            }

            // A || on one index keeps the key test an && folded into one side, and does not join two sides on a subindex under different keys of its index.
            var twelve = Enumerable.Range(0, 12).ToArray();
            // B is i % 3 and S cycles a, ab, b, ba, so several pairs of strings share a prefix.
            var folded = CreateRows(twelve, twelve.Select(i => i % 3).ToArray(), null, twelve.Select(i => new[] { "a", "ab", "b", "ba" }[i % 4]).ToArray());
            folded.Indexes.Add(x => x.B);
            folded.Indexes.Add(x => x.S);
            var sixteen = Enumerable.Range(0, 16).ToArray();
            var underC = CreateRows(sixteen, sixteen.Select(i => i % 8).ToArray(), sixteen.Select(i => 3 * i % 8).ToArray());
            underC.Indexes.Add(x => x.C).Subindexes.Add(x => x.B);
            var byB = CreateRows(sixteen, sixteen.Select(i => i % 8).ToArray());
            byB.Indexes.Add(x => x.B);
            cases.Clear();
            // The right side is empty (B == 1 and B <= 0), so the result is just the rows with B
            // == 2.
            add(folded, x => x.B == 2 || (x.B == 1 && x.B <= 0));
            add(folded, x => (x.B == 1 && x.B <= -1) || x.B == -1);
            add(folded, x => x.B == 0 || ((x.B == 1 || x.B == 2) && x.B >= 2));
            add(folded, x => (x.S == "a" && x.S != "a") || x.S == "b");
            // C is 3i % 8 and B is i % 8; the first side matches Ids 7 and 15, and the second
            // matches Ids 3 and 11.
            add(underC, x => (x.C == 5 && x.B == 7) || (x.C == 1 && x.B == 3));
            add(underC, x => (x.C == 5 && (x.B == 7 || x.B == 5)) || (x.C == 1 && (x.B == 3 || x.B == 4)));
            add(underC, x => (x.C > 4 && x.B >= 0) || (x.C < 2 && x.B >= 0));
            // Keeps rows with B in 2, 4, 6 and 7.
            add(byB, x => x.B >= 1 && ((x.B >= 4 && x.B != 5) || x.B == 2));
            foreach (var t in cases)
                SameItems(t.Item1.ToList().Where(t.Item2.Compile()), t.Item1.Where(t.Item2), x => x.Id);

            // A subindex under the filtered index serves each key of the filter on its own.
            var byC = CreateRows(new[] { 2, 1, 2 }, null, new[] { 0, 1, 1 });
            byC.Indexes.Add(x => x.A);
            byC.Indexes.Add(x => x.C).Subindexes.Add(x => x.A);
            // Every row has C < 5, so the filter keeps all three and the ordering and grouping
            // come from the subindex under each C key.
            var plainC = byC.ToList().Where(x => x.C < 5);
            Assert.Equal(plainC.OrderBy(x => x.A).Select(x => x.A), byC.Where(x => x.C < 5).OrderBy(x => x.A).Select(x => x.A));
            SameItems(plainC.GroupBy(x => x.A, (k, g) => k + ":" + g.Count()), byC.Where(x => x.C < 5).GroupBy(x => x.A, (k, g) => k + ":" + g.Count()), x => x);
            // ...and so does a subindex two levels down.
            var sixty = Enumerable.Range(0, 60).ToArray();
            // A is i % 8, B is i % 3, and S comes from seven strings by i % 7, four of which start
            // with "b".
            var deep = CreateRows(sixty.Select(i => i % 8).ToArray(), sixty.Select(i => i % 3).ToArray(), null, sixty.Select(i => new[] { "a", "ab", "b", "ba", "bb", "bbc", "c" }[i % 7]).ToArray());
            deep.Indexes.Add(x => x.A).Subindexes.Add(x => x.S).Subindexes.Add(x => x.B);
            SameItems(deep.ToList().Where(x => x.A >= 5 && x.S.StartsWith("b") && x.B == 1).GroupBy(x => x.A, (k, g) => k + ":" + g.Sum(x => x.Id)), deep.Where(x => x.A >= 5 && x.S.StartsWith("b") && x.B == 1).GroupBy(x => x.A, (k, g) => k + ":" + g.Sum(x => x.Id)), x => x);
            // ...and three levels down, with the third level added by hand, by a query's hint, or added and removed, beside other subindexes.
            var n = Enumerable.Range(0, 54).ToArray();
            // Step 1 builds the C level under B by hand. Step 3 leaves it for the hint on C to
            // create. Step 4 adds it, removes it again, and also adds and removes a sibling
            // subindex on Id.
            foreach (var step in new[] { 1, 3, 4 })
            {
                // 54 rows with A = i / 18 (0 to 2), B = i / 2 % 3, C = 7i % 3, and S chosen by i /
                // 6 % 3.
                var tree = CreateRows(n.Select(i => i / 18).ToArray(), n.Select(i => i / 2 % 3).ToArray(), n.Select(i => 7 * i % 3).ToArray(), n.Select(i => "abc".Substring(i / 6 % 3, 1)).ToArray());
                var a = tree.Indexes.Add(x => x.A);
                a.Subindexes.Add(x => x.C);
                var s = a.Subindexes.Add(x => x.S);
                var y = step == 4 ? s.Subindexes.Add(x => x.Id) : null;
                var b = s.Subindexes.Add(x => x.B);
                var cc = step != 3 ? b.Subindexes.Add(x => x.C) : null;
                if (step == 4)
                {
                    s.Subindexes.Remove(y);
                    b.Subindexes.Remove(cc);
                    Assert.Empty(b.Subindexes);
                }
                Expression<Func<Row, bool>> p = x => x.A == 1 && x.S == "c" && x.B == 1 && x.C.Indexed() <= 1;
                SameItems(tree.ToList().Where(p.Compile()), tree.Where(p), x => x.Id);
                // The row added and the row removed at position 33 check that the index tree is
                // kept up to date for the same query run again.
                tree.Add(new Row { Id = 54, A = 1, B = 1, S = "c" });
                tree.RemoveAt(33);
                SameItems(tree.ToList().Where(p.Compile()), tree.Where(p), x => x.Id);
            }

            // A composite key found through a chain of subindexes in another order than its parts gets each part from its own level.
            var chain = CreateRows(n.Select(i => i % 2).ToArray(), n.Select(i => i % 3).ToArray(), n.Select(i => i % 4).ToArray());
            chain.Indexes.Add(x => x.B).Subindexes.Add(x => x.C).Subindexes.Add(x => x.A);
            SameItems(chain.ToList().GroupBy(x => new { x.A, x.B, x.C }, (k, g) => k + ":" + g.Count()), chain.GroupBy(x => new { x.A, x.B, x.C }, (k, g) => k + ":" + g.Count()), x => x);

            // Joins built under one culture sort by the current one after it changes.
            var named = CreateRows(new[] { 1, 2, 3 }, s: new[] { "zeta", "alpha", "\u00e4rla" });
            var list = named.ToList();
            // Both queries are deferred, so they are run again inside each culture when the
            // assertions enumerate them.
            var groupJoin = named.GroupJoin(list, o => o.S, i => i.S, (o, g) => new { o, g }).OrderBy(r => r.o.S).Select(r => r.o.S);
            var join = named.Join(list, o => o.S, i => i.S, (o, i) => new { o, i }).OrderBy(r => r.o.S).Select(r => r.o.S);
            var thread = System.Threading.Thread.CurrentThread;
            var culture = thread.CurrentCulture;
            try
            {
                foreach (var name in new[] { "en-US", "sv-SE" })
                {
                    thread.CurrentCulture = new System.Globalization.CultureInfo(name);
                    Assert.Equal(list.Select(x => x.S).OrderBy(x => x), groupJoin);
                    Assert.Equal(list.Select(x => x.S).OrderBy(x => x), join);
                }
            }
            finally
            {
                // Restores the thread culture even if an assertion fails, so later tests run under
                // the culture they started with.
                thread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PredicatesOnTheIndexedKeyAreAnsweredByTheIndex()
        {
            var counter = new ReadCounter();
            var items = CreateItems(counter);

            // Set to zero after CreateItems, so reads made while building the collection and its
            // index do not count.
            counter.Reads = 0;
            var equal = items.Where(x => x.Value == 7).ToList();
            // No reads at all means the equality was answered from the Value index.
            Assert.Equal(0, counter.Reads);

            // Both bounds of the range are answered by the index, so no item is checked against either.
            var range = items.Where(x => x.Value > 10 && x.Value <= 13).ToList();
            Assert.Equal(0, counter.Reads);

            // Count reads values, which is why the counts are checked only after the read
            // assertions.
            Assert.Equal(items.Count(x => x.Value == 7), equal.Count);
            Assert.Equal(items.Count(x => x.Value > 10 && x.Value <= 13), range.Count);
        }

        [Fact]
        public void APredicateNoIndexFitsScansEveryItem()
        {
            var counter = new ReadCounter();
            var items = CreateItems(counter);

            counter.Reads = 0;
            var odd = items.Where(x => x.Value % 2 == 1).ToList();

            // At least one read per item shows that every item was tested by the predicate.
            Assert.True(counter.Reads >= items.Count);
            // Compared without sorting, so the scan must also keep collection order.
            Assert.Equal(items.ToList().Where(x => x.Value % 2 == 1).Select(x => x.Id), odd.Select(x => x.Id));
        }

        [Fact]
        public void ARequiredIndexThatCannotBeUsedFails()
        {
            var items = CreateItems(new ReadCounter());

            Assert.Throws<QueryOptimizationException>(() =>
                items.Where(x => x.Name.Indexed(IndexingHintAction.UseExistingIndex) == "n1").ToList());
            Assert.Null(items.Indexes.Find(x => x.Name));
        }

        [Fact]
        public void OrderIsKeptOrDroppedAsAsked()
        {
            var items = CreateItems(new ReadCounter());
            // OrderBy is stable, so items with equal names keep their collection order in this
            // reference list.
            var byName = items.ToList().OrderBy(x => x.Name).Where(x => x.Value > 8).ToList();

            // Kept when asked: the filter keeps the order of the ordering below it.
            var kept = items.OrderBy(x => x.Name).Where(x => x.Value > 8, true);
            Assert.Contains("Ordering", kept.ToString());
            // Compared by Name in exact order; items with tied names have equal strings, so ties
            // cannot make the check fail.
            Assert.Equal(byName.Select(x => x.Name), kept.Select(x => x.Name).ToList());
            SameItems(byName, kept, x => x.Id);

            // Dropped otherwise: the optimizer removes the ordering below the filter.
            var dropped = items.OrderBy(x => x.Name).Where(x => x.Value > 8);
            Assert.DoesNotContain("Ordering", dropped.ToString());
            SameItems(byName, dropped, x => x.Id);

            // An ordering above a filter is served in the requested direction.
            var descending = items.Where(x => x.Value > 8).OrderByDescending(x => x.Value).Select(x => x.Value).ToList();
            // Compares Values in exact descending order against the same filter run on a list
            // copy.
            Assert.Equal(items.ToList().Where(x => x.Value > 8).Select(x => x.Value).OrderByDescending(v => v), descending);
        }
    }
}
