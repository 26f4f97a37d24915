using System;
using System.Runtime.Serialization;

namespace C1.LiveLinq
{
    /// <summary>
    /// Exception thrown when LiveLinq query optimization(s) result in an exception.
    /// </summary>
    [Serializable]
    public class QueryOptimizationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="C1.LiveLinq.QueryOptimizationException"/> class.
        /// </summary>
        public QueryOptimizationException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1.LiveLinq.QueryOptimizationException"/> class.
        /// </summary>
        /// <param name="message">Description of the associated exception.</param>
        public QueryOptimizationException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1.LiveLinq.QueryOptimizationException"/> class.
        /// </summary>
        /// <param name="message">Message associated with exception.</param>
        /// <param name="inner">Inner exception of this exception.</param>
        public QueryOptimizationException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1.LiveLinq.QueryOptimizationException"/> class.
        /// </summary>
        /// <param name="info">Serialized info about context of the associated exception.</param>
        /// <param name="context">Context of the associated exception.</param>
        protected QueryOptimizationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
