/*
 * A view row produced by joining two source rows, holding a reference to each one and exposing
 * their underlying values as the left and right values. The owning binary view's Side decides
 * which source row is returned as the row to write through.
 */
using System;
using C1.LiveLinq.LiveViews;

internal class JoinedViewRow<T0, T1, TResult> : ViewRow<TResult>
{
  private ViewRow<T0> m_first;
  private ViewRow<T1> m_second;

  public ViewRow<T0> First
  {
    get { return m_first; }
    set
    {
      using (n())
      {
        m_first = value;
      }
    }
  }

  public ViewRow<T1> Second
  {
    get { return m_second; }
    set
    {
      using (n())
      {
        m_second = value;
      }
    }
  }

  internal sealed override object LeftValue { get { return First.ValueInternal; } }

  internal sealed override object RightValue { get { return Second.ValueInternal; } }

  /// <summary>
  /// Besides the base match, a joined row also matches another joined row that shares its first
  /// source row or its second source row.
  /// </summary>
  internal override bool MatchesRow(ViewRow row)
  {
    if (base.MatchesRow(row))
      return true;

    var other = row as JoinedViewRow<T0, T1, TResult>;
    return other != null && (First.MatchesRow(other.First) || Second.MatchesRow(other.Second));
  }

  internal JoinedViewRow(ViewRow<T0> first, ViewRow<T1> second, TResult value, BinaryViewImpl<T0, T1, TResult> view)
    : base(value, view)
  {
    First = first;
    Second = second;
  }

  /// <summary>
  /// Side Second makes the first source row the write target, Third makes the second one the
  /// target, and First means the view is not writable, so null is returned.
  /// </summary>
  internal override ViewRow GetSourceRow()
  {
    switch ((OwnerView as BinaryViewImpl<T0, T1, TResult>).Side)
    {
      case OptionKind.First: return null;
      case OptionKind.Second: return First;
      case OptionKind.Third: return Second;
      default: throw new ArgumentOutOfRangeException();
    }
  }
}
