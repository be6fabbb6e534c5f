using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Works on the collections Visual Studio's automation objects hand out (untyped, 1-based, changing
/// while they are enumerated) as on typed sequences.
/// </summary>
public static class ComEnumerationHelper
{
	public static IEnumerable<T> Cast<T>(IEnumerable collection)
	{
		foreach (object item in collection)
			yield return (T)item;
	}

	/// <summary>A copy taken now, so the collection may change while the copy is walked</summary>
	public static List<T> Snapshot<T>(IEnumerable<T> items)
	{
		return new List<T>(items);
	}

	public static T[] ToArray<T>(IEnumerable<T> items)
	{
		return items.ToArray();
	}

	/// <summary>The items of all the sequences, in order</summary>
	public static IEnumerable<T> t<T>(IEnumerable<T>[] sequences)
	{
		return sequences.SelectMany(s => s);
	}

	public static IEnumerable<TOut> ConvertAll<TIn, TOut>(IEnumerable<TIn> items, Func<TIn, TOut> convert)
	{
		return items.Select(convert);
	}

	public static T FirstMatchOrDefault<T>(IEnumerable<T> items, Func<T, bool> match, T fallback)
	{
		foreach (T item in items)
			if (match(item))
				return item;
		return fallback;
	}

	/// <summary>The converted items that match, e.g. the .natvis files among a project's files</summary>
	public static TOut[] SelectWhere<TIn, TOut>(IEnumerable<TIn> items, Func<TIn, TOut> select, Func<TIn, bool> where)
	{
		return items.Where(where).Select(select).ToArray();
	}
}
