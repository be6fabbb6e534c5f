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

	/// <summary>
	/// Reports a failure the user should know of: shown by the shell when the package is loaded,
	/// otherwise written to the diagnostics log.
	/// </summary>
	public static void ReportException(Exception ex, string message = null)
	{
		ObraVik.DiagnosticsLog.ReportException(ex, message ?? "ObraVik");
		if (ObraVik.VSPackage.ObraVikPackage.IsHosted)
			System.Windows.Forms.MessageBox.Show((message != null ? message + ": " : "") + ex.Message, "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
	}

	/// <summary>
	/// Asks the user a yes/no question: shown by the shell when the package is loaded, otherwise
	/// written to the diagnostics trace and answered no.
	/// </summary>
	public static bool Ask(string question)
	{
		if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
		{
			System.Diagnostics.Trace.TraceInformation("{0} (answered no: Visual Studio is not running)", question);
			return false;
		}
		return System.Windows.Forms.MessageBox.Show(question, "ObraVik", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
	}

	/// <summary>
	/// Shows an error: by the shell when the package is loaded, otherwise written to the
	/// diagnostics trace.
	/// </summary>
	public static void ShowError(string format, params object[] args)
	{
		Show(args.Length == 0 ? format : string.Format(format, args), System.Windows.Forms.MessageBoxIcon.Error, text => System.Diagnostics.Trace.TraceError(text));
	}

	/// <summary>
	/// Warns the user: shown by the shell when the package is loaded, otherwise written to the
	/// diagnostics trace.
	/// </summary>
	public static void ShowWarning(string format, params object[] args)
	{
		Show(args.Length == 0 ? format : string.Format(format, args), System.Windows.Forms.MessageBoxIcon.Warning, text => System.Diagnostics.Trace.TraceWarning(text));
	}

	static void Show(string message, System.Windows.Forms.MessageBoxIcon icon, Action<string> trace)
	{
		if (ObraVik.VSPackage.ObraVikPackage.IsHosted)
			System.Windows.Forms.MessageBox.Show(message, "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, icon);
		else
			trace(message);
	}

	/// <summary>
	/// Tells the user something: shown by the shell when the package is loaded, otherwise written to
	/// the diagnostics trace.
	/// </summary>
	public static void ShowMessage(string format, params object[] args)
	{
		string message = args.Length == 0 ? format : string.Format(format, args);
		if (ObraVik.VSPackage.ObraVikPackage.IsHosted)
			System.Windows.Forms.MessageBox.Show(message, "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
		else
			System.Diagnostics.Trace.TraceInformation(message);
	}

	/// <summary>The product's update server is not part of this tree: the check is only logged</summary>
	public static void CheckForUpdates()
	{
		System.Diagnostics.Trace.TraceInformation("ObraVik: no update server is known to this installation; updates were not checked.");
	}

	/// <summary>Tells which installed packages the package catalog does not list (ObraVikPackage.ShouldWarnAboutUnregisteredPackages)</summary>
	public static void WarnAboutUnregisteredPackages()
	{
		ShowWarning("These installed packages are not listed in the package catalog and will not be updated: {0}", string.Join(", ", ObraVik.VSPackage.ObraVikPackage.GetUnregisteredPackages()));
	}
}
