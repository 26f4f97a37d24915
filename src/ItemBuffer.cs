/*
 * Copies a sequence into an array and counts the used slots, which may be fewer than the array's
 * length. A collection is copied with one CopyTo. Any other sequence fills an array that doubles
 * as it grows.
 */
using System;
using System.Collections.Generic;

internal struct ItemBuffer<T>
{
    public readonly T[] Items;

    public readonly int Count;

    internal ItemBuffer(IEnumerable<T> items)
    {
        T[] buffer = null;
        int count = 0;
        
        var collection = items as ICollection<T>;

        if (collection != null)
        {
            count = collection.Count;

            if (count > 0)
            {
                buffer = new T[count];
                collection.CopyTo(buffer, 0);
            }
        }
        else
        {
            foreach (var item in items)
            {
                // For example, the fifth item finds Length == count == 4, so the items move to an
                // 8-slot array. The ninth item grows it to 16.
                if (buffer == null) buffer = new T[DefaultCapacity];
                else if (buffer.Length == count)
                {
                    var newBuffer = new T[count*ResizeMultiplicator];
                    Array.Copy(buffer, 0, newBuffer, 0, count);
                    buffer = newBuffer;
                }

                buffer[count] = item;
                count++;
            }
        }

        Items = buffer;
        Count = count;
    }

    public ItemBuffer(T[] items, int count)
    {
        Items = items;
        Count = count;
    }

    public T[] ToArray()
    {
        if (Count == 0) return new T[0];
        // An array that is exactly full is returned as it is, so the caller shares it with this
        // buffer.
        if (Items.Length == Count) return Items;
        
        var retVal = new T[Count];
        Array.Copy(Items, 0, retVal, 0, Count);
        return retVal;
    }

    public void Sort(IComparer<T> comparer)
    {
        // Items stays null when the source was empty.
        if (Items == null)
            return;

        Array.Sort(Items, 0, Count, comparer);
    }

    #region Constants

    private const int DefaultCapacity = 4;
    private const int ResizeMultiplicator = 2;

    #endregion
}
