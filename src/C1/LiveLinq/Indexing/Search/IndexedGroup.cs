using System;
using System.Linq;

namespace C1.LiveLinq.Indexing.Search
{
	/// <summary>
	/// Represents a non-strongly typed collection of matched elements
	/// with a common key as a contiguous collection.
	/// </summary>
	/// <typeparam name="T">
	/// The source element type of this grouping.
	/// </typeparam>
	public abstract class IndexedGroup<T> : IndexQuery<T>, IGrouping<object, T>
	{
		/// <summary>
		/// The enclosing group in a nested grouping. It is null for a top-level group, which ends
		/// the walk in GetAncestorKey.
		/// </summary>
		private IndexedGroup<T> parent;

		/// <summary>
		/// Boxes the typed key so it can be exposed through the untyped IGrouping interface.
		/// </summary>
		internal abstract object GetKeyObject();

		/// <summary>
		/// Gets the specific type of the <see cref="Key"/> element
		/// that defines the grouping (all with the same key).
		/// </summary>
		/// <returns>
		/// A <see cref="Type"/> object.
		/// </returns>
		public abstract Type KeyType { get; }

		/// <summary>
		/// Returns the key of the grouping query.
		/// </summary>
		/// <returns>
		/// The grouping query key.
		/// </returns>
		public object Key { get { return GetKeyObject(); } }

		internal IndexedGroup<T> Parent2
		{
			get { return parent; }
			private set { parent = value; }
		}

		/// <summary>
		/// The parent query of a group is its enclosing group, so nested groupings chain back to
		/// the outermost one.
		/// </summary>
		internal sealed override IndexQuery<T> GetParentQuery()
		{
			return Parent2;
		}

		internal IndexedGroup(IndexedGroup<T> parent)
		{
			this.Parent2 = parent;
		}

		/// <param name="ancestorLevel">
		/// The level of the grouping whose key is returned. Specify 0 for the current grouping,
		/// 1 for the parent grouping, 2 for the grandparent grouping, and so on.
		/// </param>
		/// <typeparam name="TKey">
		/// The strong type of the <see cref="Key"/> expected for the ancestor grouping.
		/// </typeparam>
		/// <returns>
		/// The key of the ancestor grouping at the specified level.
		/// </returns>
		/// <remarks>
		/// Specifying a <paramref name="ancestorLevel"/>
		/// less than 0 or beyond the outermost grouping
		/// will throw <see cref="ArgumentOutOfRangeException"/>.
		/// </remarks>
		internal TKey GetAncestorKey<TKey>(int ancestorLevel)
		{
			// Level 0 is this group, 1 its parent, and so on. Negative levels are rejected here.
			Argument.NotLess(ancestorLevel, 0, "ancestorLevel");
			
			IndexedGroup<T> g = this;
			// Moves up one parent per level. For level 2 the walk is this, then its parent, then
			// the grandparent. Running out of parents first throws.
			while (ancestorLevel-- > 0)
			{
				g = g.Parent2;
				if (g == null)
					throw new ArgumentOutOfRangeException(
						EMIndexing.IndexedGroup_InvalidAncestorLevel);
			}
			// The cast throws InvalidCastException if the ancestor's key type is not TKey.
			return ((IndexedGroup<TKey, T>) g).Key;
		}
	}

	/// <summary>
	/// Represents a strongly typed grouping of elements by key for
	/// a specific index definition.
	/// </summary>
	/// <typeparam name="TKey">
	/// The type of the grouping <see cref="IndexedGroup{TKey, T}.Key"/>.
	/// </typeparam>
	/// <typeparam name="T">
	/// The source element type of this grouping.
	/// </typeparam>
	public abstract class IndexedGroup<TKey, T> : IndexedGroup<T>, IGrouping<TKey, T>
	{
		/// <summary>
		/// Returns the key of the grouping query.
		/// </summary>
		/// <returns>
		/// The grouping query key.
		/// </returns>
		public new abstract TKey Key { get; }

		internal abstract IIndexScanner<T, TKey> ParentScanner { get; }

		/// <summary>
		/// Gets the specific type of the <see cref="IndexedGroup{TKey, T}.Key"/> element
		/// that defines the grouping (all with the same key).
		/// </summary>
		public sealed override Type KeyType
		{
			get { return typeof(TKey); }
		}

		/// <summary>
		/// This is where the typed key is boxed for the untyped Key property.
		/// </summary>
		internal sealed override object GetKeyObject()
		{
			return Key;
		}

		/// <summary>
		/// Groups search with the scanner of the index they came from.
		/// </summary>
		internal sealed override IIndexScanner<T> GetScanner() { return ParentScanner; }

		internal IndexedGroup(IndexedGroup<T> parent)
			: base(parent)
		{ }
	}
}
