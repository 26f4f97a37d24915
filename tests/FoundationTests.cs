using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Metadata;
using Xunit;
using Assert = Xunit.Assert;

namespace ObservableLinq.Tests
{
	public class FoundationTests
	{
		public class Item
		{
			public string Name { get; set; }
			public int Rank { get; private set; }
			internal int Hidden;
		}

		public struct Point
		{
			public int X { get; set; }
		}

		public class Box
		{
			public int Size { get; set; }
			public Point Spot { get; }
		}

		static PropertyDescriptor Path<T, TValue>(Expression<Func<T, TValue>> path)
		{
			return PropertyPath.From(path).AsProperty();
		}

		// Error paths carry the texts of the embedded resources (readable under Mono too), formatted
		// with their arguments.
		[Fact]
		public void ErrorMessagesComeFromTheResources()
		{
			var items = new IndexedCollection<Item>();
			var nullItem = Assert.Throws<ArgumentNullException>(() => items.Add(null));
			Assert.Equal("item", nullItem.ParamName);
			Assert.StartsWith("A null item cannot be added to the collection.", nullItem.Message);

			items.Add(new Item { Name = "a" });
			var index = items.Indexes.Add(x => x.Name);
			var badOrder = Assert.ThrowsAny<Exception>(() => index.FindGreater("", true, null, (Order)9).ToList());
			Assert.Equal("Unexpected enum value C1.LiveLinq.Order.9.", badOrder.Message);
		}

		[Fact]
		public void InvariantFormatIgnoresTheCurrentCulture()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal("1,234.5 x", "{0:N1} {1}".InvariantFormat(1234.5, "x"));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		// Reflection over item types: non-public members are included and marked, the compiler's
		// backing fields are not, and the compiled accessors read and write (private setters and
		// boxed structs too).
		[Fact]
		public void ClrMembersOfAType()
		{
			var members = PropertyDescriptorExtensions.GetClrPropertiesAndFields(typeof(Item)).ToDictionary(m => m.Name);
			Assert.Equal(new[] { "Hidden", "Name", "Rank" }, members.Keys.OrderBy(n => n));
			Assert.True(members["Name"].IsPublic);
			Assert.False(members["Hidden"].IsPublic);

			var item = new Item { Name = "a" };
			members["Rank"].SetValue(item, 5);
			Assert.Equal(5, item.Rank);
			Assert.Equal("a", members["Name"].GetValue(item));

			object point = new Point();
			PropertyDescriptorExtensions.GetClrPropertiesAndFields(typeof(Point)).Single().SetValue(point, 3);
			Assert.Equal(3, ((Point)point).X);

			// A plain decorator equals the descriptor it wraps, so a set holding it finds that one.
			Assert.Contains(members["Name"], new HashSet<PropertyDescriptor> { new PropertyDescriptorDecorator(members["Name"]) });

			// Paths: a cast step converts a written value back to the property's type; a read-only
			// struct step below a class step makes the path read-only; paths through the same-named
			// properties of two types differ.
			var box = new Box();
			Path((Box b) => (long)b.Size).SetValue(box, 5L);
			Assert.Equal(5, box.Size);
			Assert.True(Path((Tuple<Box> t) => t.Item1.Spot.X).IsReadOnly);
			var spot = TypeDescriptor.GetProperties(typeof(Box))["Spot"];
			Func<Type, PropertyDescriptor> item1Spot = type => new PropertyPath(PropertyDescriptorExtensions.GetClrPropertiesAndFields(type).First(m => m.Name == "Item1"), spot).AsProperty();
			Assert.NotEqual(item1Spot(typeof(Tuple<Box>)), item1Spot(typeof(Tuple<Box, int>)));
		}
	}
}
