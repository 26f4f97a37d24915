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
    internal static System.ArgumentException IndexExists(System.Linq.Expressions.LambdaExpression keySelector)
    {
        return CreateDuplicateKeyException(keySelector);
    }
    internal static System.ArgumentException KeySelectorAlreadyExists(System.Linq.Expressions.LambdaExpression keySelector)
    {
        return CreateDuplicateKeyException(keySelector);
    }
    internal static System.Exception ItemNotFound(object item)
    {
        return CreateItemNotAddedException(item);
    }
    internal static System.Exception ArgumentRowNotFound(object row)
    {
        return CreateItemNotAddedException(row);
    }
    internal static System.Exception a(object row)
    {
        return CreateItemNotAddedException(row);
    }
    internal static C1.LiveLinq.Indexing.IndexingException NewInconsistentIndexingDataException(object item)
    {
        return new C1.LiveLinq.Indexing.IndexingException(
          C1.StringExtensions.InvariantFormat(C1.LiveLinq.Indexing.EMIndexing.RBIndex_ItemNotFound, item));
    }
}
