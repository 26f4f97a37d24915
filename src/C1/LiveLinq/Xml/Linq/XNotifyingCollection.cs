using C1.LiveLinq.Xml.Linq.IxSource;

namespace C1.LiveLinq.Xml.Linq
{
    /// <summary>
    /// Define a XContainer that also contains notifying capabilities
    /// </summary>
    [XNotifyingNodeSource]
    public abstract class XNotifyingCollection : XContainer, IXNotifyingObject
    {
        /// <summary>
        /// Initialize a new instance of the <see cref="XNotifyingCollection"/> class.
        /// </summary>
        protected XNotifyingCollection()
        {
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="XNotifyingCollection"/> class from an existing object instance.
        /// </summary>
        /// <param name="other">The notifying collection to copy this new instance from.</param>
        protected XNotifyingCollection(XNotifyingCollection other) : base(other)
        {
        }
    }
}
