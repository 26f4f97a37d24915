namespace C1.LiveLinq {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal static class EMDataStructures {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("C1.LiveLinq.EMDataStructures", typeof(EMDataStructures).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An item with the same key is already present..
        /// </summary>
        internal static string DuplicateKey {
            get {
                return ResourceManager.GetString("DuplicateKey");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The collection was changed; enumeration cannot go on..
        /// </summary>
        internal static string EnumFailedVersion {
            get {
                return ResourceManager.GetString("EnumFailedVersion");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Key {0} was not found..
        /// </summary>
        internal static string KeyNotFound {
            get {
                return ResourceManager.GetString("KeyNotFound");
            }
        }
    }
}
