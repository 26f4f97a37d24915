/// <summary>
/// Builds the exceptions for an item that was not added and for a duplicate key selector. The item
/// or the selector is formatted into the message.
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
                                              keySelector));
    }
}
