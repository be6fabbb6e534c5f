using System;

/// <summary>
/// Reports failures of the package's code.
/// </summary>
public static class ErrorReporter
{
	/// <summary>Records an exception that the caller recovers from, without telling the user</summary>
	public static void LogException(Exception ex)
	{
		ObraVik.DiagnosticsLog.ReportException(ex, "ObraVik");
	}
}
