using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using C1.LiveLinq.Expressions;
using System.Globalization;

namespace C1.LiveLinq.Indexing
{
	/// <summary>
	/// Holds sub<see cref="Index{T}"/> definitions.
	/// </summary>
	public sealed class SubindexCollection<T> : IList<Subindex<T>>, IIndexRemover<T>
	{
		/// <summary>
		/// All adds and removes go through this parent, which owns the subindex list and raises the
		/// change events; this collection only wraps it.
		/// </summary>
		private readonly IndexDefinition<T> _parent;
		internal readonly List<Subindex<T>> subindexes;

		internal SubindexCollection(IndexDefinition<T> parent)
		{
			_parent = parent;
			// Starts with room for two subindexes, as a definition usually carries only a few.
			subindexes = new List<Subindex<T>>(2);
		}

		/// <summary>
		/// Common entry point for every add path. The arguments are checked here and the parent
		/// decides whether a matching subindex already exists; wasCreated reports which case
		/// happened.
		/// </summary>
		internal Subindex<T, TKey> CreateSubindex<TKey>(
			Function<T, TKey> keySelector, bool keyIsUnique, bool onlyOnce,
			IndexingAlgorithm algorithm, CultureInfo locale, out bool wasCreated)
		{
			Argument.NotNull(keySelector, "keySelector");
			Argument.NotNull(algorithm, "algorithm");
			Argument.NotNull(locale, "locale");

			return _parent.AddSubindex(
				_parent, keySelector, onlyOnce, algorithm, keyIsUnique, locale,
				out wasCreated);
		}

		/// <summary>
		/// Creates and adds a new sub index of the current index definition.
		/// </summary>
		/// <param name="locale">
		/// The culture information that influences how string key elements are sorted and how strings are compared in this index.
		/// </param>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <param name="keyIsUnique">
		/// Specifies whether the keys are unique.
		/// If true, each key in the index has exactly one item
		/// and looking up a key will typically be faster.
		/// If false, keys in the index may have no items or more than one item.
		/// </param>
		/// <param name="onlyOnce">
		/// Specifies whether the subindexed source only indexes each item once.
		/// False disables duplicate detection.
		/// </param>
		/// <param name="algorithm">
		/// The algorithm used to sort and look up keys.
		/// </param>
		/// <returns>
		/// The newly created and added index.
		/// </returns>
		public Subindex<T, TKey> Add<TKey>(
			System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
			bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale)
		{
			var function = Lambda.ToFunc(keySelector);
			bool wasCreated;
			return CreateSubindex(function, keyIsUnique, onlyOnce, algorithm, locale, out wasCreated);
		}

		/// <summary>
		/// Creates and adds a new sub index of the current index definition
		/// using a default algorithm.
		/// </summary>
		/// <param name="locale">
		/// The culture information that influences how string key elements are sorted and how strings are compared in this index.
		/// </param>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <param name="keyIsUnique">
		/// Specifies whether the keys are unique.
		/// If true, each key in the index has exactly one item
		/// and looking up a key will typically be faster.
		/// If false, keys in the index may have no items or more than one item.
		/// </param>
		/// <param name="onlyOnce">
		/// Specifies whether the subindexed source only indexes each item once.
		/// False disables duplicate detection.
		/// </param>
		/// <returns>
		/// The newly created and added index.
		/// </returns>
		public Subindex<T, TKey> Add<TKey>(
			System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
			bool keyIsUnique, bool onlyOnce, CultureInfo locale)
		{
			// The default algorithm is picked from the shape of the key expression and the
			// uniqueness flag, so the same selector always maps to the same algorithm.
			return Add(
				keySelector, keyIsUnique, onlyOnce,
				IndexedQueryExtensions.GetIndexingAlgorithm(keySelector, keyIsUnique),
				locale);
		}

		/// <summary>
		/// Creates and adds a new sub index of the current index definition
		/// using a default algorithm.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <param name="keyIsUnique">
		/// Specifies whether the keys are unique.
		/// If true, each key in the index has exactly one item
		/// and looking up a key will typically be faster.
		/// If false, keys in the index may have no items or more than one item.
		/// </param>
		/// <param name="onlyOnce">
		/// Specifies whether the subindexed source only indexes each item once.
		/// False disables duplicate detection.
		/// </param>
		/// <returns>
		/// The newly created and added index.
		/// </returns>
		/// <remarks>
		/// This overload uses <see cref="IndexDefinition{T}.Locale"/>
		/// </remarks>
		public Subindex<T, TKey> Add<TKey>(
			System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
			bool keyIsUnique, bool onlyOnce)
		{
			return Add(keySelector, keyIsUnique, onlyOnce, _parent.Locale);
		}

		/// <summary>
		/// Creates and adds a new sub index of the current index definition
		/// using a default algorithm.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <param name="keyIsUnique">
		/// Specifies whether the keys are unique.
		/// </param>
		/// <returns>
		/// The newly created and added index.
		/// </returns>
		/// <remarks>
		/// This overload uses an only-once setting of <b>false</b>.
		/// </remarks>
		public Subindex<T, TKey> Add<TKey>(
			System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
			bool keyIsUnique)
		{
			return Add(keySelector, keyIsUnique, onlyOnce: false);
		}

		/// <summary>
		/// Creates and adds a new sub index of the current index definition
		/// using a default algorithm.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <returns>
		/// The newly created and added index.
		/// </returns>
		public Subindex<T, TKey> Add<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector)
		{
			return Add(keySelector, keyIsUnique: false);
		}

		/// <summary>
		/// Used internally when a subindex is needed on demand. It is always non-unique, never
		/// only-once and uses the current thread culture rather than the parent's locale.
		/// </summary>
		internal Subindex<T, TKey> CreateSubindexFromFunction<TKey>(Function<T, TKey> keySelector)
		{
			bool wasCreated;
			return CreateSubindex(
				keySelector, false, false, IndexedQueryExtensions.GetIndexingAlgorithm(keySelector.Expression, false),
				CultureInfo.CurrentCulture, out wasCreated);
		}

		/// <summary>
		/// Target of the reflection call in InvokeLateBoundAdd. It is found by name through the
		/// addSubindex handle, so renaming it or changing its parameter list breaks late-bound adds
		/// at type initialisation.
		/// </summary>
		private Subindex<T> AddSubindexLateBound<TKey>(
			System.Linq.Expressions.Expression<Func<T, TKey>> keySelector,
			bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale, out bool wasCreated)
		{
			return CreateSubindex(Lambda.ToFunc(keySelector), keyIsUnique, onlyOnce, algorithm, locale, out wasCreated);
		}

		internal Subindex<T> InvokeLateBoundAdd(
			LambdaExpression keySelector, bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale, out bool wasCreated)
		{
			Argument.NotNull(keySelector, "keySelector");
			Argument.NotNull(algorithm, "algorithm");
			Argument.NotNull(locale, "locale");

			// The handle is resolved against this closed generic type, so the method found belongs
			// to SubindexCollection of T and not to the open definition.
			var mi = MethodBase.GetMethodFromHandle(addSubindex, typeof(SubindexCollection<T>).TypeHandle) as MethodInfo;
			// The last slot stands for the out parameter. Reflection writes the result back into
			// this array, so it must be read after Invoke and not from a local copy.
			var arguments = new object[] { keySelector, keyIsUnique, onlyOnce, algorithm, locale, /*out*/ false };
			Subindex<T> result = (Subindex<T>) mi
				.MakeGenericMethod(keySelector.Body.Type)
				.Invoke(this, arguments);
			// Read back after the call because MethodInfo.Invoke returns out values only through
			// the arguments array.
			wasCreated = (bool) arguments[5];

			return result;
		}

		/// <summary>
		/// Creates and adds a new sub index of the current index definition.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <param name="keyIsUnique">
		/// Specifies whether the keys are unique.
		/// If true, each key in the index has exactly one item
		/// and looking up a key will typically be faster.
		/// If false, keys in the index may have no items or more than one item.
		/// </param>
		/// <param name="onlyOnce">
		/// Specifies whether the subindexed source only indexes each item once.
		/// False disables duplicate detection.
		/// </param>
		/// <param name="algorithm">
		/// The algorithm used to sort and look up keys.
		/// </param>
		/// <param name="locale">
		/// The culture information that influences how string key elements are sorted and how strings are compared in this index.
		/// </param>
		/// <returns>
		/// The newly created and added index.
		/// </returns>
		public Subindex<T> Add(
			System.Linq.Expressions.LambdaExpression keySelector,
			bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale)
		{
			bool wasCreated;
			return InvokeLateBoundAdd(keySelector, keyIsUnique, onlyOnce, algorithm, locale, out wasCreated);
		}

		/// <summary>
		/// Removes a sub index from the current index definition.
		/// </summary>
		/// <param name="definition">
		/// The definition of the subindex to remove.
		/// </param>
		public bool Remove(Subindex<T> definition)
		{
			return _parent.RemoveSubindex(definition);
		}

		/// <summary>
		/// Removes a sub index from the current index definition.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		public bool Remove(System.Linq.Expressions.LambdaExpression keySelector)
		{
			Argument.NotNull(keySelector, "keySelector");

			bool removed = false;
			// Selectors are compared structurally, with parameters matched by position. Two
			// lambdas that differ only in parameter names count as the same subindex.
			var comparer = new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex);
			// Walks backwards because Remove shrinks the list. Going forwards would skip the entry
			// that moves into a removed slot. Every matching subindex is removed, not just the
			// first.
			for (int i = Count - 1; i >= 0; i--)
			{
				if (comparer.Equals(keySelector, this[i].KeySelector))
				{
					Remove(this[i]);
					removed = true;
				}
			}
			return removed;
		}

		bool IIndexRemover<T>.Remove(IndexDefinition<T> subindexDefinition)
		{
			// A definition that is not a Subindex of T becomes null before it reaches the parent.
			return Remove(subindexDefinition as Subindex<T>);
		}

		/// <summary>
		/// Finds a sub index from the current index definition.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <returns>
		/// The index definition for the given key selector,
		/// or null if no such definition is found.
		/// </returns>
		public Subindex<T, TKey> Find<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector)
		{
			Argument.NotNull(keySelector, "keySelector");

			Subindex<T> subindexDefinition = Find((LambdaExpression) keySelector);
			// Returns null when a subindex with the same selector exists under a different key
			// type, not only when none is found.
			return subindexDefinition != null
				? subindexDefinition as Subindex<T, TKey>
				: null;
		}

		/// <summary>
		/// Finds a sub index from the current index definition
		/// using late binding.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <returns>
		/// The index definition for the given key selector,
		/// or null if no such definition is found.
		/// </returns>
		public Subindex<T> Find(System.Linq.Expressions.LambdaExpression keySelector)
		{
			Argument.NotNull(keySelector, "keySelector");

			var comparer = new ExpressionEqualityComparer(
				ExpressionComparisonOptions.ParametersByIndex);
			// Returns the first match in list order, so the earliest subindex wins when duplicates
			// exist.
			for (int i = 0; i < Count; i++)
				if (comparer.Equals(subindexes[i].KeySelector, keySelector))
					return subindexes[i];
			return null;
		}

		/// <summary>
		/// shouldCreate is both input and output. It goes in as "create if missing" and comes out
		/// true only when a new subindex was actually added. It is forced to false when an existing
		/// one is found.
		/// </summary>
		internal Subindex<T> FindOrCreate(LambdaExpression keySelector, ref bool shouldCreate)
		{
			Subindex<T> subindexDefinition = Find(keySelector);
			if (subindexDefinition != null)
			{
				shouldCreate = false;
				return subindexDefinition;
			}
			else if (shouldCreate)
			{
				return InvokeLateBoundAdd(keySelector, false, false, IndexedQueryExtensions.GetIndexingAlgorithm(keySelector, false), CultureInfo.CurrentCulture, out shouldCreate);
			}

			return null;
		}

		/// <summary>
		/// Finds a sub index from the current index definition.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <returns>
		/// True if the index definition is found,
		/// false otherwise.
		/// </returns>
		public bool Contains(System.Linq.Expressions.LambdaExpression keySelector)
		{
			return Find(keySelector) != null;
		}

		/// <summary>
		/// Finds a sub index from the current index definition.
		/// </summary>
		/// <param name="keySelector">
		/// An expression that extracts the secondary key elements from elements.
		/// </param>
		/// <returns>
		/// True if the index definition is found,
		/// false otherwise.
		/// </returns>
		public bool Contains<TKey>(System.Linq.Expressions.Expression<Func<T, TKey>> keySelector)
		{
			return Find(keySelector) != null;
		}

		/// <summary>
		/// Clears the current index definitions.
		/// </summary>
		public void Clear()
		{
			// Returns early so an empty collection does not change ChangeCount.
			if (subindexes.Count == 0)
				return;
			// Goes through RemoveAt so ChangeCount rises once per removed subindex.
			for (int i = Count - 1; i >= 0; i--)
				RemoveAt(i);
		}

		#region State

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>
		/// An IEnumerator object that can be used to iterate through the collection.
		/// </returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>
		/// An enumerator that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator<Subindex<T>> GetEnumerator()
		{
			return subindexes.GetEnumerator();
		}

		/// <summary>
		/// Subindexes can only be created from a key selector through the Add overloads, so adding
		/// an existing object is rejected.
		/// </summary>
		void ICollection<Subindex<T>>.Add(Subindex<T> item)
		{
			throw new NotSupportedException();
		}

		bool ICollection<Subindex<T>>.Contains(Subindex<T> item)
		{
			return subindexes.Contains(item);
		}

		void ICollection<Subindex<T>>.CopyTo(Subindex<T>[] array, int arrayIndex)
		{
			subindexes.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return subindexes.Count; }
		}

		bool ICollection<Subindex<T>>.IsReadOnly
		{
			get { return false; }
		}

		int IList<Subindex<T>>.IndexOf(Subindex<T> item)
		{
			return subindexes.IndexOf(item);
		}

		void IList<Subindex<T>>.Insert(int index, Subindex<T> item)
		{
			throw new NotSupportedException();
		}

		void IList<Subindex<T>>.RemoveAt(int index)
		{
			RemoveAt(index);
		}

		/// <summary>
		/// This goes through the parent's RemoveSubindex, like Remove, and then bumps ChangeCount.
		/// </summary>
		private void RemoveAt(int index)
		{
			_parent.RemoveSubindex(subindexes[index]);
			// Bumped after each removal so holders of an older count can tell that the set of
			// subindexes has changed.
			_parent.ChangeCount++;
		}

		/// <summary>
		/// Gets an element by its ordinal number.
		/// </summary>
		/// <value>
		/// The sub index definition at the given position.
		/// </value>
		public Subindex<T> this[int ordinal]
		{
			get { return subindexes[ordinal]; }
		}

		Subindex<T> IList<Subindex<T>>.this[int ordinal]
		{
			get { return subindexes[ordinal]; }
			set { throw new NotSupportedException(); }
		}

		#endregion

		/// <summary>
		/// Resolved once per closed type. GetMethod returns null if the private method is missing,
		/// and that surfaces here as a type initialisation failure.
		/// </summary>
		private static readonly RuntimeMethodHandle addSubindex =
			typeof(SubindexCollection<T>).GetMethod("AddSubindexLateBound", BindingFlags.Instance | BindingFlags.NonPublic).MethodHandle;
	}
}
