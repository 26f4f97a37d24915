/*
 * Combines two arguments of the same element type into one view that passes their rows through
 * without making new ones. Properties are joined across both sides, and most capabilities need
 * both arguments to allow them. Updates, new items and updater setup go to the first argument,
 * while deletes and clears go to the arguments. Before the base constructor runs, a second
 * argument that already holds rows of the first is replaced by a view with rows of its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

abstract class BinaryViewBase<TSource> : BinaryViewImpl<TSource, TSource, TSource>
{
  protected BinaryViewBase(ViewArgumentPair<TSource, TSource> operation)
    : base(MaybeWrapWithConstRows(operation))
  {
    firstView = operation.Arg1.View;
    secondView = operation.Arg2.View;
  }

  /// <summary>
  /// Leaves the pair as it is unless the second view holds rows of the first. An array operator is
  /// then cloned. Any other view is wrapped in an identity set view, or for a list an identity list
  /// view that keeps its order, and the update-target flag is carried over.
  /// </summary>
  static ViewArgumentPair<TSource, TSource> MaybeWrapWithConstRows(ViewArgumentPair<TSource, TSource> operation)
  {
    var op2 = operation.Arg2.View;
    if (!op2.HasRowsOf(operation.Arg1.View))
    {
      return operation;
    }
    if (op2.OpType == OperatorType.Array)
    {
      operation.Arg2 = op2.Clone().ToArg();
    }
    else
    {
      var constRowsOnRight = new UnaryViewArguments<TSource>
                               {
                                 Source = op2.ToArg(),
                                 IsUpdateTarget = operation.Arg2.IsUpdateTarget
                               };
      ViewImpl<TSource> newOp2 = op2.Type != ViewType.List
                                   ? (ViewImpl<TSource>)new SetView2<TSource, TSource>(constRowsOnRight, IdentityTransformations<TSource>.Instance)
                                   : new ListView<TSource, TSource>(constRowsOnRight, IdentityTransformations<TSource>.Instance, op2.Order);
      operation.Arg2 = newOp2.ToArg();
    }
    return operation;
  }

  /// <summary>
  /// Argument views taken from the pair as passed in; ListConcatView enables ordinals on them.
  /// </summary>
  protected ViewImpl<TSource> secondView;
  protected ViewImpl<TSource> firstView;

  public override bool IsDeletedStateAvailable
  {
    get { return FirstArgument.View.IsDeletedStateAvailable && SecondArgument.View.IsDeletedStateAvailable; }
  }

  internal override bool ProducesNewRows
  {
    get { return false; }
  }

  protected override bool HasRowsOfCore(ViewImpl<TSource> other)
  {
    return FirstArgument.View.HasRowsOf(other) || SecondArgument.View.HasRowsOf(other);
  }

  internal override bool AllowsBothUpdateTargets
  {
    get { return true; }
  }

  /// <summary>
  /// Inner join of two property collections on the key, so only properties found on both sides
  /// survive; e.g. first A,B and second B,C give just B.
  /// </summary>
  IEnumerable<U> JoinProperties<U, Y>(PropertyDescriptorCollection left, PropertyDescriptorCollection right, System.Func<U, Y> keySelector, System.Func<U, U, U> selector)
  {
    return left.Cast<U>().Join(right.Cast<U>(), keySelector, keySelector, selector);
  }

  protected override ViewRowPropertyDescriptorCollection CreateRowPropertyCollection()
  {
    // A joined row property is read-only when it is read-only on either side.
    return new ViewRowPropertyDescriptorCollection(JoinProperties<IUpdatableProperty, PropertyDescriptor>(
      FirstArgument.View.Properties,
      SecondArgument.View.Properties,
      p => p.Descriptor,
      (op, ip) => op.WithReadOnly(op.IsReadOnly || ip.IsReadOnly)
      ).Cast<ViewRowPropertyDescriptor>().ToArray());
  }

  protected override PropertyDescriptorCollection CreateItemPropertyCollection()
  {
    // Item properties are matched by name, and the first argument's descriptor is kept.
    return new PropertyDescriptorCollection(JoinProperties<PropertyDescriptor, string>(
      FirstArgument.View.ItemProperties,
      SecondArgument.View.ItemProperties,
      p => p.Name,
      (op, ip) => op).ToArray());
  }

  public override bool ItemsAreEnhanced
  {
    get { return FirstArgument.View.ItemsAreEnhanced && SecondArgument.View.ItemsAreEnhanced; }
  }

  public override void InitUpdaterProperties(UpdaterProperty[] properties)
  {
    FirstArgument.View.InitUpdaterProperties(properties);
  }

  public override System.Func<TSource> CreateNewItem
  {
    get { return FirstArgument.View.CreateNewItem ?? SecondArgument.View.CreateNewItem; }
  }

  internal override ViewImpl UpdateTarget
  {
    get { return FirstArgument.View; }
  }

  public override bool CanDelete
  {
    get
    {
      return FirstArgument.View.CanDelete && SecondArgument.View.CanDelete;
    }
  }

  /// <summary>
  /// The first argument is asked first whether it owns the row's owner view; a row owned by neither
  /// side is ignored.
  /// </summary>
  public override void Delete(ViewRow row)
  {
    if (((ViewImpl)FirstArgument.View).HasRowsOf(row.OwnerView))
    {
      FirstArgument.View.Delete(row);
    }
    else if (((ViewImpl)SecondArgument.View).HasRowsOf(row.OwnerView))
    {
      SecondArgument.View.Delete(row);
    }
  }

  public override bool CanClear
  {
    get { return FirstArgument.View.CanClear && SecondArgument.View.CanClear; }
  }

  public override void Clear()
  {
    FirstArgument.View.Clear();
    SecondArgument.View.Clear();
  }
}
