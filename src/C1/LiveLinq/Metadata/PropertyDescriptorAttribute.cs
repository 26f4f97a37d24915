using System;
using System.ComponentModel;

namespace C1.LiveLinq.Metadata
{
    /// <summary>
    /// Holds settings for a <see cref="PropertyDescriptor"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class PropertyDescriptorAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets whether the property is ignored.
        /// </summary>
        public bool Ignore { get; set; }

        /// <summary>
        /// Gets or sets the name of the property.
        /// </summary>
        public string Name { get; set; }
    }
}
