/*
 * Presents a view that forwards almost every operation and property to an inner view held in Real,
 * which can be swapped while the proxy stays in use. The Real setter moves every link from the old
 * inner view to the new one. Change events are re-raised on the proxy, and the inner view's
 * listener tracker subscribes to the proxy's tracker so the inner view sees the proxy's listeners.
 * Deferral notices are also forwarded, and any open deferrals carry over. If the old inner view
 * had been initialized, the new one is brought to the same stage and a Reset change is raised.
 * DeferMaintenance counts the proxy's own deferrals and holds a single deferral on the inner view
 * while any are open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Utils;

namespace C1.LiveLinq.LiveViews
{
    [XmlOperatorWriter.XmlVisible]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ProxyViewImpl<T> : ViewImpl<T>
    {
        /// <summary>
        /// Handle returned when the forwarding handler was added to the inner view's change events;
        /// DetachFromReal uses it to remove that handler.
        /// </summary>
        private ChangeHandlerRef<RowChange<T>> _realViewChangeHandler;

        private ViewImpl<T> _real;
        /// <summary>
        /// Created once in the constructor, so the same delegate instance can be added to and
        /// removed from each inner view in turn.
        /// </summary>
        private EventHandler _realDeferredMaintenanceChanged;
        /// <summary>
        /// The single deferral held on the inner view while the proxy has open deferrals; null when
        /// none is held.
        /// </summary>
        private IDisposable _realDeferObject;
        /// <summary>
        /// Number of deferral objects handed out by DeferMaintenance and not yet disposed.
        /// </summary>
        private int _deferredMaintenanceCount;

        protected ViewImpl<T> Real
        {
            get { return _real; }
            set
            {
                // Assigning the current view again returns before anything is detached, so
                // subscriptions are neither duplicated nor dropped.
                if (_real == value)
                    return;

                // Kept so that its initialization stage can be copied to the new view below.
                ViewImpl<T> oldViewToMaintain = _real;

                // A new defer is taken below if the proxy is still deferred.
                DetachFromReal();
                // Read after detaching, while _real still holds the old view, so a change in the
                // reported deferral state can be detected once the new view is in place.
                bool deferredMaintenance = this.DeferredMaintenance;
                _real = value;
                if (_real != null)
                {
                    // The handler reads ChangeEvents each time it runs. Changes therefore reach
                    // whatever event object the proxy holds at that moment, including the one the
                    // constructor assigns after setting Real.
                    _realViewChangeHandler = _real.ChangeEvents.Add(new ChangeHandler<RowChange<T>>((sender, change) =>
                    {
                        ChangeEvents.Trigger(change);
                    }));
                    // The inner view's tracker subscribes to the proxy's tracker, so listeners on
                    // the proxy count as listeners of the inner view; the returned object is
                    // disposed on the next detach.
                    _dependenciesTransferred = _real.Listeners.Subscribe( this.Listeners);
                    _real.DeferredMaintenanceChanged += _realDeferredMaintenanceChanged;
                    // Open deferrals carry over as a single deferral on the new view; for example,
                    // three open deferrals still take only one.
                    if (_deferredMaintenanceCount > 0)
                        _realDeferObject = _real.DeferMaintenance();

                    // Subclasses that return true from ChangeWrapper make the inner view use the
                    // proxy's Wrapper.
                    if (ChangeWrapper)
                    {
                        _real._wrapper = this.Wrapper;
                    }
                }
                // DeferredMaintenance follows the inner view, so swapping views can flip it
                // without any deferral being taken or released; raising the event makes that flip
                // visible.
                if (deferredMaintenance != this.DeferredMaintenance)
                    OnDeferredMaintenanceChanged();

                // An initialized view is replaced by one at the same stage: the new view is built
                // if the old one was Built, otherwise only initialized. A Reset then tells
                // consumers to reread everything. Nothing happens when there was no previous view,
                // as in the constructor.
                if (oldViewToMaintain != null && oldViewToMaintain.State != ViewState.Uninitialized)
                {
                    _real.EnsureInitialized(oldViewToMaintain.State == ViewState.Built);
                    OnChanged((ViewRow<T>)null, RowChangeType.Reset);
                }

            }
        }

        /// <summary>
        /// Unhooks this proxy from the real view. Dropping the listener subscription first keeps
        /// the view from counting this proxy's listeners once it is replaced; the view's maintenance
        /// defer is released.
        /// </summary>
        private void DetachFromReal()
        {
            _dependenciesTransferred.Dispose();

            if (_real != null)
            {
                _real.ChangeEvents.Remove(_realViewChangeHandler);
                _real.DeferredMaintenanceChanged -= _realDeferredMaintenanceChanged;
            }
            // Clearing the field lets the next DeferMaintenance call or Real assignment take a
            // fresh deferral on the new view.
            if (_realDeferObject != null)
            {
                _realDeferObject.Dispose();
                _realDeferObject = null;
            }
        }

        /// <summary>
        /// False here; subclasses override it so the Real setter shares the proxy's Wrapper with
        /// the inner view.
        /// </summary>
        protected virtual bool ChangeWrapper { get { return false; } }

        /// <summary>
        /// Starts as Disposable.Empty, so the first DetachFromReal, run from the constructor before
        /// any inner view exists, has something to dispose.
        /// </summary>
        private IDisposable _dependenciesTransferred = Disposable.Empty;

        /// <summary>
        /// A null inner view passes false for IsUpdateTarget to the base constructor. The deferral
        /// handler must exist before Real is assigned, because the setter subscribes it to the
        /// inner view.
        /// </summary>
        public ProxyViewImpl(ViewImpl<T> real)
            : base(real!=null?real.IsUpdateTarget:false)
        {
            _realDeferredMaintenanceChanged = new EventHandler(DoOnDeferredMaintenanceChanged);
            this.Real = real;
            ChangeEvents = new WeakChangeEvent<RowChange<T>>(this);
        }

        /// <summary>
        /// From here on, members forward to Real and read it on each call, so after Real is
        /// replaced they reach the new inner view.
        /// </summary>
        protected override IEnumerable<T> CreateQuery()
        {
            return Real.AsQuery();
        }

        /// <summary>
        /// Clones the inner view and wraps the clone through the virtual Clone, so subclasses get a
        /// copy of their own type.
        /// </summary>
        internal override ViewImpl<T> Clone(bool withRowDependency)
        {
            return Clone(Real.Clone(withRowDependency));
        }

        internal override bool MaintainFromLogs()
        {
            return Real.MaintainFromLogs();
        }

        protected override void RebuildCore()
        {
            Real.Rebuild();
        }

        protected override IEnumerator<ViewRow<T>> GetEnumeratorCore()
        {
            return Real.GetEnumerator();
        }

        public override ViewType Type
        {
            get
            {
                return Real.Type;
            }
        }

        public override void RebuildRecursive()
        {
            Real.RebuildRecursive();
        }

        public override bool IsDeletedStateAvailable
        {
            get { return Real.IsDeletedStateAvailable; }
        }

        protected override int GetCount()
        {
            return Real.Count;
        }

        public override Optimization.LogicalOperators.OperatorType OpType
        {
            get { return Real.OpType; }
        }

        public override IViewArgument ArgView1
        {
            get { return Real.ArgView1; }
        }

        public override IViewArgument ArgView2
        {
            get { return Real.ArgView2; }
        }

        public override System.Collections.Generic.IEnumerable<ViewRow> AsRowSequence()
        {
            return Real.AsRowSequence();
        }

        internal override bool CanMaintainView(ViewImpl a, ViewImpl b)
        {
            return Real.CanMaintainView(a, b);
        }

        public override bool Contains(ViewRow row)
        {
            return Real.Contains(row);
        }

        protected override System.ComponentModel.PropertyDescriptorCollection CreateItemPropertyCollection()
        {
            return Real.ItemProperties;
        }

        public override Func<T> CreateNewItem
        {
            get { return Real.CreateNewItem; }
        }

        internal override ViewImpl UpdateTarget
        {
            get { return Real; }
        }

        public override bool CanAddNew
        {
            get { return Real.CanAddNew; }
        }

        internal override ViewRow[] AddNewOpInternal(ItemAddingOutput newRows)
        {
            return Real.AddNewOpInternal(newRows);
        }

        public override bool CanDelete
        {
            get { return Real.CanDelete; }
        }

        public override void Delete(ViewRow row)
        {
            Real.Delete(row);
        }

        public override bool CanClear
        {
            get { return Real.CanClear; }
        }

        public override void Clear()
        {
            Real.Clear();
        }

        protected override ViewRowPropertyDescriptorCollection CreateRowPropertyCollection()
        {
            return Real.Properties;
        }

        public override void InitUpdaterProperties(UpdaterProperty[] properties)
        {
            Real.InitUpdaterProperties(properties);
        }

        /// <summary>
        /// False while no inner view is set; otherwise the inner view's state, which includes any
        /// deferral this proxy holds on it.
        /// </summary>
        public override bool DeferredMaintenance
        {
            get { return Real != null && Real.DeferredMaintenance; }
        }

        /// <summary>
        /// Re-raises the inner view's deferral notice as the proxy's own; subscribed in the Real
        /// setter.
        /// </summary>
        private void DoOnDeferredMaintenanceChanged(object sender, EventArgs e)
        {
            OnDeferredMaintenanceChanged();
        }

        /// <summary>
        /// Only the first open deferral takes one on the inner view; later ones just add to the
        /// count. For example, two calls give a count of 2 and one inner deferral. Disposing the
        /// first leaves 1 with the inner view still deferred, and disposing the second reaches 0
        /// and releases it.
        /// </summary>
        public override IDisposable DeferMaintenance()
        {
            _deferredMaintenanceCount++;
            if (_realDeferObject == null)
            {
                _realDeferObject = Real.DeferMaintenance();
            }
            return Disposable.Create(delegate()
            {
                --_deferredMaintenanceCount;
                if(_deferredMaintenanceCount == 0)
                {
                    // The field is cleared before Dispose, so code run during the release sees no
                    // held deferral, and a new DeferMaintenance call takes a fresh one.
                    IDisposable realDeferObject = _realDeferObject;
                    _realDeferObject = null;
                    if (realDeferObject != null)
                        realDeferObject.Dispose();
                }
            });
        }

        /// <summary>
        /// If the inner view returns itself, this proxy already stands for the result and is
        /// returned as is; otherwise the new view gets its own proxy through Clone.
        /// </summary>
        internal override ViewImpl<T> DestroyOrder()
        {
            ViewImpl<T> destroyed = Real.DestroyOrder();
            if (Real == destroyed)
                return this;
            return Clone(destroyed);
        }

        /// <summary>
        /// Subclasses override this so that DestroyOrder and Clone produce proxies of their own
        /// type.
        /// </summary>
        protected virtual ViewImpl<T> Clone(ViewImpl<T> real)
        {
            return new ProxyViewImpl<T>(real);
        }

        /// <summary>
        /// After detaching, the subscription is reset to Disposable.Empty, so a later detach has
        /// nothing left to dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachFromReal();
                _dependenciesTransferred = Disposable.Empty;
            }
            base.Dispose(disposing);
        }

        public override void EnableItemOrdinals()
        {
            // Records the setting on the proxy as well as on the inner view.
            _provideItemOrdinals = true;
            Real.EnableItemOrdinals();
        }

        public override bool EnsureInitialized(bool build)
        {
            return Real.EnsureInitialized(build);
        }

        internal override IEnumerable<T> ExpectedValues
        {
            get { return Real.ExpectedValues; }
        }

        protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath itemProperty)
        {
            return Real.GetPropertiesOfNestedCollections(itemProperty);
        }

        public override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollections()
        {
            return Real.GetPropertiesOfNestedCollections();
        }

        protected override bool HasRowsOfCore(ViewImpl<T> view)
        {
            return Real.HasRowsOf(view);
        }

        public override int IndexOf(T item)
        {
            return Real.IndexOf(item);
        }
        public override int IndexOf(ViewRow<T> row)
        {
            return Real.IndexOf(row);
        }

        protected override void Initialize()
        {
            // no implementation, since the real view is already initialized
        }

        public override bool ItemsAreEnhanced
        {
            get { return Real.ItemsAreEnhanced; }
        }

        public override Type ItemType
        {
            get { return Real.ItemType; }
        }

        internal override bool KeepsOwnRowCollection
        {
            get { return Real.KeepsOwnRowCollection; }
        }

        public override bool Maintain(bool force = false)
        {
            return Real.Maintain(force);
        }

        public override ViewMaintenanceMode MaintenanceMode
        {
            get
            {
                return Real.MaintenanceMode;
            }
            set
            {
                Real.MaintenanceMode = value;
            }
        }

        /// <summary>
        /// The change goes to the inner view; if the inner view raises it on its change events, the
        /// handler added in the Real setter raises it on the proxy too.
        /// </summary>
        internal override void OnChanged(RowChange<T> change)
        {
            Real.OnChanged(change);
        }

        public override ViewOrder Order
        {
            get { return Real.Order; }
        }

        public override ViewOrder OrderForNewOperators
        {
            get { return Real.OrderForNewOperators; }
        }

        public override void PurgeEmptyGroups()
        {
            Real.PurgeEmptyGroups();
        }

        public override void Rebuild()
        {
            Real.Rebuild();
        }

        public override Transformation.IViewResultInfo ResultInfo
        {
            get { return Real.ResultInfo; }
        }

        public override bool SupportsItemOrdinals
        {
            get { return Real.SupportsItemOrdinals; }
        }

        public override ViewRow<T> this[int ordinal]
        {
            get { return Real[ordinal]; }
        }

        public override long TimeLastMaintained
        {
            get { return Real.TimeLastMaintained; }
            set { Real.TimeLastMaintained = value; }
        }

        public override Transformation.Transformation<T> Transformation
        {
            get { return Real.Transformation; }
        }

        internal override void ValidateAnyway(bool force)
        {
            Real.ValidateAnyway(force);
        }

        internal override bool MarkRowsAsDetachedBeforeRebuild
        {
            get { return Real.MarkRowsAsDetachedBeforeRebuild; }
        }

        internal override bool OpTreeReshapesItems
        {
            get { return Real.OpTreeReshapesItems; }
        }

        internal override bool ProducesNewRows
        {
            get { return Real.ProducesNewRows; }
        }

        internal override System.Xml.Linq.XElement ToXml()
        {
            return Real.ToXml();
        }

        internal override void TraceSources()
        {
            Real.TraceSources();
        }

        internal override ChangeLog<T> Log
        {
            get { return Real.Log; }
        }

        public override void Load(bool ignoreCache)
        {
            // Loads the inner view first, then runs the base loading logic for the proxy itself.
            Real.Load(ignoreCache);
            base.Load(ignoreCache);
        }

        public override void OnExpectedToBeLoaded()
        {
            Real.OnExpectedToBeLoaded();
        }

        public override ITransaction Transaction
        {
            get
            {
                return Real.Transaction;
            }
        }

        public override void SetTransaction(ITransaction value, bool allowPropertyPaths)
        {
            Real.SetTransaction(value, allowPropertyPaths);
        }
    }
}
