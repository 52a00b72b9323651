using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

using Drasario.Serialization;

namespace Drasario.Common
{
  public static class ListExtensions
  {
    /// <summary>
    /// Get the last element of the list. Return default(T) if it's empty.
    /// </summary>
    public static T GetLast<T>(this List<T> list)
    {
      if (list.Count == 0)
        return default(T);

      return list[list.Count - 1];
    }

    /// <summary>
    /// Get the first element of the list. Return default(T) if it's empty.
    /// </summary>
    public static T GetFirst<T>(this List<T> list)
    {
      if (list.Count == 0)
        return default(T);

      return list[0];
    }

    /// <summary>
    /// Removes and return the first element of a list. Return default(T) if it's empty.
    /// </summary>
    public static T RemoveFirst<T>(this List<T> list)
    {
      if (list.Count == 0)
        return default(T);

      T firstItem = list[0];
      list.RemoveAt(0);
      return firstItem;
    }

    /// <summary>
    /// Removes and return the first element (fiting the selector) of a list. Return default(T) if it's empty.
    /// </summary>
    public static T RemoveFirst<T>(this List<T> list, Predicate<T> match)
    {
      int index = list.FindIndex(match);
      if (index >= 0)
      {
        return list.AcquireAt(index);
      }
      return default(T);
    }

    /// <summary>
    /// Removes and return the last element of a list. Return default(T) if it's empty.
    /// </summary>
    public static T RemoveLast<T>(this List<T> list)
    {
      if (list.Count == 0)
        return default(T);

      T lastItem = list[list.Count - 1];
      list.RemoveAt(list.Count - 1);
      return lastItem;
    }

    /// <summary>
    /// Removes and return the last element (fiting the selector) of a list. Return default(T) if it's empty.
    /// </summary>
    public static T RemoveLast<T>(this List<T> list, Predicate<T> match)
    {
      int index = list.FindLastIndex(match);
      if (index >= 0)
      {
        return list.AcquireAt(index);
      }
      return default(T);
    }

    /// <summary>
    /// Set all the list content to value.
    /// </summary>
    public static void SetAll<T>(this List<T> list,T value)
    {
      for (int e = 0; e < list.Count; ++e)
        list[e] = value;
    }

    /// <summary>
    /// Just like List<T>.RemoveAt except it return the value of that index.
    /// </summary>
    public static T AcquireAt<T>(this List<T> list, int index)
    {
      T val = list[index];
      list.RemoveAt(index);
      return val;
    }

    /// <summary>
    /// Resize a list up to the desired value. If more elements are add than the list size, they are set to the default value.
    /// </summary>
    public static void SetMaxSize<T>(this List<T> list, int maxSize, T defaultValue)
    {
      // This only ever grows the list; a maxSize at or below Count leaves it unchanged, e.g. Count
      // 5 and maxSize 3 adds nothing.
      int sizeDiff = maxSize - list.Count;
      if (sizeDiff > 0)
      {
        for (int e = 0; e < sizeDiff; ++e)
          list.Add(defaultValue);
      }
    }

    /// <summary>
    /// Return an array representing the list.
    /// </summary>
    public static T[] ToArray<T>(this IList<T> list)
    {
      T[] result = new T[list.Count];
      list.CopyTo(result, 0);
      return result;
    }

    /// <summary>
    /// Keeps only elements that are TOutput, in their original order; null entries fail the "is"
    /// test and are dropped.
    /// </summary>
    public static List<TOutput> ConvertAllSubClassOf<TOutput>(this IList inputList)
    {
      List<TOutput> outputList = new List<TOutput>();
      for(int e = 0; e < inputList.Count; ++e)
      {
        if (inputList[e] is TOutput)
          outputList.Add((TOutput)inputList[e]);
      }
      return outputList;
    }

    /// <summary>
    /// Swap elements with those of the other index.
    /// </summary>
    public static void Swap<T>(this IList<T> list, int indexA, int indexB)
    {
      T tmp = list[indexA];
      list[indexA] = list[indexB];
      list[indexB] = tmp;
    }

    /// <summary>
    /// newIndex is taken after the removal, so moving index 1 to 3 in a list of five puts the item
    /// at position 3 of the final list.
    /// </summary>
    public static void Move<T>(this IList<T> list, int oldIndex, int newIndex)
    {
      T val = list[oldIndex];
      list.RemoveAt(oldIndex);
      list.Insert(newIndex, val);
    }

    public static void Replace<T>(this IList<T> list,T oldItem, T newItem)
    {
      for (int e = 0; e < list.Count; ++e)
        if (object.Equals(list[e], oldItem))
        {
          list[e] = newItem;
          return;
        }
    }

    public static void Resize<T>(this List<T> list, int newSize, T defaultValue)
    {
      // Positive when shrinking; when growing it is negative, hence -diffSize, e.g. Count 2 and
      // newSize 5 gives 3 new elements.
      int diffSize = list.Count - newSize ;
      if (newSize < list.Count)
        list.RemoveRange(newSize,diffSize);
      else if (newSize > list.Count)
        list.AddRange(Enumerable.Repeat(defaultValue,-diffSize));
    }

    /// <summary>
    /// Non-generic form for IList, trimming from the end one element at a time because IList has no
    /// RemoveRange.
    /// </summary>
    public static void Resize(this IList list, int newSize, object defaultValue)
    {
      int diffSize = list.Count - newSize ;
      if (newSize < list.Count)
        for (int i = 0; i < diffSize; i++)
          list.RemoveAt(list.Count - 1);
      else if (newSize > list.Count)
        for (int i = 0; i < -diffSize; i++)
          list.Add(defaultValue);
    }

    /// <summary>
    /// Sum all the elements of the list.
    /// </summary>
    public static float Sum(this IList<float> list)
    {
      float sum = 0;
      for (int e = 0; e < list.Count; ++e)
        sum += list[e];
      return sum;
    }

    /// <summary>
    /// Sum all the elements of the list.
    /// </summary>
    public static int Sum(this IList<int> list)
    {
      int sum = 0;
      for (int e = 0; e < list.Count; ++e)
        sum += list[e];
      return sum;
    }

    /// <summary>
    /// Returns a random element.
    /// </summary>
    public static T GetRandomElement<T>(this IList<T> list)
    {
      // The int overload of Random.Range excludes the upper bound, so the index is always within
      // the list; an empty list throws on the access.
      int index = UnityEngine.Random.Range(0, list.Count);
      return list[index];
    }

    /// <summary>
    /// Removes and return a random element.
    /// </summary>
    public static T AcquireRandomElement<T>(this List<T> list)
    {
      int index = UnityEngine.Random.Range(0, list.Count);
      T val = list[index];
      list.RemoveAt(index);
      return val;
    }

    /// <summary>
    /// Add items to the list while avoiding adding items already in the list.
    /// </summary>
    public static void AddRangeDiscardingDuplicates<T>(this List<T> list, IEnumerable<T> collection)
    {
      foreach (var item in collection)
      {
        // Contains is a linear scan, so this is quadratic in the combined size, and duplicates
        // inside the collection itself are also filtered out.
        if (!list.Contains(item))
          list.Add(item);
      }
    }

    /// <summary>
    /// Fisher-Yates Shuffle
    /// </summary>
    public static void Shuffle<T>(ref T[] array)
    {
      for (int n = 0; n < array.Length - 1; n++)
      {
        int randomIndex = UnityEngine.Random.Range(n, array.Length);
        Swap(array, n, randomIndex);
      }
    }
    public static void Shuffle<T>(this IList<T> list)
    {
      for (int n = 0; n < list.Count - 1; n++)
      {
        int randomIndex = UnityEngine.Random.Range(n, list.Count);
        Swap(list, n, randomIndex);
      }
    }

    /// <summary>
    /// Picks a regards to chances returned by the weightSelector.
    /// </summary>
    public static int RandomWeighted<ItemType>(this IList<ItemType> items, Func<ItemType, int> weightSelector)
    {
      int weightSum = 0;
      for (int i = 0; i < items.Count; i++)
        weightSum += weightSelector(items[i]);

      // Integer Range excludes weightSum, so a value falls in exactly one item's band: weights 1,
      // 3 give 0 to item 0 and 1..3 to item 1.
      int randomNumber = UnityEngine.Random.Range(0, weightSum);

      for (int i = 0; i < items.Count; i++)
      {
        int weight = weightSelector(items[i]);
        if (randomNumber < weight)
          return i;

        randomNumber -= weight;
      }

      // Reached only when no band matched, e.g. all weights zero or negative; then the first
      // nonzero weight wins, or the last index if every weight is zero.
      for (int i = 0; i < items.Count; i++)
      {
        if (weightSelector(items[i]) != 0)
          return i;
      }

      // An empty list returns -1.
      return items.Count - 1;
    }

    /// <summary>
    /// Picks a regards to chances returned by the weightSelector.
    /// </summary>
    public static int RandomWeighted<ItemType>(this IList<ItemType> items, Func<ItemType, float> weightSelector)
    {
      float weightSum = 0;
      for (int i = 0; i < items.Count; i++)
        weightSum += weightSelector(items[i]);

      // The float Range includes weightSum, so the draw can equal the total and pass every band;
      // the loop below covers that case.
      float randomNumber = UnityEngine.Random.Range(0.0f, weightSum);

      for (int i = 0; i < items.Count; i++)
      {
        float weight = weightSelector(items[i]);
        if (randomNumber < weight)
          return i;

        randomNumber -= weight;
      }

      for (int i = 0; i < items.Count; i++)
      {
        if (weightSelector(items[i]) != 0)
          return i;
      }

      return items.Count - 1;
    }

    #region Serialization
    /// <summary>
    /// No count is written, so the reader must size the list to the same length before Deserialize.
    /// </summary>
    public static void Serialize(this IList<float> list, SerializationWriter writer)
    {
      for (int e = 0; e < list.Count; ++e)
        writer.Write(list[e]);
    }

    public static void Deserialize(this IList<float> list, SerializationReader reader)
    {
      for (int e = 0; e < list.Count; ++e)
        list[e] = reader.ReadSingle();
    }
    #endregion

    /// <summary>
    /// Determines whether this list's equals the specified IList.
    /// </summary>
    /// <param name="other">The IList to compare with this list.</param>
    /// <returns> true if the specified IList is equal to this list by comparing the elements, otherwise false.</returns>
    public static bool DtdEquals<T>(this IList<T> list, IList<T> other)
    {
      // Two nulls compare equal; one null against a list does not.
      if (list == null || other == null)
        return list == other;

      if (list.Count != other.Count)
        return false;

      for (int i = 0; i < list.Count; i++)
      {
        if (!object.Equals(list[i], other[i]))
          return false;
      }

      return true;
    }
  }
}
