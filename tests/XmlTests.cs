/*
 * Checks live views over LINQ to XML documents against the same queries run directly on the tree,
 * after the tree is edited. Document builds a root with twelve item elements, each with a city
 * attribute and a name child, and Names reads the name texts sorted ordinally so views that do not
 * promise an order can be compared. The tests cover element and attribute axes, renames that move
 * an element into or out of a selected name, edits deep inside an item or in a text node, and
 * moves and removals of nodes, each done both plainly and between BeginUpdate and EndUpdate.
 */
using System.Linq;
using System.Xml.Linq;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;
using Xunit;

namespace ObservableLinq.Tests
{
    public class XmlTests
    {
        /// <summary>
        /// Items 3, 6, 9 and 12 (i % 3 == 0) get city Rome and the other eight Oslo; item i has the
        /// name text "n" + i.
        /// </summary>
        static XDocument Document()
        {
            return new XDocument(new XElement("root",
                Enumerable.Range(1, 12).Select(i => new XElement("item",
                    new XAttribute("city", i % 3 == 0 ? "Rome" : "Oslo"),
                    new XElement("name", "n" + i)))));
        }

        static string[] Names(System.Collections.Generic.IEnumerable<XElement> items)
        {
            // Ordinal sorting puts "n12" before "n3", which is why the Rome list below reads n12,
            // n3, n6, n9.
            return items.Select(e => (string)e.Element("name")).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ElementsAndWhereViewsFollowTheDocument()
        {
            var doc = Document();
            var items = doc.AsLive().Root().Elements("item");
            var inRome = items.Where(e => (string)e.Attribute("city") == "Rome");
            // Same filter as inRome but through AsIndexed and IndexedAttribute; both must give the
            // same names before and after the edits.
            var hinted = items.AsIndexed().Where(e => (string)e.IndexedAttribute("city") == "Rome");
            Assert.Equal(12, items.Count);
            Assert.Equal(new[] { "n12", "n3", "n6", "n9" }, Names(inRome));
            Assert.Equal(Names(inRome), Names(hinted));

            // Three edits: n13 joins in Rome, n3 (a Rome item) is removed, and n1 moves from Oslo
            // to Rome, giving n1, n12, n13, n6, n9.
            doc.Root.Add(new XElement("item", new XAttribute("city", "Rome"), new XElement("name", "n13")));
            doc.Root.Elements("item").First(e => (string)e.Element("name") == "n3").Remove();
            doc.Root.Elements("item").First().SetAttributeValue("city", "Rome");
            var expected = Names(doc.Root.Elements("item").Where(e => (string)e.Attribute("city") == "Rome"));
            // Twelve items, plus n13, minus n3.
            Assert.Equal(13 - 1, items.Count);
            Assert.Equal(expected, Names(inRome));
            Assert.Equal(expected, Names(hinted));
        }

        [Fact]
        public void DescendantsAndAttributesMatchTheDocumentAxes()
        {
            var doc = Document();
            var live = doc.AsLive();
            Assert.Equal(doc.Descendants("name").Select(e => e.Value), live.Descendants("name").Select(e => e.Value));
            Assert.Equal(doc.Root.Elements().Attributes("city").Select(a => a.Value), live.Root().Elements().Attributes("city").Select(a => a.Value));
            // Root, twelve items and twelve name children: 25 elements on both sides.
            Assert.Equal(doc.Descendants().Count(), live.Descendants().Count);

            // A renamed element is a descendant of its ancestors only, never of itself.
            var nested = XDocument.Parse("<root><a><b><c/></b></a></root>");
            // Descendants of every descendant, filtered to name x; empty until b is renamed.
            var renamed = nested.AsLive().Descendants().Descendants("x");
            Assert.Empty(renamed);
            nested.Descendants("b").First().Name = "x";
            // After the rename, x is yielded once for root and once for a, its two ancestors, and
            // the view must hold the same two rows.
            Assert.Equal(nested.Descendants().Descendants("x"), renamed);

            // An element renamed away from the selected name leaves the views.
            var xs = XDocument.Parse("<r><a><x>1</x><y>2</y></a><b><x>3</x></b><x>4</x></r>");
            var direct = xs.AsLive().Root().Elements("x");
            var inChildren = xs.AsLive().Root().Elements().Elements("x");
            var inDescendants = xs.AsLive().Descendants().Elements("x");
            // direct holds r's own x (1); inChildren holds the x under a and under b (2);
            // inDescendants holds x children of r, a and b (3).
            Assert.Equal(1 + 2 + 3, direct.Count + inChildren.Count + inDescendants.Count);
            // Renaming a's x and r's x leaves only b's x under the name x.
            xs.Root.Element("a").Element("x").Name = "z";
            xs.Root.Element("x").Name = "w";
            Assert.Empty(direct);
            Assert.Equal(xs.Root.Elements().Elements("x"), inChildren);
            Assert.Equal(xs.Descendants().Elements("x"), inDescendants);
        }

        [Fact]
        public void ChangesDeepInTheTreeAndTextNodesReachTheViews()
        {
            var doc = Document();
            var named = doc.AsLive().Root().Elements("item").Where(e => (string)e.Element("name") == "x");
            Assert.Empty(named);

            // Setting Value on the name element of the first item makes it match.
            doc.Root.Elements("item").First().Element("name").Value = "x";
            Assert.Single(named);
            ((XText)doc.Root.Elements("item").Last().Element("name").FirstNode).Value = "x";
            // Writing the text node inside the last item's name element, not the element itself,
            // must also reach the filter.
            Assert.Equal(2, named.Count);

            // Paths of more than one step (.Value, an attribute of a child) read through the nodes.
            var inRome = doc.AsLive().Root().Elements("item").Where(e => e.Attribute("city").Value == "Rome");
            var marked = doc.AsLive().Root().Elements("item").Where(e => (string)e.Element("name").Attribute("mark") == "1");
            // Four items have city Rome from the start.
            Assert.Equal(4, inRome.Count);
            Assert.Empty(marked);
            // The mark attribute sits on the name child, one step below the item, and the city
            // edit changes an attribute's Value in place; both must reach their views.
            doc.Root.Elements("item").First().Element("name").SetAttributeValue("mark", "1");
            doc.Root.Elements("item").First().Attribute("city").Value = "Rome";
            Assert.Same(doc.Root.Elements("item").First(), marked.Single());
            Assert.Equal(5, inRome.Count);
        }

        [Fact]
        public void BeginUpdateDefersTheViewsUntilEndUpdate()
        {
            var doc = Document();
            var items = doc.AsLive().Root().Elements("item");
            Assert.Equal(12, items.Count);

            // Between BeginUpdate and EndUpdate the two added items stay out of the view: 12
            // before EndUpdate, 14 after.
            doc.BeginUpdate();
            doc.Root.Add(new XElement("item"));
            doc.Root.Add(new XElement("item"));
            Assert.Equal(12, items.Count);
            doc.EndUpdate();
            Assert.Equal(14, items.Count);

            // Edits made between two reads are folded right, inside BeginUpdate/EndUpdate too.
            foreach (var batch in new[] { false, true })
            {
                // One attribute (k), two root children (a and b) and one b: 1 + 2 + 1.
                var d = XDocument.Parse("<r><a k='1'/><b/></r>");
                var attributes = d.AsLive().Descendants().Attributes();
                var elements = d.AsLive().Root().Elements();
                var bs = d.AsLive().Root().Elements("b");
                Assert.Equal(1 + 2 + 1, attributes.Count + elements.Count + bs.Count);
                if (batch) d.Root.BeginUpdate();
                var k = d.Root.Element("a").Attribute("k");
                k.Value = "2";
                // The attribute is first changed and then removed, and b is renamed and then
                // removed, so a view must fold two notices about the same node; with batching both
                // arrive at EndUpdate.
                k.Remove();
                var b = d.Root.Element("b");
                b.Name = "z";
                b.Remove();
                if (batch) d.Root.EndUpdate();
                Assert.Empty(attributes);
                Assert.Equal(d.Root.Elements(), elements);
                Assert.Empty(bs);

                // Moved, then removed; moved twice.
                d = XDocument.Parse("<r><a/><b/></r>");
                elements = d.AsLive().Root().Elements();
                Assert.Equal(2, elements.Count);
                if (batch) d.Root.BeginUpdate();
                var a = d.Root.Element("a");
                // a leaves, comes back at the end and leaves again, so only b remains.
                a.Remove(); d.Root.Add(a); a.Remove();
                if (batch) d.Root.EndUpdate();
                Assert.Equal(d.Root.Elements(), elements);
                if (batch) d.Root.BeginUpdate();
                b = d.Root.Element("b");
                // b leaves and comes back twice and ends as the only child.
                b.Remove(); d.Root.Add(b); b.Remove(); d.Root.Add(b);
                if (batch) d.Root.EndUpdate();
                Assert.Equal(d.Root.Elements(), elements);

                // Moved, then a node inside it removed.
                d = XDocument.Parse("<r><a><b/></a><c/></r>");
                var descendants = d.AsLive().Descendants();
                Assert.Equal(4, descendants.Count);
                if (batch) d.Root.BeginUpdate();
                a = d.Root.Element("a");
                // a is moved to after c and then loses its child b, so the document ends as r, c,
                // a.
                a.Remove(); d.Root.Add(a); a.Element("b").Remove();
                if (batch) d.Root.EndUpdate();
                Assert.Equal(d.Descendants(), descendants);

                // A node moved inside a node moved before it, or added inside it and moved within it.
                var views = new (System.Func<View<XDocument>, View<XElement>>, System.Func<XDocument, System.Collections.Generic.IEnumerable<XElement>>)[]
                {
                    (l => l.Descendants(), x => x.Descendants()), (l => l.Descendants("c"), x => x.Descendants("c")),
                    (l => l.Root().DescendantsAndSelf(), x => x.Root.DescendantsAndSelf()),
                    (l => l.Root().Elements("a").Descendants(), x => x.Root.Elements("a").Descendants()),
                    (l => l.Descendants("a").Descendants("x"), x => x.Descendants("a").Descendants("x")), (l => l.Root().Elements().Elements(), x => x.Root.Elements().Elements()),
                };
                // Moves between parents; e holds the elements by name and id as they stood before the edits.
                System.Collections.Generic.Dictionary<string, XElement> e = null;
                // d1 has a c with id 4 directly under the root; d2 has two a elements and two x
                // elements under a1; d5 has a b root with nested x elements.
                var (d1, d2, d5) = ("<r><a id='1'><b id='2'><c id='3'/></b></a><c id='4'/></r>", "<r><a id='1'><x id='1'><x id='2'/></x></a><a id='2'/><b id='3'/></r>",
                    "<b><b id='1'><x id='2'/></b><x id='3'><x id='4'><x id='5'/><x id='6'/></x></x></b>");
                // Each entry is a document, how many of the views above to try on it, and an edit
                // run with m and n; m is the root's a child or the root, n that element's b child,
                // and in some documents n is null and the edit reaches elements only through e.
                var moves = new (string, int, System.Action<XElement, XElement>)[]
                {
                    ("<r><a id='1'>t1<b id='2'><c id='3'/>t0</b></a></r>", 4, (m, n) => { var c = n.Element("c"); n.Remove(); m.Add(n); c.Remove(); n.Add(c); }),
                    ("<r><a id='1'>t1<b id='2'><c id='3'/>t0</b></a></r>", 3, (m, n) => { var c = n.Element("c"); var r = m.Parent; m.Remove(); r.Add(m); c.Remove(); n.Add(c); }),
                    ("<a><b k='0'>t0t0</b></a>", 1, (m, n) => { n.Remove(); m.Add(n); n.Add(new XElement("x", new XElement("b"))); var x = n.Element("x"); x.Remove(); n.Add(x); }),
                    (d1, 6, (m, n) => { n.Remove(); m.Add(n); e["c4"].Remove(); n.Add(e["c4"]); }),
                    (d1, 6, (m, n) => { m.Remove(); e["r"].Add(m); e["c4"].Remove(); n.Add(e["c4"]); }),
                    (d1, 6, (m, n) => { var x = new XElement("n"); m.ReplaceWith(x); e["c4"].Remove(); x.Add(e["c4"]); }),
                    (d1, 6, (m, n) => { e["c4"].Remove(); n.Remove(); m.Add(n); n.Add(e["c4"]); }),
                    ("<r><a id='1'><b id='2'/></a></r>", 6, (m, n) => { n.Remove(); e["r"].Add(n); m.Remove(); n.Add(m); }),
                    (d2, 6, (m, n) => { e["x1"].Remove(); e["a2"].Add(e["x1"]); e["x2"].Remove(); }),
                    (d2, 6, (m, n) => { e["x1"].Remove(); e["b3"].Add(e["x1"]); e["x2"].Remove(); }),
                    ("<r><b id='1'><b id='2'><b id='3'/></b></b></r>", 6, (m, n) => { e["b2"].Remove(); e["r"].AddFirst(e["b2"]); e["b3"].Remove(); e["r"].Add(e["b3"]); e["b2"].Remove(); e["r"].Add(e["b2"]); }),
                    ("<r><p id='1'><b id='2'/><x id='3'><y id='4'/></x></p></r>", 6, (m, n) => { e["y4"].SetAttributeValue("k", 1); e["b2"].Remove(); e["x3"].Add(e["b2"]); e["x3"].Remove(); e["p1"].Add(e["x3"]); }),
                    (d5, 6, (m, n) => { e["x3"].Remove(); e["b1"].Add(e["x3"]); e["x4"].Remove(); }), (d5, 6, (m, n) => { e["x3"].Remove(); e["b1"].Add(e["x3"]); e["x5"].Remove(); }),
                    (d5, 6, (m, n) => { e["x3"].Remove(); e["x2"].Add(e["x3"]); e["x4"].Remove(); }), (d5, 6, (m, n) => { e["x3"].Remove(); e["x2"].Add(e["x3"]); e["x5"].Remove(); }),
                };
                // For every move and every selected view the document is parsed fresh, since each
                // edit changes it.
                foreach (var (xml, count, move) in moves)
                {
                    // Take(count) uses the first count views; count 1 tries only Descendants,
                    // count 6 tries all of them.
                    foreach (var (live, plain) in views.Take(count))
                    {
                        d = XDocument.Parse(xml);
                        // Keys join the local name and the id, such as "c4" or "r" for an element
                        // without id; the move lambdas read e when they run, which is why it is
                        // assigned here for each run.
                        e = d.Descendants().ToDictionary(x => x.Name.LocalName + (string)x.Attribute("id"));
                        // The view is built and its count checked before the edit, so the edit has
                        // to be folded into existing rows.
                        var view = live(d.AsLive());
                        Assert.Equal(plain(d).Count(), view.Count);
                        if (batch) d.Root.BeginUpdate();
                        // In documents without an a under the root, the root itself is m.
                        a = d.Root.Element("a") ?? d.Root;
                        move(a, a.Element("b"));
                        if (batch) d.Root.EndUpdate();
                        // Both sides go into hash sets, dropping duplicates, before they are
                        // compared.
                        Assert.Equal(new System.Collections.Generic.HashSet<XElement>(plain(d)), new System.Collections.Generic.HashSet<XElement>(view));
                    }
                }
            }
        }
    }
}
