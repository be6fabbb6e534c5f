using System;
using System.Collections.Generic;

/// <summary>
/// Small sequence helpers of the language service. A null sequence stands for "no result": it
/// converts to null and adds nothing to a concatenation.
/// </summary>
internal static class FunctionalHelpers
{
	public static TOut[] ConvertAll<TIn, TOut>(TIn[] items, Func<TIn, TOut> converter)
	{
		if (items == null)
			return null;
		TOut[] result = new TOut[items.Length];
		for (int i = 0; i < items.Length; i++)
			result[i] = converter(items[i]);
		return result;
	}

	public static T[] ToArray<T>(IEnumerable<T> items)
	{
		if (items == null)
			return null;
		return new List<T>(items).ToArray();
	}

	public static IEnumerable<TOut> Select<TIn, TOut>(IEnumerable<TIn> items, Func<TIn, TOut> converter)
	{
		foreach (TIn item in items)
			yield return converter(item);
	}

	public static IEnumerable<T> Concat<T>(IEnumerable<T>[] sequences)
	{
		foreach (IEnumerable<T> sequence in sequences)
		{
			if (sequence == null)
				continue;
			foreach (T item in sequence)
				yield return item;
		}
	}

	/// <summary>
	/// The index of the first item that matches, or -1.
	/// </summary>
	public static int FindFirstElement<T>(IEnumerable<T> items, Func<T, bool> predicate)
	{
		int index = 0;
		foreach (T item in items)
		{
			if (predicate(item))
				return index;
			index++;
		}
		return -1;
	}

	/// <summary>
	/// True when the two sequences differ (in length or in an item); two null sequences are equal.
	/// </summary>
	public static bool CompareSequences<T>(IEnumerable<T> left, IEnumerable<T> right)
	{
		if (left == null || right == null)
			return left != right;
		using (IEnumerator<T> l = left.GetEnumerator())
		using (IEnumerator<T> r = right.GetEnumerator())
		{
			while (true)
			{
				bool hasLeft = l.MoveNext();
				if (hasLeft != r.MoveNext())
					return true;
				if (!hasLeft)
					return false;
				if (!EqualityComparer<T>.Default.Equals(l.Current, r.Current))
					return true;
			}
		}
	}

	/// <summary>
	/// The first item that matches, or defaultValue.
	/// </summary>
	public static T e<T>(IEnumerable<T> items, Func<T, bool> predicate, T defaultValue)
	{
		foreach (T item in items)
		{
			if (predicate(item))
				return item;
		}
		return defaultValue;
	}

	/// <summary>
	/// The items that match, converted.
	/// </summary>
	public static IEnumerable<TOut> m<TIn, TOut>(IEnumerable<TIn> items, Func<TIn, TOut> converter, Func<TIn, bool> predicate)
	{
		foreach (TIn item in items)
		{
			if (predicate(item))
				yield return converter(item);
		}
	}

	/// <summary>
	/// Of the items that match, the first with the smallest key (default when none matches).
	/// </summary>
	public static T d1<T>(IEnumerable<T> items, Func<T, int> key, Func<T, bool> predicate)
	{
		T best = default(T);
		int bestKey = 0;
		bool found = false;
		foreach (T item in items)
		{
			if (!predicate(item))
				continue;
			int itemKey = key(item);
			if (!found || itemKey < bestKey)
			{
				best = item;
				bestKey = itemKey;
				found = true;
			}
		}
		return best;
	}
}
