/*
 * Attaches one change handler per view row to the tracker of that row's item and detaches handlers
 * on request. Every handler forwards its row and the NodeChange to the single callback given at
 * construction. The dictionary is created on the first Subscribe. It maps each row to its tracker
 * and handler reference, so Unsubscribe can remove exactly that handler.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;

internal class RowSubscriptions<T0> where T0 : XObject
{
    private readonly Action<ViewRow<T0>, NodeChange> handler;
    private Dictionary<ViewRow<T0>, Subscription> subscriptions;

    public RowSubscriptions(Action<ViewRow<T0>, NodeChange> handler)
    {
        this.handler = handler;
    }

    public void Subscribe(ViewRow<T0> row)
    {
        if (this.subscriptions == null)
            this.subscriptions = new Dictionary<ViewRow<T0>, Subscription>();

        XObjectTracker tracker = XmlExtensions.GetViewCache(row.Item);
        // The lambda captures the row, so the callback knows which row changed without a lookup.
        ChangeHandlerRef<NodeChange> handlerRef = tracker.Changes.Add(
            new ChangeHandler<NodeChange>((object sender, NodeChange change) =>
            {
                this.handler(row, change);
            }));
        // Dictionary.Add throws for a row that is already subscribed, so a row must be
        // unsubscribed before it is subscribed again.
        this.subscriptions.Add(row, new Subscription(tracker, handlerRef));
    }

    public void Unsubscribe(ViewRow<T0> row)
    {
        if (this.subscriptions == null)
            return;
        // The handler is removed from the tracker and the bookkeeping entry is dropped.
        Subscription subscription;
        if (this.subscriptions.TryGetValue(row, out subscription))
        {
            subscription.Node.Changes.Remove(subscription.Handler);
            this.subscriptions.Remove(row);
        }
    }

    public void UnsubscribeAll()
    {
        if (this.subscriptions != null)
        {
            // Entries are cleared afterwards, so calling this twice does not remove the same
            // handlers again.
            foreach (Subscription subscription in this.subscriptions.Values)
                subscription.Node.Changes.Remove(subscription.Handler);
            this.subscriptions.Clear();
        }
    }

    /// <summary>
    /// Keeps the tracker with the handler reference, because removal needs both.
    /// </summary>
    private struct Subscription
    {
        public readonly XObjectTracker Node;
        public readonly ChangeHandlerRef<NodeChange> Handler;

        public Subscription(XObjectTracker node, ChangeHandlerRef<NodeChange> handler)
        {
            this.Node = node;
            this.Handler = handler;
        }
    }
}
