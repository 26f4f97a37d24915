/// <summary>
/// Builds the exceptions for an item that was not added (or a row that was not found), for a
/// duplicate key selector and for an item missing from an index's data. The item or the selector is
/// formatted into the message.
/// </summary>
internal static class ExceptionHelper
{
    internal static System.Exception CreateItemNotAddedException(object item)
    {
        return new System.InvalidOperationException(
          C1.StringExtensions.InvariantFormat(C1.EMCommon.ObservableSource_ItemWasNotAdded, item));
    }
    internal static System.ArgumentException CreateDuplicateKeyException(
      System.Linq.Expressions.LambdaExpression keySelector)
    {
        return new System.ArgumentException(
          C1.StringExtensions.InvariantFormat(C1.LiveLinq.Indexing.EMIndexing.IndexCollection_DuplicateKeySelector,
                                              keySelector, keySelector.Body));
    }
    internal static C1.LiveLinq.Indexing.IndexingException NewInconsistentIndexingDataException(object item)
    {
        return new C1.LiveLinq.Indexing.IndexingException(
          C1.StringExtensions.InvariantFormat(C1.LiveLinq.Indexing.EMIndexing.RBIndex_ItemNotFound, item));
    }
}
