/*
 * ViewArgumentPair carries two view arguments and an update-target flag between clones of a binary
 * view; each of its methods returns a new pair with both arguments transformed the same way.
 * BinaryViewImpl is the base for views computed from two source views. Its constructor takes a
 * pair, decides from which argument is an update target the side that receives writes, and then
 * registers the view with both arguments. Maintenance reads each argument's change log, rebuilding
 * on a reset and otherwise handing the row-state logs to the subclass's ApplyChanges. Validation,
 * tracing, loading and recursive rebuilds are forwarded to both source views.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

/// <summary>
/// A struct, so pairs are copied by value: ArgumentState builds a fresh pair on each read, and
/// changing a copy never alters the view's own arguments.
/// </summary>
internal struct ViewArgumentPair<T0, T1>
{
  internal ViewArgument<T0> Arg1;
  internal ViewArgument<T1> Arg2;
  internal bool UpdateTarget;

  internal ViewArgumentPair<T0, T1> CloneArguments()
  {
    return new ViewArgumentPair<T0, T1>
    {
      Arg1 = Arg1.Clone(),
      Arg2 = Arg2.Clone(),
      UpdateTarget = UpdateTarget,
    };
  }

  internal ViewArgumentPair<T0, T1> WithDestroyOrder()
  {
    return new ViewArgumentPair<T0, T1>
    {
      Arg1 = Arg1.DestroyOrder(),
      Arg2 = Arg2.DestroyOrder(),
      UpdateTarget = UpdateTarget,
    };
  }

  internal ViewArgumentPair<T0, T1> CloneWithViews(ViewImpl<T0> arg1View, ViewImpl<T1> arg2View)
  {
    return new ViewArgumentPair<T0, T1>
    {
      Arg1 = Arg1.Clone(arg1View),
      Arg2 = Arg2.Clone(arg2View),
      UpdateTarget = UpdateTarget,
    };
  }
}

/// <typeparam name="T0">The type of the first source.</typeparam>
/// <typeparam name="T1">The type of the second source.</typeparam>
/// <typeparam name="TResult">The type of the resulting sequence.</typeparam>
internal abstract class BinaryViewImpl<T0, T1, TResult>
  : ViewImpl<TResult>, IBinaryOperator, IOperator, IOperatorFactory
{
  private ViewArgument<T0> m_arg1;

  private ViewArgument<T1> m_arg2;

  private OptionKind m_maintainedArg;

  /// <summary>
  /// Subclasses build a new view of their own kind from a pair; every cloning path in this class
  /// ends here.
  /// </summary>
  protected abstract BinaryViewImpl<T0, T1, TResult> Clone(ViewArgumentPair<T0, T1> args);

  protected abstract void ApplyChanges(RowChangeLog<T0> changes1, RowChangeLog<T1> changes2);

  public ViewArgument<T0> FirstArgument
  {
    get { return m_arg1; }
    private set { m_arg1 = value; }
  }

  public ViewArgument<T1> SecondArgument
  {
    get { return m_arg2; }
    private set { m_arg2 = value; }
  }

  public override IViewArgument ArgView1 { get { return FirstArgument; } }
  public override IViewArgument ArgView2 { get { return SecondArgument; } }

  [Pure]
  internal override bool CanMaintainView(ViewImpl colDependency, ViewImpl initialView)
  {
    // Both source views must be maintainable. The second is checked first, and the check stops at
    // the first refusal.
    if (!SecondArgument.View.CanMaintainView(colDependency, initialView))
      return false;

    if (!FirstArgument.View.CanMaintainView(colDependency, initialView))
      return false;

    return true;
  }

  /// <summary>
  /// First means neither argument is an update target and the view is not writable; Second means
  /// writes go to FirstArgument; Third means writes go to SecondArgument.
  /// </summary>
  public OptionKind Side
  {
    get { return m_maintainedArg; }
    protected set { m_maintainedArg = value; }
  }

  internal ViewArgumentPair<T0, T1> ArgumentState
  {
    get
    {
      return new ViewArgumentPair<T0, T1>
      {
        Arg1 = FirstArgument,
        Arg2 = SecondArgument,
        UpdateTarget = IsUpdateTarget
      };
    }
  }

  /// <summary>
  /// The supplied operators are cast to ViewImpl&lt;T0&gt; and ViewImpl&lt;T1&gt;, so operators of
  /// other types throw InvalidCastException.
  /// </summary>
  IBinaryOperator IBinaryOperator.Clone(IOperator arg1View, IOperator arg2View) { return Clone(ArgumentState.CloneWithViews((ViewImpl<T0>)arg1View, (ViewImpl<T1>)arg2View)); }
  IOperator IBinaryOperator.Right { get { return SecondArgument.View; } }
  IOperator IBinaryOperator.Left { get { return FirstArgument.View; } }

  /// <summary>
  /// Arguments are cloned, and only the update-target flag is replaced by the caller's value.
  /// </summary>
  internal override ViewImpl<TResult> Clone(bool isUpdateTarget)
  {
    var info = ArgumentState.CloneArguments();
    info.UpdateTarget = isUpdateTarget;
    return Clone(info);
  }

  protected virtual BinaryViewImpl<T0, T1, TResult2> Clone<TResult2>(BinaryTransformation<T0, T1, TResult2> selector)
  {
    throw new NotSupportedException(EMLiveViews.View_NoResultSelector);
  }

  /// <summary>
  /// The selector is wrapped as a Function over both inputs and combined with the current
  /// transformation through WithResult. The result goes to Clone&lt;TResult2&gt;, which throws
  /// NotSupportedException unless a subclass overrides it.
  /// </summary>
  internal override ViewImpl<T2> Clone<T2>(LambdaExpression selector)
  {
    var function = new Function<T0, T1, T2>(selector);
    BinaryTransformation<T0, T1, T2> resultSelector = ((BinaryTransformation<T0, T1, TResult>)Transformation).WithResult<T2>(function);
    return Clone(resultSelector);
  }

  internal virtual bool AllowsBothUpdateTargets { get { return false; } }

  protected BinaryViewImpl(ViewArgumentPair<T0, T1> info)
    : base(info.UpdateTarget)
  {
    FirstArgument = info.Arg1;
    SecondArgument = info.Arg2;

    var arg1IsSource = FirstArgument.IsUpdateTarget;
    var arg2IsSource = SecondArgument.IsUpdateTarget;

    // Both arguments may be update targets only when a subclass overrides AllowsBothUpdateTargets;
    // in that case the first argument wins below and Side becomes Second.
    if (arg1IsSource && arg2IsSource)
    {
      if (!AllowsBothUpdateTargets)
      {
        throw new InvalidOperationException(EMLiveViews.BinaryView_BothArgumentsAreUpdateTargets);
      }
    }

    if (arg1IsSource)
      Side = OptionKind.Second;
    else if (arg2IsSource)
      Side = OptionKind.Third;
    else
      Side = OptionKind.First;

    // Init runs only after Side has been decided, first argument before second.
    FirstArgument.Init(this);
    SecondArgument.Init(this);
  }

  internal override bool ProducesNewRows { get { return true; } }

  public override bool IsDeletedStateAvailable
  {
    get
    {
      var t = Transformation as IRowValidator<TResult>;
      // Deleted state is available when inserts are impossible or the first view offers it, and
      // when deletes are impossible or the second view offers it.
      return (!t.CanInsert || FirstArgument.View.IsDeletedStateAvailable) && (!t.CanDelete || SecondArgument.View.IsDeletedStateAvailable);
    }
  }


  /// <summary>
  /// Returns true only when a reset forced a full Rebuild; when incremental changes are applied, or
  /// when neither argument has changes, it returns false.
  /// </summary>
  internal override bool MaintainFromLogs()
  {
    var changes1 = FirstArgument.GetChanges(false);
    var changes2 = SecondArgument.GetChanges(false);

    if (changes1 == null && changes2 == null)
      return false;

    if (((changes1 != null) && changes1.IsReset) || ((changes2 != null) && (changes2.IsReset)))
    {
      Rebuild();
      return true;
    }

    RowChangeLog<T0> hasChanges1 = null;
    RowChangeLog<T1> hasChanges2 = null;

    if (changes1 != null)
      hasChanges1 = ((SourceChanges<T0>.UnorderedSourceChanges)changes1).rowStates;
    if (changes2 != null)
      hasChanges2 = ((SourceChanges<T1>.UnorderedSourceChanges)changes2).rowStates;

    ApplyChanges(hasChanges1, hasChanges2);

    return false;
  }

  public override void RebuildRecursive()
  {
    // Both source views rebuild while this view's maintenance is deferred; afterwards this view
    // rebuilds once, and only if DeferredMaintenance reports true.
    using (DeferMaintenance())
    {
      FirstArgument.View.RebuildRecursive();
      SecondArgument.View.RebuildRecursive();
    }
    if (DeferredMaintenance)
      Rebuild();
  }

  internal override void ValidateAnyway(bool ignoreCount)
  {
    // Sources are validated before this view itself.
    FirstArgument.View.ValidateAnyway(ignoreCount);
    SecondArgument.View.ValidateAnyway(ignoreCount);
    base.ValidateAnyway(ignoreCount);
  }

  internal override void TraceSources()
  {
    base.TraceSources();
    Trace.WriteAll("Outer", FirstArgument.View);
    Trace.WriteAll("Inner", SecondArgument.View);
  }

  public override void InitUpdaterProperties(UpdaterProperty[] properties)
  {
    // Without a write side every property is made non-updatable; otherwise the binary
    // transformation sets them up from the update target and Side.
    if (Side == OptionKind.First)
    {
      MakeNonUpdatable(properties);
      return;
    }

    (Transformation as BinaryTransformation<T0, T1, TResult>).InitUpdaterProperties2(UpdateTarget, Side, properties);
  }

  /// <summary>
  /// The view of the active argument, or null when Side is First.
  /// </summary>
  internal override ViewImpl UpdateTarget { get { var source = ActiveArgument; return source == null ? null : source.View; } }

  /// <summary>
  /// the write target view, or null for non-modifiable sequences
  /// </summary>
  protected IViewArgument ActiveArgument
  {
    get
    {
      switch (Side)
      {
        case OptionKind.First: return null;
        case OptionKind.Second: return FirstArgument;
        case OptionKind.Third: return SecondArgument;
        default: throw new ArgumentOutOfRangeException();
      }
    }
  }

  public override void OnExpectedToBeLoaded()
  {
    // Both source views are notified before this view's own handling runs.
    FirstArgument.View.OnExpectedToBeLoaded();
    SecondArgument.View.OnExpectedToBeLoaded();

    base.OnExpectedToBeLoaded();
  }
}
