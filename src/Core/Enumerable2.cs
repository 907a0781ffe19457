using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
  public static class Enumerable2
  {
    /// <summary>
    /// Creates a vector (single-dimensional array) from an enumerable source. This method buffers all
    /// values in its internal buffer when the source is not a ICollection<'TSource' />. Thus it should
    /// be used solely when the source is not expected to return too many elements. Nonetheless
    /// it returns an exact memory representation of the source.
    /// </summary>
    /// <typeparam name="TElement">The element type of the source sequence.</typeparam>
    /// <param name="source">An enumerable to create an array from.</param>
    /// <returns>A memory version of the enumerable data sources.</returns>
    public static TElement[] ToVector<TElement>(this IEnumerable<TElement> source)
    {
      // Arrays are copied instead of returned, so the caller can change the result without
      // touching the source array.
      if (source is TElement[] vector)
      {
        if (vector.Length == 0)
          return System.Array.Empty<TElement>();

        TElement[] copy = new TElement[vector.Length];
        System.Array.Copy(vector, 0, copy, 0, vector.Length);
        return copy;
      }

      // A collection knows its count up front, so it is copied in one step without growing
      // buffers.
      if (source is ICollection<TElement> collection)
      {
        return collection.CollectionToVector();
      }

      return source.EnumerableToVector();
    }

    /// <summary>
    /// Creates a vector (single dimensional array) from a source sequence that implements the ICollection interface.
    /// This method never buffers all items, and thus is memory friendly, and gives a real copy of the source.
    /// </summary>
    /// <typeparam name="TElement">The type of the elements.</typeparam>
    /// <param name="collection">The source that implements ICollection interface.</param>
    /// <returns>A vector which copy all its memory from the source.</returns>
    public static TElement[] CollectionToVector<TElement>(this ICollection<TElement> collection)
    {
      int length = collection.Count;
      if (length == 0)
        return System.Array.Empty<TElement>();
      
      TElement[] result = new TElement[length];
      collection.CopyTo(result, 0);

      return result;
    }

    /// <summary>
    /// Creates a vector (single-dimensional array) from an enumerable source the does not
    /// implement the ICollection interface.
    /// </summary>
    /// <typeparam name="TElement">The element type of the source sequence.</typeparam>
    /// <param name="source">An enumerable to create an array from.</param>
    public static TElement[] EnumerableToVector<TElement>(this IEnumerable<TElement> source)
    {
      // Buffers are chained from the newest node back to the oldest through Next, and each node
      // records where its items start in the final array.
      BufferNode<TElement> firstNode = null;
      BufferNode<TElement> currentNode = null;

      TElement[] values = null;

      int tempLength = 0;
      int totalLength = 0;
      int valueStopIndex = 0;

      foreach (TElement value in source)
      {
        if (valueStopIndex == 0)
        {
          firstNode = new BufferNode<TElement>();
          currentNode = firstNode;
          // The first buffer holds 4 items; each next buffer is the previous size plus a step that
          // grows by 32, giving sizes 4, 36, 100, 196 and so on.
          values = new TElement[4];
        }
        else if (valueStopIndex == values.Length)
        {
          // The full buffer is sealed at its start offset and a new head node is linked in front
          // of it.
          firstNode.Items = values;
          firstNode.Index = totalLength;
          firstNode = new BufferNode<TElement> { Next = currentNode };
          currentNode = firstNode;

          totalLength += valueStopIndex;
          tempLength += 32;
          values = new TElement[values.Length + tempLength];
          valueStopIndex = 0;
        }

        values[valueStopIndex++] = value;
      }

      // Nothing was enumerated, so no node exists and the shared empty array is returned.
      if (valueStopIndex == 0)
        return System.Array.Empty<TElement>();

      firstNode.Items = values;
      firstNode.Index = totalLength;
      totalLength += valueStopIndex;

      TElement[] result = new TElement[totalLength];

      // The head buffer is usually only partly filled, so only its used part is copied; older
      // buffers are always full.
      System.Array.Copy(currentNode.Items, 0, result, currentNode.Index, totalLength - currentNode.Index);
      for (firstNode = currentNode.Next; firstNode != null; firstNode = firstNode.Next)
      {
        System.Array.Copy(firstNode.Items, 0, result, firstNode.Index, firstNode.Items.Length);
      }

      return result;
    }

    public static IEnumerable<TSource> Concat<TSource>(this IEnumerable<TSource> sequence, TSource element)
    {
      foreach (TSource item in sequence)
        yield return item;

      yield return element;
    }

    /// <summary>
    /// Splits the sequence into lists of at most maxItemsCount items, in order; a zero or negative
    /// size yields the whole sequence as one list.
    /// </summary>
    public static IEnumerable<IList<TSource>> SubsetsOf<TSource>(this IEnumerable<TSource> sequence, int maxItemsCount)
    {
      if (maxItemsCount <= 0)
      {
        yield return sequence.ToList();
        yield break;
      }

      using (IEnumerator<TSource> e = sequence.GetEnumerator())
      {
        while (e.MoveNext())
        {
          // Entering the loop means MoveNext already succeeded, so every subset gets at least one
          // item.
          List<TSource> subset = new List<TSource>(maxItemsCount);

          for (int index = maxItemsCount; ; )
          {
            subset.Add(e.Current);
            // The count is checked before MoveNext so the enumerator is not moved past the item
            // that starts the next subset.
            if (--index <= 0 || !e.MoveNext())
              break;
          }

          yield return subset;
        }
      }
    }

    /// <summary>
    /// Represents a buffer node.
    /// </summary>
    /// <typeparam name="TElement">The element type of the buffer node.</typeparam>
    private class BufferNode<TElement>
    {
      /// <summary>
      /// The buffered elements of the node.
      /// </summary>
      public TElement[] Items;

      /// <summary>
      /// The index at which the current buffer in this node begins.
      /// </summary>
      public int Index;

      /// <summary>
      /// The next buffer node.
      /// </summary>
      public BufferNode<TElement> Next;
    }
  }
}
