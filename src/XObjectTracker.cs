/*
 * Tracks one LINQ to XML node and republishes its Changing/Changed events, which also arrive for
 * its descendants, as NodeChange values on a WeakChangeEvent. The first read of Changes creates
 * the event and hooks the node. OnChanging builds a change for the sender and stores it in
 * pendingChanges. OnChanged takes it back, completes it with the new name or the ancestors, and
 * triggers it. While SuspendCount is above zero both handlers drop events, and the Resume that
 * brings the count to zero sends one Reset instead.
 */
using System.Collections.Generic;
using System.Linq;

using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Xml;

using System.Xml.Linq;

internal class XObjectTracker
{
    public readonly XObject Node;
    internal int SuspendCount;
    private WeakChangeEvent<NodeChange> changedEvent;
    public object Tag;
    private bool hooked;

    public void Suspend()
    {
        this.SuspendCount++;
    }
    /// <summary>
    /// A Resume with no matching Suspend does nothing, so the count never goes below zero. Reset is
    /// sent only if Changes has been read.
    /// </summary>
    public void Resume()
    {
        if (this.SuspendCount == 0)
        {
            return;
        }
        this.SuspendCount--;
        if (this.SuspendCount == 0 && changedEvent != null)
        {
            changedEvent.Trigger(NodeChange.Reset);
        }
    }

    public WeakChangeEvent<NodeChange> Changes
    {
        get
        {
            // The event is built with Node as its sender, and the node is hooked only here, so no
            // XML events are handled until someone asks for Changes.
            if (changedEvent == null)
            {
                this.changedEvent = new WeakChangeEvent<NodeChange>(Node);
                this.Hook();
            }
            return this.changedEvent;
        }
    }

    private ItemDictionary<XObject, NodeChange> pendingChanges = new ItemDictionary<XObject, NodeChange>();

    public XObjectTracker(XObject node)
    {
        this.Node = node;
    }

    private void Hook()
    {
        // The hooked guard keeps handlers from being attached twice.
        if (hooked)
        {
            return;
        }
        Node.Changing += OnChanging;
        Node.Changed += OnChanged;
        hooked = true;
    }

    private void OnChanging(object sender, XObjectChangeEventArgs e)
    {
        // Nothing is recorded while no handler is registered or the tracker is suspended. The same
        // check in OnChanged keeps the two handlers in step.
        if (Changes.IsEmpty || SuspendCount > 0)
        {
            return;
        }
        var target = sender as XObject;

        XObjectChange objectChange = e.ObjectChange;
        NodeChange data;
        // The old name can only be read before the change, so a rename records it here.
        if (objectChange == XObjectChange.Name)
        {
            data = new NodeNameChange(target)
            {
                OldName = XmlExtensions.GetNodeName(target)
            };
        }
        else
        {
            data = new NodeChange(target, XmlExtensions.ToChangeKind(objectChange));
            // A removal takes its ancestors now, while the target is still in the tree under Node.
            if (objectChange == XObjectChange.Remove)
            {
                data.Ancestors = this.GetAncestors(target);
            }
        }
        this.pendingChanges.Set(target, data);
    }

    private void OnChanged(object sender, XObjectChangeEventArgs e)
    {
        if (Changes.IsEmpty || SuspendCount > 0)
        {
            return;
        }
        var target = sender as XObject;

        // TakeValue pulls out the change that OnChanging stored for the same sender.
        NodeChange originalData = pendingChanges.TakeValue(target);
        XObjectChange objectChange = e.ObjectChange;
        if (objectChange == XObjectChange.Name)
        {
            NodeNameChange elementData = (NodeNameChange)originalData;
            elementData.NewName = XmlExtensions.GetNodeName(target);
            // A rename to the same name raises no change.
            if (elementData.OldName == elementData.NewName)
            {
                return;
            }
        }
        // Every kind except removal takes its ancestors after the change, so an added node reports
        // where it now sits.
        if (objectChange != XObjectChange.Remove)
        {
            originalData.Ancestors = this.GetAncestors(target);
        }
        Changes.Trigger(originalData);
    }
    /// <summary>
    /// Lists the containers from the target's parent up to Node, nearest first, with Node last. For
    /// example, target t under c under b under Node gives [c, b, Node]. When the target is Node
    /// itself the list is empty, so IsRoot holds.
    /// </summary>
    XObject[] GetAncestors(XObject target)
    {
        if (target == Node)
        {
            return EmptyArray<XObject>.Instance;
        }
        var listAncestors = new List<XObject>();
        for (XContainer element = XmlExtensions.GetParentContainer(target); element != Node; element = XmlExtensions.GetParentContainer(element))
        {
            listAncestors.Add(element);
        }
        listAncestors.Add(Node);
        return listAncestors.ToArray();
    }
}
