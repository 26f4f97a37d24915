namespace C1 {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal static class EMCommon {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("C1.EMCommon", typeof(EMCommon).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The array is too small to hold the items from the given index on..
        /// </summary>
        internal static string Argument_ArrayIsTooSmall {
            get {
                return ResourceManager.GetString("Argument_ArrayIsTooSmall");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Values are equal: {0} and {1}..
        /// </summary>
        internal static string Assert_ValuesEqual {
            get {
                return ResourceManager.GetString("Assert_ValuesEqual");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Values are not equal: expected {0}, actual {1}..
        /// </summary>
        internal static string Assert_ValuesNotEqual {
            get {
                return ResourceManager.GetString("Assert_ValuesNotEqual");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Object {0} cannot be cast to a different anonymous type..
        /// </summary>
        internal static string Cast_InvalidAnonumousType {
            get {
                return ResourceManager.GetString("Cast_InvalidAnonumousType");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A null item cannot be added to the collection..
        /// </summary>
        internal static string Collection_AddNull {
            get {
                return ResourceManager.GetString("Collection_AddNull");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Item {0} is already in the collection..
        /// </summary>
        internal static string Collection_DuplicateItem {
            get {
                return ResourceManager.GetString("Collection_DuplicateItem");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A new item cannot be created: the source does not create new items..
        /// </summary>
        internal static string CreateNew_IsDirty {
            get {
                return ResourceManager.GetString("CreateNew_IsDirty");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The key was not found..
        /// </summary>
        internal static string DataStructures_KeyNotFound {
            get {
                return ResourceManager.GetString("DataStructures_KeyNotFound");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} is null..
        /// </summary>
        internal static string Errors_ObjIsNull {
            get {
                return ResourceManager.GetString("Errors_ObjIsNull");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} is null or empty..
        /// </summary>
        internal static string Errors_StringIsNull {
            get {
                return ResourceManager.GetString("Errors_StringIsNull");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unexpected enum value {0}..
        /// </summary>
        internal static string Errors_UnexpectedEnumValue {
            get {
                return ResourceManager.GetString("Errors_UnexpectedEnumValue");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The key selector threw an exception for item {0}..
        /// </summary>
        internal static string ExceptionInKeySelector {
            get {
                return ResourceManager.GetString("ExceptionInKeySelector");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The collection selector threw an exception..
        /// </summary>
        internal static string Exception_InCollectionSelector {
            get {
                return ResourceManager.GetString("Exception_InCollectionSelector");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Predicate {0} threw an exception..
        /// </summary>
        internal static string Exception_InPredicate {
            get {
                return ResourceManager.GetString("Exception_InPredicate");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Result selector {0} threw an exception..
        /// </summary>
        internal static string Exception_InResultSelectorWithBody {
            get {
                return ResourceManager.GetString("Exception_InResultSelectorWithBody");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The result selector threw an exception..
        /// </summary>
        internal static string Exception_InResultSelectorWithoutBody {
            get {
                return ResourceManager.GetString("Exception_InResultSelectorWithoutBody");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Item {0} was not added..
        /// </summary>
        internal static string ObservableSource_ItemWasNotAdded {
            get {
                return ResourceManager.GetString("ObservableSource_ItemWasNotAdded");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The arguments of the query changed during enumeration..
        /// </summary>
        internal static string ParametrizedQuery_ArgsChanged {
            get {
                return ResourceManager.GetString("ParametrizedQuery_ArgsChanged");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence of order keys is empty..
        /// </summary>
        internal static string ResultOrder_KeysSeqEmpty {
            get {
                return ResourceManager.GetString("ResultOrder_KeysSeqEmpty");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The row does not belong to a table..
        /// </summary>
        internal static string RowListener_TableIsNull {
            get {
                return ResourceManager.GetString("RowListener_TableIsNull");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The type argument is not a delegate type..
        /// </summary>
        internal static string TypeArgument_NotDelegate {
            get {
                return ResourceManager.GetString("TypeArgument_NotDelegate");
            }
        }
    }
}
