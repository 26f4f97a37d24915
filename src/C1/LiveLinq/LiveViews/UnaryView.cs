/*
 * Defines the argument bundle and the abstract base for live views computed from a single source
 * view. The constructor stores the source argument from UnaryViewArguments and binds it to the new
 * view through Init. MaintainFromLogs pulls a batch of source changes and either rebuilds on a
 * reset or passes the batch to the subclass's ProcessLog. When ProducesNewRows is false, property
 * metadata, enhanced-item and deleted-state queries, updater setup and new-item creation are
 * forwarded to the source view; otherwise the base class or the transformation handles them.
 * Cloning copies these arguments and lets the subclass build the new instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews.Transformation;

namespace C1.LiveLinq.LiveViews
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  public struct UnaryViewArguments<TSource>
  {
    internal ViewArgument<TSource> Source;
    internal bool IsUpdateTarget;

    /// <summary>
    /// Clones the source argument over the same source view and carries the update-target flag over
    /// unchanged.
    /// </summary>
    internal UnaryViewArguments<TSource> Copy()
    {
      return new UnaryViewArguments<TSource>
      {
        IsUpdateTarget = IsUpdateTarget,
        Source = Source.Clone()
      };
    }

    /// <summary>
    /// The view passed in becomes the View of the cloned source argument, not its owner, so the
    /// copy reads from a different source.
    /// </summary>
    internal UnaryViewArguments<TSource> CopyForView(ViewImpl<TSource> owner)
    {
      return new UnaryViewArguments<TSource>
      {
        IsUpdateTarget = IsUpdateTarget,
        Source = Source.Clone(owner)
      };
    }

    /// <summary>
    /// Keeps the update-target flag but swaps in an argument built over the source view's
    /// DestroyOrder() result.
    /// </summary>
    internal UnaryViewArguments<TSource> WithDestroyOrder()
    {
      return new UnaryViewArguments<TSource>
      {
        Source = Source.DestroyOrder(),
        IsUpdateTarget = IsUpdateTarget
      };
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public abstract class UnaryView<TSource, TResult> : ViewImpl<TResult>, IUnaryOperator, IOperator, IOperatorFactory
  {
    protected UnaryView(UnaryViewArguments<TSource> args) : base(args.IsUpdateTarget)
    {
      Source = args.Source;
      // Init records this view as the argument's owner, which its change handling later uses to
      // maintain this view.
      Source.Init(this);
    }

    public ViewArgument<TSource> Source { get; private set; }
    public sealed override IViewArgument ArgView1 { get { return Source; } }

    /// <summary>
    /// Wraps the current Source instance without cloning it; callers that need an independent copy
    /// go through Copy or CopyForView.
    /// </summary>
    internal UnaryViewArguments<TSource> Arguments
    {
      get
      {
        return new UnaryViewArguments<TSource>
        {
          Source = Source,
          IsUpdateTarget = IsUpdateTarget
        };
      }
    }

    #region cloning

    protected abstract UnaryView<TSource, TResult> Clone(UnaryViewArguments<TSource> args);
    protected abstract void ProcessLog(SourceChanges<TSource> changes);

    public override bool ItemsAreEnhanced
    {
      get
      {
        // A view that only passes source rows through reports the source's enhancement state.
        if (!ProducesNewRows)
        {
          return Source.View.ItemsAreEnhanced;
        }
        return base.ItemsAreEnhanced;
      }
    }

    IUnaryOperator IUnaryOperator.Clone(IOperator source)
    {
      // The cast throws InvalidCastException unless the new source is a ViewImpl<TSource>.
      return Clone(Arguments.CopyForView((ViewImpl<TSource>)source));
    }

    IOperator IUnaryOperator.Source
    {
      get { return Source.View; }
    }

    internal override ViewImpl<TResult> Clone(bool isUpdateTarget)
    {
      // Copy gives the clone a fresh ViewArgument with no change pointer or listeners; only the
      // update-target flag then differs.
      var args = Arguments.Copy();
      args.IsUpdateTarget = isUpdateTarget;
      return Clone(args);
    }

    protected virtual UnaryView<TSource, TResult2> Clone<TResult2>(UnaryTransformation<TSource, TResult2> transformation)
    {
      // Subclasses that can take a result selector override this; the default refuses.
      throw new NotSupportedException(EMLiveViews.View_NoResultSelector);
    }

    internal override ViewImpl<TResult2> Clone<TResult2>(LambdaExpression selector)
    {
      // Wraps the selector as a TSource-to-TResult2 function, clones the current transformation
      // with it and lets the subclass build a view around that; the cast fails unless
      // Transformation is a UnaryTransformation<TSource, TResult>.
      var resultSelector = new Function<TSource, TResult2>(selector);
      var clone = ((UnaryTransformation<TSource, TResult>) Transformation).Clone(resultSelector, true);
      return Clone(clone);
    }

    internal override bool CanMaintainView(ViewImpl update, ViewImpl trigger)
    {
      return Source.View.CanMaintainView(update, trigger);
    }

    #endregion

    #region things ProducesNewRows

    protected override ViewRowPropertyDescriptorCollection CreateRowPropertyCollection()
    {
      // Without new rows this view's rows are the source's rows, so the source's property
      // collections are reused; the nested-collection lookups below follow the same rule.
      if (!ProducesNewRows)
      {
        return Source.View.Properties;
      }
      return base.CreateRowPropertyCollection();
    }

    protected override System.ComponentModel.PropertyDescriptorCollection CreateItemPropertyCollection()
    {
      if (!ProducesNewRows)
      {
        return Source.View.ItemProperties;
      }
      return base.CreateItemPropertyCollection();
    }

    protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath itemProperty)
    {
      if (ProducesNewRows)
      {
        return base.GetPropertiesOfNestedCollectionCore(itemProperty);
      }
      return Source.View.GetPropertiesOfNestedCollections(itemProperty);
    }

    public override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollections()
    {
      if (ProducesNewRows)
      {
        return base.GetPropertiesOfNestedCollections();
      }
      return Source.View.GetPropertiesOfNestedCollections();
    }

    public override bool IsDeletedStateAvailable
    {
      get
      {
        if (!ProducesNewRows)
        {
          return Source.View.IsDeletedStateAvailable;
        }
        // Rows produced here are new, so availability depends on the result type alone.
        return DeletedStateHelper<TResult>.IsDeletedStateAvailable();
      }
    }

    #endregion

    #region updating

    /// <summary>
    /// Returns true only after a rebuild on reset. A null result means the change pointer is
    /// already at the end of the source log, and an empty batch means nothing to apply; in both
    /// cases ProcessLog is skipped.
    /// </summary>
    internal override bool MaintainFromLogs()
    {
      // Item order is requested only when this view preserves order.
      var changes = Source.GetChanges(Order == ViewOrder.Preserved);
      if (changes == null)
      {
        return false;
      }
      if (changes.IsReset)
      {
        Rebuild();
        return true;
      }
      if (changes.Count == 0)
      {
        return false;
      }
      ProcessLog(changes);
      return false;
    }

    public override void RebuildRecursive()
    {
      // Source views are rebuilt first so a deferred rebuild here reads current source data.
      Source.View.RebuildRecursive();
      if (DeferredMaintenance)
      {
        Rebuild();
      }
    }

    internal override ViewImpl UpdateTarget
    {
      get { return Source.View; }
    }

    public override void InitUpdaterProperties(UpdaterProperty[] properties)
    {
      if (!ProducesNewRows)
      {
        Source.View.InitUpdaterProperties(properties);
        return;
      }
      ((UnaryTransformation<TSource, TResult>) Transformation).InitUpdaterProperties(Source.View, properties);
    }

    #endregion

    public override Func<TResult> CreateNewItem
    {
      get
      {
        if (!ProducesNewRows)
        {
          // Reuses the source's item factory only when the source already produces TResult items;
          // otherwise the base factory is used.
          var sourceView = Source.View as ViewImpl<TResult>;
          if (sourceView != null)
          {
            return sourceView.CreateNewItem;
          }
        }
        return base.CreateNewItem;
      }
    }

    internal override void ValidateAnyway(bool force)
    {
      // The source is validated before this view.
      Source.View.ValidateAnyway(force);
      base.ValidateAnyway(force);
    }

    #region Debugging

    internal override void TraceSources()
    {
      base.TraceSources();
      Trace.WriteAll("Source", Source.View);
    }

    #endregion

    public override void OnExpectedToBeLoaded()
    {
      // The source is told first, then this view.
      Source.View.OnExpectedToBeLoaded();
      base.OnExpectedToBeLoaded();
    }
  }
}
