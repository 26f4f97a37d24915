using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A <see cref="IEnumerator"/> used to enumerate a range of items in an array, e.g. 
/// <code> int[] array = { 0, 1, 2, 3, 4, };
/// IEnumerator e = new ArraySegmentEnumerator&lt;int&gt;(array);
/// while (e.MoveNext())
/// {
///     Debug.WriteLine(e.Current);
/// }; </code>
/// </summary>
internal sealed class ArraySegmentEnumerator<T0> : IEnumerator<T0>
{
    private readonly T0[] elements;
    private readonly int begin;
    private readonly int count;

    private int currentIndex;
    private T0 currentItem;

    /// <summary>
    /// Initializes a new instance of the <see cref="ArraySegmentEnumerator{T0}"/> class.
    /// </summary>
    /// <param name="elements">An array of elements get enumerated.</param>
    /// <param name="begin">Start index to enumerate elements.</param>
    /// <param name="count">Total number of elements to enumerate.</param>
    public ArraySegmentEnumerator(T0[] elements, int begin, int count)
    {
        this.elements = elements;
        this.begin = begin;
        this.count = count;
        // The index starts one place before begin, so the first MoveNext lands on begin. For
        // example, begin 2 and count 3 yield indexes 2, 3 and 4.
        currentIndex = begin - 1;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ArraySegmentEnumerator{T0}"/> class.
    /// </summary>
    /// <param name="elements">An array of elements get enumerated.</param>
    public ArraySegmentEnumerator(T0[] elements)
        : this(elements, 0, elements.Length)
    {
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing releasing managed resources (non-unmanaged) 
    /// </summary>
    void IDisposable.Dispose()
    {
        // Nothing to do!
    }

    /// <summary>
    /// Advances the enumerator to the next element of the collection.
    /// </summary>
    /// <returns>
    /// True if the enumerator was successfully advanced to the next element; false if
    /// the enumerator has passed the end of the collection.
    /// </returns>
    public bool MoveNext()
    {
        ++currentIndex;
        // No bounds are checked; a begin or count outside the array makes the array access throw
        // IndexOutOfRangeException.
        bool next = currentIndex < (begin + count);
        if (next)
            currentItem = elements[currentIndex];
        return next;
    }

    /// <summary>
    /// Sets the enumerator to its initial position, which is before the first element
    /// in the collection.
    /// </summary>
    public void Reset()
    {
        currentIndex = begin - 1;
        // The cached item is cleared so that Current returns the default value until MoveNext is
        // called again.
        currentItem = default(T0);
    }

    /// <summary>
    /// Gets the current item in the collection or the default value for the
    /// type, if MoveNext() has not yet returned true.
    /// </summary>
    /// <value>The current item in the collection.</value>
    public T0 Current
    {
        get { return currentItem; }
    }

    /// <summary>
    /// Gets the current item of the collection.
    /// </summary>
    /// <value>The current item of the collection.</value>
    object IEnumerator.Current
    {
        get { return currentItem; }
    }
}
