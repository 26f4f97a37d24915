/*
 * Enumerates the items and keys held in the nodes of a tree index, and finds string-keyed nodes
 * whose key starts with a given value. IndexQueryImpl wraps a sequence of key nodes and turns it
 * into items, into one group per node, or into subindex scanners. The hand-written enumerators
 * share one state scheme: 0 is not started, -1 is finished, -3 and -4 are running, positive states
 * are paused after returning an item, and -2 marks an enumerable not yet handed out. Enumerables
 * copy their public fields into private ones in GetEnumerator, so those fields must be set before
 * that call.
 */
using C1;
using C1.LiveLinq.DataStructures;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;

internal partial class SearchIndex<T>
{
  private abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, IIndexScanner<T, TKey>, IIndexScanner<T>, SearchIndex<T>.IIndexMarker, IEnumerable<T>, IEnumerable, IValidatable
  {
    private sealed partial class FindQuery : IndexQueryBase<TKey>
    {
    }

    /// <summary>
    /// Query over a fixed sequence of key nodes. Nothing is read from keyNodes until a caller
    /// enumerates, groups or subindexes it, and every node in it is cast to IndexNode.
    /// </summary>
    private sealed class IndexQueryImpl : IndexQueryBase<TKey>
    {
      private readonly IEnumerable<RBNodeBase<TKey>> keyNodes;
      /// <summary>
      /// With DontCare, Order stays null, so callers are told no order is guaranteed.
      /// </summary>
      private readonly C1.LiveLinq.Order sortOrder;
      private OrderSpec<T> cachedOrder;

      /// <summary>
      /// Built on first read from the tree's key expression, then cached. Ascending gives an
      /// ascending spec and Descending a descending one.
      /// </summary>
      internal override OrderSpec<T> Order
      {
        get
        {
          if (cachedOrder == null && sortOrder != C1.LiveLinq.Order.DontCare)
          {
            cachedOrder = OrderSpec<T>.FromExpression<TKey>(Tree.definition2.KeyFunctionObject.Expression, sortOrder == C1.LiveLinq.Order.Ascending);
          }
          return cachedOrder;
        }
      }

      public IndexQueryImpl(IndexBase<TKey> tree, IEnumerable<RBNodeBase<TKey>> keyNodes, C1.LiveLinq.Order sortOrder) : base(tree)
      {
        this.keyNodes = keyNodes;
        this.sortOrder = sortOrder;
      }

      /// <summary>
      /// Flattens nodes into items. A node that holds one item returns it through GetSingleItem and
      /// skips creating a nested enumerator.
      /// </summary>
      public override IEnumerator<T> GetEnumerator()
      {
        foreach (IndexNode node in keyNodes)
        {
          if (node.ItemCount == 1)
          {
            yield return node.GetSingleItem();
          }
          else
          {
            foreach (T item in node)
            {
              yield return item;
            }
          }
        }
      }

      public override IIndexScanner<T, TKey2> Subindex<TKey2>(Subindex<T, TKey2> definition)
      {
        Argument.NotNull(definition, "definition");
        // Only subindexes defined on this index, compared by reference with Definition2, are
        // accepted.
        if (!object.ReferenceEquals(definition.Parent, Definition2))
        {
          throw new ArgumentException(EMIndexing.ForeignSubindex);
        }
        // SubindexScanners is lazy, so a bad subindex key type only fails once the composite
        // scanner pulls from it.
        return IndexScanExtensions.CreateCompositeScanner<T, TKey2>(SubindexScanners(definition), definition, this);
      }

      private IEnumerable<IIndexScanner<T, TKey2>> SubindexScanners<TKey2>(Subindex<T, TKey2> definition)
      {
        foreach (IndexNode node in keyNodes)
        {
          // Each node keeps one subindex node per depth. The cast fails when TKey2 does not match
          // that depth's key type, which raises InvalidCastException.
          IIndexScanner<T, TKey2> scanner = node.SubindexNodes[definition.Depth] as IIndexScanner<T, TKey2>;
          if (scanner == null)
          {
            throw new InvalidCastException(EMIndexing.RBIndex_InvalidSubindexKeyType);
          }
          yield return scanner;
        }
      }

      public override GroupingQuery<TKey, T> GroupByKey()
      {
        return new GroupedIndexQuery(this);
      }

      /// <summary>
      /// Groups by index key. Each key node becomes exactly one group, so the groups follow the
      /// owner's node sequence and inherit its sort direction.
      /// </summary>
      private sealed class GroupedIndexQuery : GroupingQuery<TKey, T>, IEnumerable
      {
        private readonly IndexQueryImpl owner;
        private OrderSpec<IndexedGroup<TKey, T>> groupOrder;

        internal override IndexQuery<T, TKey> UnderlyingQuery
        {
          get
          {
            return owner;
          }
        }

        public GroupedIndexQuery(IndexQueryImpl owner)
        {
          this.owner = owner;
        }

        internal override OrderSpec<IndexedGroup<TKey, T>> Order
        {
          get
          {
            // The group order sorts on the group's Key with the owner's direction. It stays null
            // for DontCare, as the owner's order does.
            if (groupOrder == null && owner.sortOrder != C1.LiveLinq.Order.DontCare)
            {
              groupOrder = OrderSpec<IndexedGroup<TKey, T>>.FromExpression<TKey>((Expression<Func<IndexedGroup<TKey, T>, TKey>>)(x => x.Key), owner.sortOrder == C1.LiveLinq.Order.Ascending);
            }
            return groupOrder;
          }
        }

        public override IEnumerator<IndexedGroup<TKey, T>> GetEnumerator()
        {
          foreach (IndexNode node in owner.keyNodes)
          {
            yield return node.AsGroup();
          }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
          return GetEnumerator();
        }
      }
    }

    /// <summary>
    /// Walks owner.Nodes() and yields every item of every node. owner must be assigned before the
    /// first MoveNext. States: 0 start, -3 outer running, -4 inner running, 1 paused after a
    /// single-item node, 2 paused inside a node's inner enumerator, -1 done.
    /// </summary>
    internal sealed class IndexEnumerator : IEnumerator<T>, IDisposable, IEnumerator
    {
      private int state;
      private T current;
      public IndexBase<TKey> owner;
      private IEnumerator<RBNodeBase<TKey>> outerEnumerator;
      private IEnumerator<T> innerEnumerator;

      [DebuggerHidden]
      public IndexEnumerator(int state)
      {
        this.state = state;
      }

      [DebuggerHidden]
      void IDisposable.Dispose()
      {
        // Only states that still hold enumerators release anything. The inner enumerator exists
        // only in -4 and 2, while the outer one also exists in -3 and 1.
        int oldState = state;
        if (oldState == -4 || oldState == -3 || oldState == 1 || oldState == 2)
        {
          try
          {
            // The outer enumerator is disposed in finally, so it is released even if disposing the
            // inner one throws.
            if (oldState == -4 || oldState == 2)
            {
              DisposeInner();
            }
          }
          finally
          {
            DisposeOuter();
          }
        }
      }

      bool IEnumerator.MoveNext()
      {
        // Set just before each normal exit. If anything throws, completed stays false and the
        // finally block disposes both nested enumerators.
        bool completed = false;
        try
        {
          switch (state)
          {
            case 0:
              state = -1;
              // Moves to -1 while the node enumerator is created, so a throw during creation
              // leaves nothing marked as open.
              outerEnumerator = owner.Nodes().GetEnumerator();
              state = -3;
              break;
            case 1:
              state = -3;
              break;
            // Resuming from 2 goes back to -4, and the loop continues the same node's inner
            // enumerator.
            case 2:
              state = -4;
              break;
            default:
              completed = true;
              return false;
          }
          while (true)
          {
            if (state == -4)
            {
              // Drains the current multi-item node before going to the next node. DisposeInner
              // moves the state back to -3.
              if (innerEnumerator.MoveNext())
              {
                current = innerEnumerator.Current;
                state = 2;
                completed = true;
                return true;
              }
              DisposeInner();
              innerEnumerator = null;
            }
            // Running out of outer nodes ends the enumeration, and DisposeOuter leaves the state
            // at -1, so later calls return false.
            if (!outerEnumerator.MoveNext())
            {
              DisposeOuter();
              outerEnumerator = null;
              completed = true;
              return false;
            }
            IndexNode node = (IndexNode)outerEnumerator.Current;
            // Example: a node with ItemCount 1 yields its item and pauses in state 1. A node with
            // 3 items gets an inner enumerator, and its items come out in state 2.
            if (node.ItemCount == 1)
            {
              current = node.GetSingleItem();
              state = 1;
              completed = true;
              return true;
            }
            innerEnumerator = node.GetEnumerator();
            state = -4;
          }
        }
        finally
        {
          if (!completed)
          {
            ((IDisposable)this).Dispose();
          }
        }
      }

      /// <summary>
      /// Sets state -1 first, so Dispose called after this does nothing for the outer enumerator.
      /// </summary>
      private void DisposeOuter()
      {
        state = -1;
        if (outerEnumerator != null)
        {
          outerEnumerator.Dispose();
        }
      }

      /// <summary>
      /// Sets state -3, the state with only the outer enumerator open, which keeps Dispose from
      /// disposing the inner one twice.
      /// </summary>
      private void DisposeInner()
      {
        state = -3;
        if (innerEnumerator != null)
        {
          innerEnumerator.Dispose();
        }
      }

      T IEnumerator<T>.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      void IEnumerator.Reset()
      {
        throw new NotSupportedException();
      }

      object IEnumerator.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }
    }

    /// <summary>
    /// Enumerable and enumerator in one object, yielding each node's Key from owner.NodesInOrder in
    /// the requested direction. States: -2 fresh enumerable, 0 start, -3 running, 1 paused after a
    /// key, -1 done.
    /// </summary>
    internal sealed class KeyEnumerable : IEnumerable<TKey>, IEnumerable, IEnumerator<TKey>, IDisposable, IEnumerator
    {
      private int state;
      private TKey current;
      private int threadId;
      public IndexBase<TKey> owner;
      /// <summary>
      /// Private copy taken from SortDirection when GetEnumerator runs. Changing SortDirection
      /// later does not affect enumerators already handed out.
      /// </summary>
      private C1.LiveLinq.Order order;
      public C1.LiveLinq.Order SortDirection;
      private IEnumerator<RBNodeBase<TKey>> nodeEnumerator;

      [DebuggerHidden]
      public KeyEnumerable(int state)
      {
        this.state = state;
        threadId = Environment.CurrentManagedThreadId;
      }

      /// <summary>
      /// The node enumerator exists only while running (-3) or paused (1).
      /// </summary>
      [DebuggerHidden]
      void IDisposable.Dispose()
      {
        if (state == -3 || state == 1)
        {
          DisposeNodes();
        }
      }

      bool IEnumerator.MoveNext()
      {
        bool completed = false;
        try
        {
          switch (state)
          {
            case 0:
              state = -1;
              // Order is read here, not in the constructor, so the copy made in GetEnumerator is
              // what counts.
              nodeEnumerator = owner.NodesInOrder(order).GetEnumerator();
              state = -3;
              break;
            case 1:
              state = -3;
              break;
            default:
              completed = true;
              return false;
          }
          // Each call advances by one node. When no node is left, the node enumerator is disposed
          // and the state becomes -1.
          if (nodeEnumerator.MoveNext())
          {
            current = nodeEnumerator.Current.Key;
            state = 1;
            completed = true;
            return true;
          }
          DisposeNodes();
          nodeEnumerator = null;
          completed = true;
          return false;
        }
        finally
        {
          if (!completed)
          {
            ((IDisposable)this).Dispose();
          }
        }
      }

      private void DisposeNodes()
      {
        state = -1;
        if (nodeEnumerator != null)
        {
          nodeEnumerator.Dispose();
        }
      }

      TKey IEnumerator<TKey>.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      void IEnumerator.Reset()
      {
        throw new NotSupportedException();
      }

      object IEnumerator.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator()
      {
        KeyEnumerable enumerator;
        // The first call on the creating thread reuses this object. Any later call, or a call from
        // another thread, gets a fresh instance, so each enumeration has its own state.
        if (state == -2 && threadId == Environment.CurrentManagedThreadId)
        {
          state = 0;
          enumerator = this;
        }
        else
        {
          enumerator = new KeyEnumerable(0);
          enumerator.owner = owner;
        }
        // Set on both paths, so a reused instance also picks up the current SortDirection.
        enumerator.order = SortDirection;
        return enumerator;
      }

      [DebuggerHidden]
      IEnumerator IEnumerable.GetEnumerator()
      {
        return ((IEnumerable<TKey>)this).GetEnumerator();
      }
    }

    /// <summary>
    /// Yields, in ascending order, the nodes whose key starts with Value under the tree locale's
    /// CompareInfo and that pass Predicate if one is set. A TreeWalker first moves down left to the
    /// start of the range, then steps forward until ComparePrefix turns positive.
    /// </summary>
    internal sealed class AscendingPrefixEnumerator : IEnumerable<RBNodeBase<string>>, IEnumerable, IEnumerator<RBNodeBase<string>>, IDisposable, IEnumerator
    {
      private int state;
      private RBNodeBase<string> current;
      private int threadId;
      private IndexBase<string> tree;
      public IndexBase<string> Tree;
      private string value;
      public string Value;
      private Func<string, bool> predicate;
      public Func<string, bool> Predicate;
      /// <summary>
      /// Taken from the tree definition's locale, so the prefix tests follow that culture's rules.
      /// </summary>
      private CompareInfo comparer;
      private TreeWalker<string> walker;

      [DebuggerHidden]
      public AscendingPrefixEnumerator(int state)
      {
        this.state = state;
        threadId = Environment.CurrentManagedThreadId;
      }

      [DebuggerHidden]
      void IDisposable.Dispose()
      {
        if (state == -3 || state == 1)
        {
          ReleaseWalker();
        }
      }

      bool IEnumerator.MoveNext()
      {
        bool completed = false;
        try
        {
          int comparison;
          bool checkCurrent;
          switch (state)
          {
            case 0:
              state = -1;
              comparer = tree.Definition.Locale.CompareInfo;
              walker = new TreeWalker<string>(tree.Root2);
              state = -3;
              // Moves left while the current node compares at or above the value, stopping when no
              // left step is possible. Matching keys therefore lie at or after the walker's
              // position.
              do
              {
                comparison = ComparePrefix(comparer, walker.Current, value);
              }
              while (comparison >= 0 && walker.GoLeft());
              checkCurrent = true;
              break;
            case 1:
              state = -3;
              checkCurrent = false;
              break;
            default:
              completed = true;
              return false;
          }
          // The node checked first is the one where the descent stopped. After a resume, the node
          // already returned is not tested again.
          while (true)
          {
            if (checkCurrent)
            {
              string key = walker.Current.Key;
              // CompareInfo.IsPrefix(key, value) asks whether key starts with value. Example: with
              // value "ab", the key "abc" matches and "ba" does not.
              if (comparer.IsPrefix(key, value) && (predicate == null || predicate(key)))
              {
                current = walker.Current;
                state = 1;
                completed = true;
                return true;
              }
            }
            checkCurrent = true;
            comparison = ComparePrefix(comparer, walker.Current, value);
            // A positive comparison means the walker has passed every key that could match, so the
            // walk stops without visiting the rest of the tree.
            if (comparison > 0 || !walker.MoveNext())
            {
              break;
            }
          }
          ReleaseWalker();
          walker = null;
          completed = true;
          return false;
        }
        finally
        {
          if (!completed)
          {
            ((IDisposable)this).Dispose();
          }
        }
      }

      private void ReleaseWalker()
      {
        state = -1;
        if (walker != null)
        {
          ((IDisposable)walker).Dispose();
        }
      }

      RBNodeBase<string> IEnumerator<RBNodeBase<string>>.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      void IEnumerator.Reset()
      {
        throw new NotSupportedException();
      }

      object IEnumerator.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      IEnumerator<RBNodeBase<string>> IEnumerable<RBNodeBase<string>>.GetEnumerator()
      {
        AscendingPrefixEnumerator enumerator;
        if (state == -2 && threadId == Environment.CurrentManagedThreadId)
        {
          state = 0;
          enumerator = this;
        }
        else
        {
          enumerator = new AscendingPrefixEnumerator(0);
        }
        // Copied on both paths, so a reused instance also uses the current Tree, Value and
        // Predicate.
        enumerator.tree = Tree;
        enumerator.value = Value;
        enumerator.predicate = Predicate;
        return enumerator;
      }

      [DebuggerHidden]
      IEnumerator IEnumerable.GetEnumerator()
      {
        return ((IEnumerable<RBNodeBase<string>>)this).GetEnumerator();
      }
    }

    /// <summary>
    /// The mirror of the ascending form. It moves down right to the far end of the range and then
    /// steps backward with MovePrevious, yielding matches in descending order.
    /// </summary>
    internal sealed class DescendingPrefixEnumerator : IEnumerable<RBNodeBase<string>>, IEnumerable, IEnumerator<RBNodeBase<string>>, IDisposable, IEnumerator
    {
      private int state;
      private RBNodeBase<string> current;
      private int threadId;
      private IndexBase<string> tree;
      public IndexBase<string> Tree;
      private string value;
      public string Value;
      private Func<string, bool> predicate;
      public Func<string, bool> Predicate;
      private CompareInfo comparer;
      private TreeWalker<string> walker;

      [DebuggerHidden]
      public DescendingPrefixEnumerator(int state)
      {
        this.state = state;
        threadId = Environment.CurrentManagedThreadId;
      }

      [DebuggerHidden]
      void IDisposable.Dispose()
      {
        if (state == -3 || state == 1)
        {
          ReleaseWalker();
        }
      }

      bool IEnumerator.MoveNext()
      {
        bool completed = false;
        try
        {
          int comparison;
          bool checkCurrent;
          switch (state)
          {
            case 0:
              state = -1;
              comparer = tree.Definition.Locale.CompareInfo;
              walker = new TreeWalker<string>(tree.Root2);
              state = -3;
              // Moves right while the current node compares at or below the value. Matches
              // therefore lie at or before the walker's position.
              do
              {
                comparison = ComparePrefix(comparer, walker.Current, value);
              }
              while (comparison <= 0 && walker.GoRight());
              checkCurrent = true;
              break;
            case 1:
              state = -3;
              checkCurrent = false;
              break;
            default:
              completed = true;
              return false;
          }
          while (true)
          {
            if (checkCurrent)
            {
              string key = walker.Current.Key;
              // A node with a null key ends the enumeration at once. The walker is released before
              // returning false.
              if (key == null)
              {
                ReleaseWalker();
                completed = true;
                return false;
              }
              if (comparer.IsPrefix(key, value) && (predicate == null || predicate(key)))
              {
                current = walker.Current;
                state = 1;
                completed = true;
                return true;
              }
            }
            checkCurrent = true;
            comparison = ComparePrefix(comparer, walker.Current, value);
            // A negative comparison means the walk has moved below every possible match, so it
            // stops.
            if (comparison < 0 || !walker.MovePrevious())
            {
              break;
            }
          }
          ReleaseWalker();
          walker = null;
          completed = true;
          return false;
        }
        finally
        {
          if (!completed)
          {
            ((IDisposable)this).Dispose();
          }
        }
      }

      private void ReleaseWalker()
      {
        state = -1;
        if (walker != null)
        {
          ((IDisposable)walker).Dispose();
        }
      }

      RBNodeBase<string> IEnumerator<RBNodeBase<string>>.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      void IEnumerator.Reset()
      {
        throw new NotSupportedException();
      }

      object IEnumerator.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      IEnumerator<RBNodeBase<string>> IEnumerable<RBNodeBase<string>>.GetEnumerator()
      {
        DescendingPrefixEnumerator enumerator;
        if (state == -2 && threadId == Environment.CurrentManagedThreadId)
        {
          state = 0;
          enumerator = this;
        }
        else
        {
          enumerator = new DescendingPrefixEnumerator(0);
        }
        enumerator.tree = Tree;
        enumerator.value = Value;
        enumerator.predicate = Predicate;
        return enumerator;
      }

      [DebuggerHidden]
      IEnumerator IEnumerable.GetEnumerator()
      {
        return ((IEnumerable<RBNodeBase<string>>)this).GetEnumerator();
      }
    }

    internal sealed partial class PrefixStackEnumerable : IEnumerable<RBNodeBase<string>>, IEnumerable, IEnumerator<RBNodeBase<string>>, IDisposable, IEnumerator
    {
      /// <summary>
      /// Finds prefix matches with an explicit stack instead of a walker. Nodes come out in stack
      /// order rather than sorted order, and whole subtrees are skipped where ComparePrefix shows
      /// they cannot match. States: 0 start, 1 paused after a match, -1 done.
      /// </summary>
      private int state;
      private RBNodeBase<string> current;
      private int threadId;
      private IndexBase<string> tree;
      public IndexBase<string> SourceTree;
      private string value;
      public string SearchValue;
      private Func<string, bool> keyPredicate;
      public Func<string, bool> KeyPredicate;
      private CompareInfo comparer;
      private Stack<RBNodeBase<string>> nodeStack;
      /// <summary>
      /// The node most recently popped. After a match it is kept so the next MoveNext can push its
      /// children.
      /// </summary>
      private RBNodeBase<string> node;

      [DebuggerHidden]
      public PrefixStackEnumerable(int state)
      {
        this.state = state;
        threadId = Environment.CurrentManagedThreadId;
      }

      /// <summary>
      /// Holds nothing that needs releasing. The stack is an ordinary managed object.
      /// </summary>
      [DebuggerHidden]
      void IDisposable.Dispose()
      {
      }

      bool IEnumerator.MoveNext()
      {
        switch (state)
        {
          case 0:
            state = -1;
            // An empty tree ends the enumeration at once, with the state already at -1.
            if (tree.Root2 == null)
            {
              return false;
            }
            comparer = tree.Definition.Locale.CompareInfo;
            nodeStack = new Stack<RBNodeBase<string>>();
            nodeStack.Push(tree.Root2);
            break;
          case 1:
            state = -1;
            // On resume, the returned node's children are pushed the same way as for a match that
            // fails the predicate.
            C1.CollectionExtensions.PushRight<string>(nodeStack, node);
            if (node.Key.Length > value.Length)
            {
              C1.CollectionExtensions.PushLeft<string>(nodeStack, node);
            }
            node = null;
            break;
          default:
            return false;
        }
        while (nodeStack.Count > 0)
        {
          node = nodeStack.Pop();
          // A node with a null key is never tested against the value. Only its right side is
          // searched.
          if (node.Key == null)
          {
            C1.CollectionExtensions.PushRight<string>(nodeStack, node);
            continue;
          }
          if (comparer.IsPrefix(node.Key, value))
          {
            if (keyPredicate == null || keyPredicate(node.Key))
            {
              current = node;
              state = 1;
              return true;
            }
            C1.CollectionExtensions.PushRight<string>(nodeStack, node);
            // The left side is searched only when the matching key is longer than the value.
            // Example: with value "ab", key "abc" pushes both sides, while key "ab" pushes only
            // its right side.
            if (node.Key.Length > value.Length)
            {
              C1.CollectionExtensions.PushLeft<string>(nodeStack, node);
            }
          }
          else
          {
            int comparison = ComparePrefix(comparer, node, value);
            // For a key that does not match: a comparison at or above zero searches left, at or
            // below zero searches right, so zero searches both sides.
            if (comparison >= 0)
            {
              C1.CollectionExtensions.PushLeft<string>(nodeStack, node);
            }
            if (comparison <= 0)
            {
              C1.CollectionExtensions.PushRight<string>(nodeStack, node);
            }
          }
          node = null;
        }
        return false;
      }

      RBNodeBase<string> IEnumerator<RBNodeBase<string>>.Current
      {
        [DebuggerHidden]
        get
        {
          return current;
        }
      }

      [DebuggerHidden]
      void IEnumerator.Reset()
      {
        throw new NotSupportedException();
      }
    }
  }
}
