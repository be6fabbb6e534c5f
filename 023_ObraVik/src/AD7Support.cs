using System;
using System.Collections.Generic;
using ObraVik.Add_In;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVikExpressions;

/// <summary>Runs on the engine once a queue of events has reached the debugger</summary>
public delegate void DebugEngineCallback(ObraVik.GDBDebugEngine engine);

/// <summary>gdb (or the gdb server a session starts) did not start; with what the server and the program printed</summary>
public class GdbStartException : Exception
{
	public readonly string GdbServerOutput, ProgramOutput;

	public GdbStartException(string message, string gdbServerOutput, string programOutput) : base(message)
	{
		GdbServerOutput = gdbServerOutput;
		ProgramOutput = programOutput;
	}
}

/// <summary>A group of registers in the Registers window ("CPU", "XMM" ...)</summary>
internal class RegisterGroupNode : IExpression
{
	readonly string m_name;
	readonly DebugStackFrame m_frame;
	readonly List<IExpression> m_registers = new List<IExpression>();
	EventHandler m_activity;

	public RegisterGroupNode(string name, DebugStackFrame frame)
	{
		m_name = name;
		m_frame = frame;
	}

	/// <summary>Adds a register; activity is told when the window lists the group's registers</summary>
	public void AddRegister(string name, string value, EventHandler activity)
	{
		m_registers.Add(new VirtualExpressionNode(name, value));
		m_activity = activity;
	}

	public int Count => m_registers.Count;

	public string ShortName => m_name;
	public string Type => "";
	public bool HasRawStringValue => false;
	public string GetRawStringValue(ExpressionValue cachedValue) => null;
	public bool IsArray => false;
	public bool IsPointer => false;
	public bool IsCharacterArray => false;
	public int Size => 0;
	public ExpressionValue Value => new ExpressionValue.Custom("");
	public AccessType AccessType => AccessType.Unspecified;
	public DataOrCode DataOrCode => DataOrCode.Data;
	public string FullNameForEvaluator => null;
	public string TryGetFullName() => null;

	public bool TrySetValue(string value, out string error)
	{
		error = "A register group has no value";
		return false;
	}

	public IExpressionChildProvider Children
	{
		get
		{
			m_activity?.Invoke(this, EventArgs.Empty);
			return new StaticChildProvider(m_registers);
		}
	}
}

/// <summary>
/// An expression or variable as the debugger's windows show it (IDebugProperty2): its name,
/// type and value in the asked radix, its children, and the editing of its value.
/// </summary>
public class FrameExpression : ObraVik.ComHelperBase, IDebugExpression2, IDebugProperty2
{
	readonly DebugSession m_session;
	readonly FrameExpression m_parent;
	readonly IExpression m_expression;
	readonly FrameEvaluator m_evaluator;

	public FrameExpression(DebugSession session, FrameExpression parent, IExpression expression, FrameEvaluator evaluator)
	{
		m_session = session;
		m_parent = parent;
		m_expression = expression;
		m_evaluator = evaluator;
	}

	public IExpression Expression => m_expression;

	/// <summary>An enumerator over the properties of several expressions</summary>
	public static IEnumDebugPropertyInfo2 CreateEnumerator(List<FrameExpression> expressions, enum_DEBUGPROP_INFO_FLAGS fields, uint radix)
	{
		var infos = new DEBUG_PROPERTY_INFO[expressions.Count];
		for (int i = 0; i < infos.Length; i++)
			infos[i] = expressions[i].BuildInfo(fields, radix);
		return new PropertyInfoEnumerator(infos, 0);
	}

	DEBUG_PROPERTY_INFO BuildInfo(enum_DEBUGPROP_INFO_FLAGS fields, uint radix)
	{
		var info = new DEBUG_PROPERTY_INFO();
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
		{
			info.bstrName = m_expression.ShortName;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
		{
			info.bstrFullName = m_expression.FullNameForEvaluator ?? m_expression.ShortName;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
		{
			info.bstrType = m_expression.Type;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
		{
			info.bstrValue = m_expression.Value?.ToString(radix == 0 ? 10 : (int)radix, false) ?? "";
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
		{
			if (m_expression.Children?.ChildrenAvailable == true)
				info.dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
			if (m_expression.FullNameForEvaluator == null)
				info.dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
			if (m_expression.Value == null)
				info.dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
		{
			info.pProperty = this;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
		}
		return info;
	}

	#region IDebugExpression2
	public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) => VSConstants.E_NOTIMPL;

	public int Abort() => VSConstants.S_OK;

	/// <summary>gdb evaluated the expression when it was parsed; the result is this property</summary>
	public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
	{
		ppResult = this;
		return VSConstants.S_OK;
	}
	#endregion

	#region IDebugProperty2
	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		pPropertyInfo[0] = BuildInfo(dwFields, dwRadix);
		return VSConstants.S_OK;
	}

	public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
	{
		string error;
		return m_expression.TrySetValue(pszValue, out error) ? VSConstants.S_OK : VSConstants.E_FAIL;
	}

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout) => VSConstants.E_NOTIMPL;

	public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		var children = new List<FrameExpression>();
		var provider = m_expression.Children;
		if (provider != null)
		{
			ExpressionChildRange range;
			int count = provider.QueryChildrenCount(out range);
			if (range == null || range.Children == null || range.Children.Count < count)
				range = provider.QueryChildren(0, count);
			foreach (var child in range?.Children ?? new List<IExpression>())
				children.Add(new FrameExpression(m_session, this, m_session.ExpressionFilters.Apply(child, m_evaluator), m_evaluator));
		}
		ppEnum = CreateEnumerator(children, dwFields, dwRadix);
		return VSConstants.S_OK;
	}

	public int GetParent(out IDebugProperty2 ppParent)
	{
		ppParent = m_parent;
		return m_parent == null ? VSConstants.S_FALSE : VSConstants.S_OK;
	}

	public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
	{
		ppDerivedMost = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		ppMemoryBytes = new MemoryBytesReader(m_session);
		return VSConstants.S_OK;
	}

	/// <summary>A pointer's memory context is where it points, any other value's where it is stored</summary>
	public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
	{
		ppMemory = null;
		string name = m_expression.FullNameForEvaluator;
		if (name == null)
			return VSConstants.S_FALSE;
		var address = m_evaluator.EvaluateExpression(m_expression.IsPointer ? name : "&(" + name + ")", null) as ExpressionValue.Integral;
		if (address == null)
			return VSConstants.S_FALSE;
		ppMemory = new BreakpointCodeContext(m_session, address.Value);
		return VSConstants.S_OK;
	}

	public int GetSize(out uint pdwSize)
	{
		pdwSize = (uint)m_expression.Size;
		return VSConstants.S_OK;
	}

	public int GetReference(out IDebugReference2 ppReference)
	{
		ppReference = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
	{
		pExtendedInfo = null;
		return VSConstants.E_NOTIMPL;
	}
	#endregion

	class PropertyInfoEnumerator : IEnumDebugPropertyInfo2
	{
		readonly DEBUG_PROPERTY_INFO[] m_items;
		uint m_position;

		public PropertyInfoEnumerator(DEBUG_PROPERTY_INFO[] items, uint position)
		{
			m_items = items;
			m_position = position;
		}

		public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, out uint pceltFetched)
		{
			pceltFetched = 0;
			while (pceltFetched < celt && m_position < m_items.Length)
				rgelt[pceltFetched++] = m_items[m_position++];
			return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		public int Skip(uint celt)
		{
			m_position = Math.Min(m_position + celt, (uint)m_items.Length);
			return VSConstants.S_OK;
		}

		public int Reset()
		{
			m_position = 0;
			return VSConstants.S_OK;
		}

		public int Clone(out IEnumDebugPropertyInfo2 ppEnum)
		{
			ppEnum = new PropertyInfoEnumerator(m_items, m_position);
			return VSConstants.S_OK;
		}

		public int GetCount(out uint pcelt)
		{
			pcelt = (uint)m_items.Length;
			return VSConstants.S_OK;
		}
	}
}

/// <summary>A breakpoint gdb could not set: the debugger shows it with gdb's message</summary>
class FailedBreakpoint : ObraVik.ComHelperBase, IDebugPendingBreakpoint2, IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2
{
	readonly ObraVik.GDBDebugEngine m_engine;
	readonly IDebugBreakpointRequest2 m_request;
	readonly string m_message;
	bool m_enabled = true;

	public FailedBreakpoint(ObraVik.GDBDebugEngine engine, IDebugBreakpointRequest2 request, string message)
	{
		m_engine = engine;
		m_request = request;
		m_message = message;
	}

	public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
	{
		ppErrorEnum = new ErrorEnumerator { Item = this };
		return VSConstants.S_FALSE;
	}

	public int Bind()
	{
		m_engine.PostEvent(new BreakpointErrorEvent(this), false);
		return VSConstants.S_OK;
	}

	public int GetState(PENDING_BP_STATE_INFO[] pState)
	{
		pState[0].state = m_enabled ? enum_PENDING_BP_STATE.PBPS_ENABLED : enum_PENDING_BP_STATE.PBPS_DISABLED;
		return VSConstants.S_OK;
	}

	public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
	{
		ppBPRequest = m_request;
		return VSConstants.S_OK;
	}

	public int Virtualize(int fVirtualize) => VSConstants.S_OK;

	public int Enable(int fEnable)
	{
		m_enabled = fEnable != 0;
		return VSConstants.S_OK;
	}

	public int SetCondition(BP_CONDITION bpCondition) => VSConstants.S_OK;
	public int SetPassCount(BP_PASSCOUNT bpPassCount) => VSConstants.S_OK;

	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
	{
		ppEnum = PendingBreakpoint2.CreateBoundEnum(new BoundBreakpoint[0]);
		return VSConstants.S_OK;
	}

	public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
	{
		ppEnum = new ErrorEnumerator { Item = this };
		return VSConstants.S_OK;
	}

	public int Delete() => VSConstants.S_OK;

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
	{
		ppPendingBreakpoint = this;
		return VSConstants.S_OK;
	}

	public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
	{
		ppErrorResolution = this;
		return VSConstants.S_OK;
	}

	public int GetBreakpointType(enum_BP_TYPE[] pBPType)
	{
		pBPType[0] = enum_BP_TYPE.BPT_CODE;
		return VSConstants.S_OK;
	}

	public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
	{
		pErrorResolutionInfo[0].dwFields = dwFields & (enum_BPERESI_FIELDS.BPERESI_MESSAGE | enum_BPERESI_FIELDS.BPERESI_TYPE);
		pErrorResolutionInfo[0].bstrMessage = m_message;
		pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR;
		return VSConstants.S_OK;
	}

	class ErrorEnumerator : ObraVik.ComHelperBase.BaseEnumerator<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
	{
		int IEnumDebugErrorBreakpoints2.Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugErrorBreakpoints2.Skip(uint celt) => Skip(celt);
		int IEnumDebugErrorBreakpoints2.Reset() => Reset();
		int IEnumDebugErrorBreakpoints2.Clone(out IEnumDebugErrorBreakpoints2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugErrorBreakpoints2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}
}

/// <summary>Writes the gdb conversation of a session to a log file beside the project's settings</summary>
public class GdbLogFile : IDisposable
{
	readonly System.IO.StreamWriter m_writer;

	public GdbLogFile(string fileName)
	{
		m_writer = new System.IO.StreamWriter(fileName, false) { AutoFlush = true };
	}

	public void WriteLine(DebugProcess gdb, LogDirection direction, LogType type, string text, object context, DateTime timestamp)
	{
		lock (m_writer)
			m_writer.WriteLine("[{0:HH:mm:ss.fff}] {1} {2}", timestamp, direction == LogDirection.Tx ? ">" : "<", text);
	}

	public void Dispose()
	{
		lock (m_writer)
			m_writer.Dispose();
	}
}

/// <summary>
/// Reads what a launch starts from the session's settings file (the launch script): the program
/// (the inferior) that gdb runs.
/// </summary>
public class GDBAdapter
{
	public enum AdapterMode
	{
		Default,
	}

	readonly string m_settingsFile;

	public GDBAdapter(string settingsFile, object solutionContext, object variables, AdapterMode mode)
	{
		m_settingsFile = settingsFile;
	}

	/// <summary>The program the settings debug; null without a settings file</summary>
	public string GetInferiorPath()
	{
		if (string.IsNullOrEmpty(m_settingsFile))
			return null;
		var settings = ProjectSettingsLoader.LoadOrThrow(new ObraVik.ProjectSettingsFileInfo(m_settingsFile), false);
		return DebugSession.GetProgramPath(settings);
	}
}

/// <summary>Shows a session's logs after a failure: the gdb conversation, and what the gdb server and the program printed</summary>
public class DebuggingFailureForm : System.Windows.Forms.Form
{
	public DebuggingFailureForm(DebugLogContext logs)
	{
		Text = "ObraVik - debugging failed";
		Width = 800;
		Height = 500;
		var text = new System.Text.StringBuilder();
		foreach (var line in logs?.CommandLog ?? new List<GDBConsoleTextBox.GDBLine>())
			text.AppendLine(line.RawLine);
		if (!string.IsNullOrEmpty(logs?.GdbServerOutput))
			text.AppendLine("--- GDBServer output ---").AppendLine(logs.GdbServerOutput);
		if (!string.IsNullOrEmpty(logs?.ProgramOutput))
			text.AppendLine("--- Program output ---").AppendLine(logs.ProgramOutput);
		Controls.Add(new System.Windows.Forms.TextBox { Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Both, Dock = System.Windows.Forms.DockStyle.Fill, Text = text.ToString() });
	}

	/// <summary>Shown when Visual Studio runs the package; otherwise the logs stay in the diagnostics log</summary>
	public new System.Windows.Forms.DialogResult ShowDialog()
	{
		if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
			return System.Windows.Forms.DialogResult.Cancel;
		return base.ShowDialog();
	}
}

/// <summary>Tells that the target could not be started, with gdb's error and the logs; Ignore goes on regardless</summary>
public class StartFailureForm : System.Windows.Forms.Form
{
	readonly string m_summary;

	public StartFailureForm(string title, string header, string error, string logMarker, string[] attachments, string helpUrl, string[] hints)
	{
		Text = title;
		Width = 800;
		Height = 500;
		m_summary = header + "\n" + error;
		var text = new System.Text.StringBuilder().AppendLine(header).AppendLine(error).AppendLine().AppendLine(logMarker);
		foreach (var line in attachments ?? new string[0])
			text.AppendLine(line);
		foreach (var hint in hints ?? new string[0])
			text.AppendLine(hint);
		text.AppendLine().AppendLine(helpUrl);
		var buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 35 };
		buttons.Controls.Add(new System.Windows.Forms.Button { Text = "Close", DialogResult = System.Windows.Forms.DialogResult.Cancel });
		buttons.Controls.Add(new System.Windows.Forms.Button { Text = "Ignore", DialogResult = System.Windows.Forms.DialogResult.Ignore });
		Controls.Add(new System.Windows.Forms.TextBox { Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Both, Dock = System.Windows.Forms.DockStyle.Fill, Text = text.ToString() });
		Controls.Add(buttons);
	}

	/// <summary>Shown when Visual Studio runs the package; otherwise the failure is traced and not ignored</summary>
	public new System.Windows.Forms.DialogResult ShowDialog()
	{
		if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
		{
			System.Diagnostics.Trace.TraceError("{0}: {1}", Text, m_summary);
			return System.Windows.Forms.DialogResult.Cancel;
		}
		return base.ShowDialog();
	}
}

/// <summary>Lets the user edit the startup commands of a Quick Debug preset, with what gdb printed so far</summary>
public class StartupCommandEditor : System.Windows.Forms.Form
{
	readonly System.Windows.Forms.TextBox m_log, m_commands;

	public StartupCommandEditor(DebugSession session)
	{
		Text = "GDB startup commands";
		Width = 700;
		Height = 500;
		m_log = new System.Windows.Forms.TextBox { Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Both, Dock = System.Windows.Forms.DockStyle.Fill };
		m_commands = new System.Windows.Forms.TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, Dock = System.Windows.Forms.DockStyle.Bottom, Height = 150 };
		m_commands.Lines = session.GetLaunchOptions()?.QuickDebugPreset?.SavedStartupCommands ?? new string[0];
		var buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 35 };
		var ok = new System.Windows.Forms.Button { Text = "OK", DialogResult = System.Windows.Forms.DialogResult.OK };
		buttons.Controls.Add(new System.Windows.Forms.Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel });
		buttons.Controls.Add(ok);
		AcceptButton = ok;
		Controls.Add(m_log);
		Controls.Add(m_commands);
		Controls.Add(buttons);
	}

	public void AddLogLine(LogDirection direction, LogType type, string text, DateTime timestamp)
	{
		m_log.AppendText((direction == LogDirection.Tx ? "> " : "") + text + Environment.NewLine);
	}

	/// <summary>The commands as the user left them; a new array whenever the editor was shown</summary>
	public string[] GetStartupCommands() => m_commands.Lines;

	/// <summary>Shown when Visual Studio runs the package; otherwise the commands are taken as they are</summary>
	public new System.Windows.Forms.DialogResult ShowDialog()
	{
		if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
			return System.Windows.Forms.DialogResult.OK;
		return base.ShowDialog();
	}
}

/// <summary>What the user decided about a command gdb has not answered for long</summary>
public enum TimeoutDecision
{
	Wait,
	Abort,
	Terminate,
}

/// <summary>A command gdb has not answered: what it is, since when, and what the user decides</summary>
public class GDBTimeoutContext
{
	public string CommandName;
	public System.Threading.EventWaitHandle CompletedEvent;
	public DateTime StartTime;
	public ObraVik.Common_GUI.WPF.GDBTimeoutType Type;
	/// <summary>Asks gdb again (interrupting the program for an interrupt that was not answered)</summary>
	public Action PingAction;
	/// <summary>Whether the session should end at once instead of waiting</summary>
	public Func<bool> ShouldTerminateNow;
	public TimeoutDecision Decision;
}

/// <summary>Shows a timeout where the package shows its progress (the GDB Session window) instead of a window of its own</summary>
public interface ITimeoutPresenter
{
	bool TryShowTimeout(GDBTimeoutContext context);
}

/// <summary>The package's user interface as the engine reaches it</summary>
public interface UIHost
{
	ITimeoutPresenter GetTimeoutPresenter();
}

namespace ObraVik.GUI.WPF
{
	/// <summary>
	/// Tells that debugging failed (or that gdb crashed, or that no breakpoint was hit) and offers
	/// the logs. Shown when Visual Studio runs the package; otherwise the message is traced and
	/// the logs are not offered.
	/// </summary>
	public class DebuggingFailedWindow
	{
		readonly string m_message;

		public DebuggingFailedWindow(Exception error)
		{
			m_message = "Failed to start the debugging session: " + error.Message;
		}

		public DebuggingFailedWindow(bool gdbCrashed)
		{
			m_message = gdbCrashed ? "GDB has exited unexpectedly." : "The debugging session has ended without stopping at any breakpoint.";
		}

		/// <summary>The user asked not to be told again</summary>
		public bool DoNotShowAgain { get; private set; }

		/// <summary>True when the user wants to see the logs</summary>
		public bool? ShowDialog()
		{
			if (!ObraVik.VSPackage.ObraVikPackage.IsHosted)
			{
				System.Diagnostics.Trace.TraceWarning("ObraVik: {0}", m_message);
				return false;
			}
			return ShowWindow();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		bool? ShowWindow()
		{
			bool doNotShowAgain = false;
			var answer = AdvancedMessageBox.Show(m_message + "\nDo you want to see the session's logs?", AdvancedMessageBox.MessageBoxImageType.Error, "Do not show this message again", ref doNotShowAgain, System.Windows.Forms.DialogResult.Yes, System.Windows.Forms.DialogResult.No);
			DoNotShowAgain = doNotShowAgain;
			return answer == System.Windows.Forms.DialogResult.Yes;
		}
	}

	/// <summary>
	/// Asks what to do about a command gdb has not answered (DataContext is its GDBTimeoutContext).
	/// Shown when Visual Studio runs the package; otherwise the command goes on waiting.
	/// </summary>
	public class GDBTimeoutWindow
	{
		public object DataContext;

		public bool? ShowDialog()
		{
			var context = DataContext as GDBTimeoutContext;
			if (context == null || !ObraVik.VSPackage.ObraVikPackage.IsHosted)
				return false;
			return ShowWindow(context);
		}

		public void Close()
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static bool? ShowWindow(GDBTimeoutContext context)
		{
			bool terminate = context.ShouldTerminateNow?.Invoke() == true;
			string text = string.Format("GDB has not answered \"{0}\" for {1:0} seconds. Do you want to keep waiting?", context.CommandName, (DateTime.Now - context.StartTime).TotalSeconds);
			bool unused = false;
			var answer = AdvancedMessageBox.Show(text, AdvancedMessageBox.MessageBoxImageType.Warning, null, ref unused, System.Windows.Forms.DialogResult.Retry, System.Windows.Forms.DialogResult.Abort, System.Windows.Forms.DialogResult.Cancel);
			if (answer == System.Windows.Forms.DialogResult.Retry && !terminate)
			{
				context.PingAction?.Invoke();
				context.Decision = TimeoutDecision.Wait;
			}
			else
				context.Decision = answer == System.Windows.Forms.DialogResult.Abort ? TimeoutDecision.Abort : TimeoutDecision.Terminate;
			return true;
		}
	}
}
