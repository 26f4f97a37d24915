namespace C1.LiveLinq.Optimization {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal static class EMOptimization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("C1.LiveLinq.Optimization.EMOptimization", typeof(EMOptimization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Index {0} cannot be used: its culture is not the current culture..
        /// </summary>
        internal static string FindIndex_InvalidLocale {
            get {
                return ResourceManager.GetString("FindIndex_InvalidLocale");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Key component {0} already belongs to another grouping..
        /// </summary>
        internal static string Grouping_ForeignGroupKey {
            get {
                return ResourceManager.GetString("Grouping_ForeignGroupKey");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The body of a composite key builder must create the key from its parameters..
        /// </summary>
        internal static string Grouping_InvalidCompositeKeyBuilderBody {
            get {
                return ResourceManager.GetString("Grouping_InvalidCompositeKeyBuilderBody");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The body of the key builder has an invalid type..
        /// </summary>
        internal static string Grouping_InvalidKeyBuilderBodyType {
            get {
                return ResourceManager.GetString("Grouping_InvalidKeyBuilderBodyType");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The key builder must have one parameter for each key component..
        /// </summary>
        internal static string Grouping_InvalidKeyBuilderParameterCount {
            get {
                return ResourceManager.GetString("Grouping_InvalidKeyBuilderParameterCount");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter {0} of the key builder does not accept the key of {1}..
        /// </summary>
        internal static string Grouping_InvalidKeyBuilderParameterType {
            get {
                return ResourceManager.GetString("Grouping_InvalidKeyBuilderParameterType");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The collection of key components contains null..
        /// </summary>
        internal static string Grouping_KeyCollectionContainsNull {
            get {
                return ResourceManager.GetString("Grouping_KeyCollectionContainsNull");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The collection of key components is empty..
        /// </summary>
        internal static string Grouping_KeyCollectionIsEmpty {
            get {
                return ResourceManager.GetString("Grouping_KeyCollectionIsEmpty");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Key component {0} cannot be taken back out of the key built by {1}..
        /// </summary>
        internal static string Grouping_KeyIsNotInvertable {
            get {
                return ResourceManager.GetString("Grouping_KeyIsNotInvertable");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unexpected expression in an indexing hint: {0}..
        /// </summary>
        internal static string HintConverter_UnexpectedExpression {
            get {
                return ResourceManager.GetString("HintConverter_UnexpectedExpression");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An index is required but cannot be used for {0} (in {1})..
        /// </summary>
        internal static string Linq_ForcedIndexingFailed_Long {
            get {
                return ResourceManager.GetString("Linq_ForcedIndexingFailed_Long");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An index is required but cannot be used for {0}..
        /// </summary>
        internal static string Linq_ForcedIndexingFailed_Short {
            get {
                return ResourceManager.GetString("Linq_ForcedIndexingFailed_Short");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The inner sequence is null..
        /// </summary>
        internal static string Linq_InnerIsNull {
            get {
                return ResourceManager.GetString("Linq_InnerIsNull");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The converter type does not implement the expression converter interface..
        /// </summary>
        internal static string Linq_InvalidConvertedType {
            get {
                return ResourceManager.GetString("Linq_InvalidConvertedType");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Indexing hints {0} and {1} contradict each other in {2}..
        /// </summary>
        internal static string Linq_InvalidIndexingHintsChain {
            get {
                return ResourceManager.GetString("Linq_InvalidIndexingHintsChain");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An expression marked as not indexed contains an indexing hint..
        /// </summary>
        internal static string Linq_NotIndexedContainsIndexingHint {
            get {
                return ResourceManager.GetString("Linq_NotIndexedContainsIndexingHint");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}: indexing algorithm {1} does not support grouping..
        /// </summary>
        internal static string LogOp_IndexDoesntSupportGroupBy {
            get {
                return ResourceManager.GetString("LogOp_IndexDoesntSupportGroupBy");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}: indexing algorithm {1} does not support ordering..
        /// </summary>
        internal static string LogOp_IndexDoesntSupportOrdering {
            get {
                return ResourceManager.GetString("LogOp_IndexDoesntSupportOrdering");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}: indexing algorithm {1} does not support range search..
        /// </summary>
        internal static string LogOp_IndexDoesntSupportRangeSearch {
            get {
                return ResourceManager.GetString("LogOp_IndexDoesntSupportRangeSearch");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}: indexing algorithm {1} does not support prefix search..
        /// </summary>
        internal static string LogOp_IndexDoesntSupportStartsWith {
            get {
                return ResourceManager.GetString("LogOp_IndexDoesntSupportStartsWith");
            }
        }
    }
}
