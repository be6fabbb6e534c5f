/*
 * Helper contracts for real-time watch: lists of completion items, named time units that format
 * raw values, and the kinds of completion item.
 */
using System.Collections.Generic;
using GalleRio.IntelliSense;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public interface ICompletionPopupContentProvider
	{
		List<CompletionPopupItem> GetItems();
	}

	public interface IRealTimeTimeUnit
	{
		string SelectableName { get; }
		string FormatValue(long rawValue);
	}

	public enum CompletionPopupItemType { Function, Thread, CPU, RTOSObject }
}
