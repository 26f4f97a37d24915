using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace C1.LiveLinq
{
    /// <summary>
    /// A <see cref="EventArgs"/> class used to supply information about an item as it is
    /// added, removed or changed.
    /// </summary>
    public class SourceChangeEventArgs<T> : EventArgs, IEquatable<SourceChangeEventArgs<T>>
    {
        /// <summary>Used for Design Time Model</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual object Details { get; set; }

        /// <summary>
        /// A singleton instance of <see cref="SourceChangeEventArgs{T}"/> that represents a reset.
        /// </summary>
        /// <remarks>
        /// The Reset is raised when part or all of the dataset the collection contains
        /// is invalidated without identifying specific items. This can typically
        /// be caused by a change of filter or underlying recordset, for example.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly SourceChangeEventArgs<T> Reset = new SourceChangeEventArgs<T>(default(T), SourceChangeType.Reset, -1);

        /// <summary>
        /// The item that has been added, removed or changed.
        /// </summary>
        public T Item { get; private set; }

        /// <summary>
        /// Whether the item is added, removed or changed.
        /// </summary>
        public SourceChangeType ChangeType { get; private set; }

        /// <summary>
        /// The ordinal of the item before the change.
        /// </summary>
        public int Ordinal { get; private set; }

        #region Public constructor

        /// <summary>
        /// Initializes an instance of the <see cref="SourceChangeEventArgs{T}"/> class.
        /// </summary>
        /// <param name="item">The item that has been added, removed or changed.</param>
        /// <param name="changeType">Whether the item is added, removed or changed.</param>
        /// <param name="ordinal">The ordinal of the item before it changed.</param>
        public SourceChangeEventArgs(T item, SourceChangeType changeType, int ordinal)
        {
            // The ordinal is kept only as information; Equals and GetHashCode ignore it.
            Item = item;
            ChangeType = changeType;
            Ordinal = ordinal;
        }

        #endregion

        #region Equals

        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="Object"/> to compare with this instance.</param>
        /// <returns>
        /// True if the specified object is equal to this instance, otherwise false.
        /// </returns>
        public override bool Equals(object obj)
        {
            SourceChangeEventArgs<T> args = obj as SourceChangeEventArgs<T>;
            return args != null && Equals(args);
        }

        #endregion

        #region Object override

        /// <summary>
        /// Returns the hash code calculated for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Equals treats any two resets as equal whatever their item, so every reset must hash
            // to the same value.
            if (ChangeType == SourceChangeType.Reset)
                return 0;
            // The ordinal is left out of the hash, matching Equals, so the same change reported at
            // two positions compares as equal.
            int hash = ChangeType.GetHashCode();
            // A null item adds nothing to the hash, so a null item hashes to the change type's
            // hash alone.
            if (Item != null)
                hash ^= Item.GetHashCode();
            return hash;
        }

        #endregion
        #region IEquatable<SourceChangeEventArgs<T>>

        /// <summary>
        /// Compares this instance with the specified instance.
        /// </summary>
        /// <param name="args">The instance to compare this with.</param>
        /// <returns>True if the two objects are equal, otherwise false.</returns>
        public bool Equals(SourceChangeEventArgs<T> args)
        {
            if (args == null)
                return false;
            // Resets are equal whatever their item, so a reset created with the constructor equals
            // the shared Reset instance.
            if (args.ChangeType == SourceChangeType.Reset && ChangeType == SourceChangeType.Reset)
                return true;
            return args.ChangeType == ChangeType
                && System.Collections.Generic.EqualityComparer<T>.Default.Equals(args.Item, Item);
        }
        #endregion

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The braces are passed as arguments because a literal brace in a format string has to
            // be escaped.
            return String.Format("{0} Item = {1}, ChangeType = {2}, Ordinal = {3} {4}", '{', Item, ChangeType, Ordinal, '}');
        }
    }
}
