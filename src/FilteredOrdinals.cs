/*
 * Keeps an ascending list of positions in a source list whose items satisfy a predicate. Add and
 * Remove events shift the stored positions to follow the source, Reset rescans the source, and
 * Modify is ignored. The observable constructor subscribes to changes; the list constructor does
 * not, so its caller drives ApplyChange and Rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using C1;
using C1.LiveLinq;

internal class FilteredOrdinals<T> : IDisposable, IEnumerable<int>
{
  private readonly List<int> fineOrdinals;
  private readonly IObservableSource<T> source;
  /// <summary>
  /// Rebuild and CheckState index through this list.
  /// </summary>
  private readonly IList<T> unorderedSource;
  private readonly Func<T, Boolean> predicate;

  /// <summary>
  /// While positive, source events are dropped, not queued.
  /// </summary>
  public int SuspendCount;

  public IList<int> Ordinals
  {
    get { return fineOrdinals; }
  }

  #region Constructors and Destructors

  public FilteredOrdinals(IObservableSource<T> source, Func<T, bool> predicate)
  {
    this.predicate = predicate;
    this.source = source;
    this.unorderedSource = source as IList<T>;

    // Mark the source so we can get ordinals for the change args in the Changed event.
    source.EnableItemOrdinals();

    this.fineOrdinals = new List<int>();

    // Subscribes last, once the ordinals list exists.
    this.Attach();
  }

  public FilteredOrdinals(IList<T> source, Func<T, bool> predicate)
  {
    this.predicate = predicate;
    this.unorderedSource = source;
    this.fineOrdinals = new List<int>();
  }

  #endregion

  #region Other Methods

  public void Dispose()
  {
    Detach();
  }

  private void Attach()
  {
    this.source.Changed += this.OnSourceChanged;
  }

  private void Detach()
  {
    // The list constructor leaves source null, so there is nothing to detach.
    if (this.source != null)
    {
      this.source.Changed -= this.OnSourceChanged;
    }
  }

  private void OnSourceChanged(object sender, SourceChangeEventArgs<T> e)
  {
    if (this.SuspendCount > 0)
    {
      return;
    }

    ApplyChange( e );
  }

  public void ApplyChange(SourceChangeEventArgs<T> e)
  {
    SourceChangeType changeType = e.ChangeType;
    switch (changeType)
    {
      case SourceChangeType.Add:
        {
          int position = Algorithms.FindInsertIndex(fineOrdinals, e.Ordinal);

          // Update indices for source items above the insertion.
          for (int i = position; i < fineOrdinals.Count; ++i)
          {
            fineOrdinals[i]++;
          }

          // Non-matching items still shift the later ordinals above.
          if (predicate(e.Item))
          {
            fineOrdinals.Insert(position, e.Ordinal);
          }
        }
        break;
      case SourceChangeType.Remove:
        {
          // Binary search relies on the ascending order; when the ordinal is absent its complement
          // is the first larger entry. From [2,5,9], removing 5 gives [2,8] and removing 4 gives
          // [2,4,8].
          int position = fineOrdinals.BinarySearch(e.Ordinal);
          if (position >= 0)
          {
            fineOrdinals.RemoveAt(position);
          }
          else
          {
            position = ~position;
          }

          // Update indices for source items above the removal.
          for (int i = position; i < fineOrdinals.Count; ++i)
          {
            fineOrdinals[i]--;
          }
        }
        break;
      case SourceChangeType.Reset:
        this.Rebuild();
        break;
      // An item whose predicate result changes is neither added nor removed here.
      case SourceChangeType.Modify:
        break;
      default:
        throw new ArgumentOutOfRangeException();
    }
  }

  public void Rebuild()
  {
    fineOrdinals.Clear();
    for (int i = 0; i < unorderedSource.Count; ++i)
    {
      if (predicate(unorderedSource[i]))
      {
        fineOrdinals.Add(i);
      }
    }
  }

  internal void CheckState()
  {
    // Also checks every source index against the predicate; Contains is linear, so this is
    // quadratic.
    Ensure.That(Sequence.IsAscending(fineOrdinals));

    for (int i = 0; i < unorderedSource.Count; ++i)
    {
      Ensure.AreEqual(predicate(this.unorderedSource[i]), fineOrdinals.Contains(i));
    }
  }

  [System.Diagnostics.Conditional("DEBUG")]
  internal void CheckStateDebug()
  {
    CheckState();
  }

  public int Count
  {
    get { return this.fineOrdinals.Count; }
  }

  public int this[int number]
  {
    get { return fineOrdinals[number]; }
    set { fineOrdinals[number] = value; }
  }

  public bool Contains(int ordinal)
  {
    return fineOrdinals.Contains(ordinal);
  }

  IEnumerator IEnumerable.GetEnumerator()
  {
    return ((IEnumerable<int>)this).GetEnumerator();
  }

  public IEnumerator<int> GetEnumerator()
  {
    return this.fineOrdinals.GetEnumerator();
  }

  #endregion
}
