#region Using Directives

using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

#endregion

namespace C1.LiveLinq.Indexing
{
  /// <summary>
  /// The general exception that is thrown when an indexing operation fails unexpectedly.
  /// </summary>
  [Serializable]
  public class IndexingException : Exception
  {
    /// <summary>
    /// Standard exception constructors, including the protected serialization constructor that
    /// Serializable exceptions need.
    /// </summary>
    public IndexingException()
    {
    }

    public IndexingException(string message)
      : base(message)
    {
    }

    public IndexingException(string message, Exception inner)
      : base(message, inner)
    {
    }

    protected IndexingException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
