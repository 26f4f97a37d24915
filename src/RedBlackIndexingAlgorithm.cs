/*
 * Describes the red-black tree indexing algorithm to the indexing layer. Every capability flag it
 * exposes returns true, including joins, range queries, key iteration, sorting, subindexes, group
 * joins and prefix search. CreateIndexCore checks both arguments and then delegates building to
 * SearchIndex<TSource>.BuildIndex, which receives the source, key selector, uniqueness flag and
 * locale.
 */
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;

internal sealed class RedBlackIndexingAlgorithm : IndexingAlgorithm
{
	internal override bool SupportsJoin
	{
		get
		{
			return true;
		}
	}

	internal override bool SupportsRangeQueries
	{
		get
		{
			return true;
		}
	}

	internal override bool SupportsKeyIteration
	{
		get
		{
			return true;
		}
	}

	internal override bool SupportsSorting
	{
		get
		{
			return true;
		}
	}

	internal override bool SupportsIndexJoin
	{
		get
		{
			return true;
		}
	}

	internal override bool SupportsSubindexes
	{
		get
		{
			return true;
		}
	}

	internal override bool SupportsGroupJoin
	{
		get
		{
			return true;
		}
	}

	internal override bool PrefixSearch
	{
		get
		{
			return true;
		}
	}

	internal override Index<TSource, TKey> CreateIndexCore<TSource, TKey>(IObservableSource<TSource> source, Function<TSource, TKey> keySelector, bool unique, System.Globalization.CultureInfo locale)
	{
		// keySelector is checked before source, so when both are null the error names keySelector.
		Argument.NotNull(keySelector, "keySelector"); Argument.NotNull(source, "source");
		return SearchIndex<TSource>.BuildIndex<TKey>(source, keySelector, unique, locale);
	}

	/// <summary>
	/// A fixed display name, independent of any index state.
	/// </summary>
	public override string ToString()
	{
		return "Red Black Tree indexing algorithm";
	}
}
