using System;

/// <summary>
/// One entry of the engine's log, handed to the client by MemoryMonitor.b and written to the
/// client's log at the time it was made (a).
/// </summary>
[Serializable]
public class i41
{
	public readonly DateTime a;
	private readonly string _Text;

	public i41(string text)
	{
		a = DateTime.Now;
		_Text = text;
	}

	public override string ToString()
	{
		return _Text;
	}

	public enum Level
	{
		Error,
		Warning,
		Info,
	}

	/// <summary>
	/// An entry with a severity: Error and Warning are logged as such, anything else as Info.
	/// </summary>
	[Serializable]
	public class b : i41
	{
		public readonly Level Severity;

		public b(string text, Level severity)
			: base(text)
		{
			Severity = severity;
		}
	}
}
