/*
 * Provides the debug ports that the debugger attaches through. BasePort answers the port's
 * identity queries. CustomGdbPort adds a connection point so the debugger can advise
 * IDebugPortEvents2 sinks, and Dispatch forwards events to them. ProcessEnumHost and
 * ProcessListHost are built by static Parse methods that turn a port name into a GDB command line.
 * Each Parse returns null when the name has a form it does not recognise. Their EnumProcesses
 * overrides then list local or SSH-remote processes as attach sessions.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using ZalmeZa.Commands;
using ObraVik;

	//Represents a debug port.
	abstract class BasePort : ComHelperBase, IDebugDefaultPort2, IDebugPort2, IDebugPortRequest2
	{
		/// <summary>
		/// Shared with subclasses, whose Settings properties read the supplier's settings.
		/// </summary>
		protected GDBPortSupplier supplier;
		public BasePort(GDBPortSupplier supplier, string name)
		{
			this.supplier = supplier;
			this.name = name;
		}

		/// <summary>
		/// A new Guid is made for each instance, so two ports built from the same name still report
		/// different ids.
		/// </summary>
		Guid id = Guid.NewGuid();
		public Guid PortId { get { return id; } }

		string name;
		/// <summary>
		/// The base port cannot list processes; the two parsed port types override this to return
		/// attach sessions.
		/// </summary>
		public virtual int EnumProcesses(out IEnumDebugProcesses2 ppEnum) { ppEnum = null; return PInvoke.E_NOTIMPL; }
		public int GetPortId(out Guid pguidPort) { pguidPort = id; return PInvoke.S_OK; }
		public int GetPortName(out string pbstrName) { pbstrName = name; return PInvoke.S_OK; }
		public int GetPortNotify(out IDebugPortNotify2 ppNotify) { ppNotify = null; return PInvoke.E_NOTIMPL; }
		/// <summary>
		/// The port serves as its own request object, so both GetPortName implementations return
		/// the same name.
		/// </summary>
		public int GetPortRequest(out IDebugPortRequest2 ppRequest) { ppRequest = this; return PInvoke.S_OK; }
		public int GetPortSupplier(out IDebugPortSupplier2 ppSupplier) { ppSupplier = supplier;  return PInvoke.S_OK; }
		public int GetProcess(AD_PROCESS_ID ProcessId, out IDebugProcess2 ppProcess) { ppProcess = null; return PInvoke.E_NOTIMPL; }
		public int GetServer(out IDebugCoreServer3 ppServer) { ppServer = null; return PInvoke.E_NOTIMPL; }
		public int QueryIsLocal() { return PInvoke.E_NOTIMPL; }

		/// <summary>
		/// Explicit implementation for IDebugPortRequest2, so callers going through either
		/// interface get the name passed to the constructor.
		/// </summary>
		int IDebugPortRequest2.GetPortName(out string pbstrName)
		{
			pbstrName = name;
			return PInvoke.S_OK;
		}
	}

	//This can be used to connect to custom GDB binaries
	class CustomGdbPort : BasePort, System.Runtime.InteropServices.ComTypes.IConnectionPointContainer, System.Runtime.InteropServices.ComTypes.IConnectionPoint
	{
		/// <summary>The debugger's sinks of this port's events (IDebugPortEvents2), advised through the port's connection point</summary>
		readonly Dictionary<int, IDebugPortEvents2> m_sinks = new Dictionary<int, IDebugPortEvents2>();
		/// <summary>
		/// Pre-incremented in Advise, so the first cookie handed out is 1, and cookies are not
		/// reused within one port instance.
		/// </summary>
		int m_lastCookie;

		/// <summary>Tells the debugger of a process or program that runs on this port (its create events)</summary>
		internal void Dispatch(DebugEventBase evt, IDebugPort2 port, IDebugProcess2 process, IDebugProgram2 program)
		{
			// Sinks are copied under the lock and called outside it. A sink that advises or
			// unadvises from inside its Event callback therefore does not change the collection
			// being enumerated, and the lock is not held across outgoing calls.
			IDebugPortEvents2[] sinks;
			lock (m_sinks)
				sinks = m_sinks.Values.ToArray();
			Guid eventGuid = evt.EventType.GUID;
			foreach (IDebugPortEvents2 sink in sinks)
				sink.Event(null, port, process, program, evt, ref eventGuid);
		}

		public void FindConnectionPoint(ref Guid riid, out System.Runtime.InteropServices.ComTypes.IConnectionPoint ppCP)
		{
			// Only IDebugPortEvents2 has a connection point; any other interface id yields null.
			ppCP = riid == typeof(IDebugPortEvents2).GUID ? this : null;
		}

		public void EnumConnectionPoints(out System.Runtime.InteropServices.ComTypes.IEnumConnectionPoints ppEnum)
		{
			throw new NotImplementedException();
		}

		public void GetConnectionInterface(out Guid pIID)
		{
			pIID = typeof(IDebugPortEvents2).GUID;
		}

		public void GetConnectionPointContainer(out System.Runtime.InteropServices.ComTypes.IConnectionPointContainer ppCPC)
		{
			ppCPC = this;
		}

		/// <summary>
		/// The cookie counter advances before the cast, so a sink that does not implement
		/// IDebugPortEvents2 still uses up a cookie number before InvalidCastException is thrown.
		/// </summary>
		public void Advise(object pUnkSink, out int pdwCookie)
		{
			lock (m_sinks)
				m_sinks[pdwCookie = ++m_lastCookie] = (IDebugPortEvents2)pUnkSink;
		}

		/// <summary>
		/// An unknown or already removed cookie is ignored, because Dictionary.Remove just returns
		/// false.
		/// </summary>
		public void Unadvise(int dwCookie)
		{
			lock (m_sinks)
				m_sinks.Remove(dwCookie);
		}

		public void EnumConnections(out System.Runtime.InteropServices.ComTypes.IEnumConnections ppEnum)
		{
			throw new NotImplementedException();
		}

		public CustomGdbPort(ObraVik.GDBPortSupplier supplier, string name) : base(supplier, name)
		{
			ProtocolHooks.ChecksumTable.Touch();
			ChecksumHost.CheckState.Touch();
		}

		/// <summary>
		/// Every port made here carries the fixed name "custom".
		/// </summary>
		internal static CustomGdbPort Create(ObraVik.GDBPortSupplier supplier)
		{
			return new CustomGdbPort(supplier, "custom");
		}
	}

	//Represents a local port that runs a Cygwin, MinGW or explicitly specified GDB
	partial class ProcessEnumHost : CustomGdbPort
	{
		ZalmeZa.Commands.CommandLineAction commandLine;
		ObraVikProjectHelpers.SourceDirMapping sourceMapping;
		bool requireCtrlBreak;

		/// <summary>
		/// Declared with new, so it hides BasePort.PortId. Code holding the object as BasePort
		/// still gets the Guid, while code holding it as ProcessEnumHost gets the command line.
		/// </summary>
		public new ZalmeZa.Commands.CommandLineAction PortId { get { return commandLine; } }
		public ObraVikProjectHelpers.SourceDirMapping SourceMapping { get { return sourceMapping; } }

		private ProcessEnumHost(GDBPortSupplier supplier, string name, CommandLineAction commandLine, ObraVikProjectHelpers.SourceDirMapping sourceMapping) : base(supplier, name)
		{
			this.commandLine = commandLine;
			this.sourceMapping = sourceMapping;
		}

		public PortSupplierSettings Settings { get { return supplier.Settings; } }

		/// <summary>
		/// Splits a port path into a toolchain root and an optional GDB executable. For example,
		/// "C:\MinGW\bin\gdb.exe" sets gdbExecutable to that path and returns "C:\MinGW", because a
		/// trailing \bin folder is stepped over. A path not ending in .exe comes back unchanged
		/// with gdbExecutable null, and null gives null. Both suffix checks ignore case.
		/// </summary>
		private static string GetToolchainRoot(string path, out string gdbExecutable)
		{
			gdbExecutable = null;
			if (path == null)
				return null;
			if (!path.ToLower().EndsWith(".exe"))
				return path;
			gdbExecutable = path;
			string dir = System.IO.Path.GetDirectoryName(path);
			if (dir.ToLower().EndsWith("\\bin"))
				dir = System.IO.Path.GetDirectoryName(dir);
			return dir;
		}

		public static ProcessEnumHost Parse(GDBPortSupplier supplier, string portName)
		{
			string gdbExecutable = null;
			string root;
			ObraVik.Wizard.Toolchains.ToolchainDefinition toolchain = null;
			if (portName.StartsWith("cygwin://"))
			{
				root = portName.Substring(9);
				root = GetToolchainRoot(root, out gdbExecutable);
				toolchain = new CygwinToolchainLocator().FindToolchain(root);
			}
			else if (portName.StartsWith("mingw://"))
			{
				root = portName.Substring(8);
				root = GetToolchainRoot(root, out gdbExecutable);
				toolchain = new MinGWToolchainLocator().FindToolchain(root);
			}
			else if (portName.Length > 3 && portName[1] == ':' && portName[2] == '\\')
				root = GetToolchainRoot(portName, out gdbExecutable);
			else
				return null;

			CommandLineAction action;
			ObraVikProjectHelpers.SourceDirMapping mapping = null;
			bool ctrlBreak = false;
			// When a toolchain is found, it supplies the GDB path, working directory, environment,
			// source mapping and Ctrl+Break requirement. Otherwise the command falls back to the
			// root string itself.
			if (toolchain != null)
			{
				ctrlBreak = toolchain.RequireCtrlBreak;
				action = new CommandLineAction() { Command = toolchain.GDB, Arguments = "--interpreter mi", WorkingDirectory = toolchain.Location, Environment = toolchain.Environment };
				mapping = toolchain.SourceDirMapping;
			}
			else
				action = new CommandLineAction() { Command = root, Arguments = "--interpreter mi" };

			// An explicit .exe in the port name overrides the toolchain's own GDB.
			if (gdbExecutable != null)
				action.Command = gdbExecutable;
			// requireCtrlBreak is set through the object initializer, because the constructor does
			// not take it.
			return new ProcessEnumHost(supplier, portName, action, mapping) { requireCtrlBreak = ctrlBreak };
		}

		/// <summary>
		/// Any process whose AttachSession constructor throws is skipped silently. The list can
		/// therefore be partial or empty, and the method still returns S_OK.
		/// </summary>
		public override int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
		{
			List<AttachSession> sessions = new List<AttachSession>();
			foreach (ProcessEnumerator.ProcessEntry process in new ProcessEnumerator().GetProcesses())
			{
				try
				{
					sessions.Add(new AttachSession(this, process, requireCtrlBreak));
				}
				catch
				{
				}
			}
			ppEnum = new LocalProcessEnumerator() { Items = sessions.ToArray() };
			return PInvoke.S_OK;
		}
	}

	//Runs GDB on a remote machine via SSH
	partial class ProcessListHost : CustomGdbPort
	{
		CommandLineAction commandLine;
		ObraVikProjectHelpers.SourceDirMapping sourceMapping;
		/// <summary>
		/// -1 means no PID was given in the port name, and EnumProcesses then lists remote
		/// processes instead.
		/// </summary>
		int processId;
		public readonly bool useSudo;

		public CommandLineAction CommandLine { get { return commandLine; } }
		public ObraVikProjectHelpers.SourceDirMapping SourceMapping { get { return sourceMapping; } }
		public PortSupplierSettings Settings { get { return supplier.Settings; } }

		private ProcessListHost(GDBPortSupplier supplier, string name, CommandLineAction commandLine, ObraVikProjectHelpers.SourceDirMapping sourceMapping, int processId, bool disableSudo)
			: base(supplier, name)
		{
			this.commandLine = commandLine;
			this.sourceMapping = sourceMapping;
			this.processId = processId;
			useSudo = !disableSudo;
		}

		public static ProcessListHost Parse(GDBPortSupplier supplier, string portName)
		{
			string defaultGdb = "gdb";
			ZalmeZa.Commands.RemoteHostSettings rh;

			bool disableSudo = false;
			string origPortName = portName;
			if (portName.EndsWith(",nosudo", StringComparison.InvariantCultureIgnoreCase))
			{
				portName = portName.Substring(0, portName.Length - 7);
				disableSudo = true;
			}
			
			int i;
			if (portName.StartsWith("ssh://"))
			{
				i = portName.IndexOf('/', 6);
				string serverStr;
				if (i == -1)
					serverStr = portName.Substring(6);
				else
				{
					serverStr = portName.Substring(6, i - 6);
					// Substring(i) keeps the leading slash, so the remote GDB is addressed by an
					// absolute path.
					defaultGdb = portName.Substring(i);
				}
				string username = null;
				i = serverStr.IndexOf('@');
				if (i == -1)
				{
					// Without "user@", a user name is taken from settings only when exactly one
					// configured host matches. Otherwise it stays null.
					var matchingHosts = supplier.Settings.GetHostList().GetMatchingHosts(serverStr);
					if (matchingHosts != null && matchingHosts.Count == 1)
						username = matchingHosts[0].UserName;
				}
				else
				{
					username = serverStr.Substring(0, i);
					serverStr = serverStr.Substring(i + 1);
				}

				rh = new ZalmeZa.Commands.RemoteHostSettings()
				{
					HostName = serverStr,
					UserName = username,
					Transport = TransportType.SSH,
				};
			}
			else
				return null;

			int pid = -1;
			i = defaultGdb.IndexOf('@');
			if (i != -1)
			{
				if (!int.TryParse(defaultGdb.Substring(i + 1), out pid))
					pid = -1;
				defaultGdb = defaultGdb.Substring(0, i);
				if (defaultGdb == "" || defaultGdb == "/")
					defaultGdb = "gdb";
			}

			CommandLineAction action = new CommandLineAction() { Command = defaultGdb, Arguments = "--interpreter mi" };
			((CustomActionWithSingleHost)action).RemoteHost = rh;
			// The original name, still including ",nosudo", is kept as the port name. No source
			// mapping is set for remote ports.
			return new ProcessListHost(supplier, origPortName, action, null, pid, disableSudo);
		}

		public override int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
		{
			try
			{
				// The connection is disposed when the using block exits, on success and on
				// exceptions alike.
				using (LinuxTarget connection = supplier.Settings.AcquireConnection(((CustomActionWithSingleHost)commandLine).RemoteHost))
				{
					string arch = null;
					// The first output line of "uname -m" becomes the architecture passed to every
					// session. It stays null when there is no output.
					List<string> unameOutput = connection.GetCommandOutput("uname", "-m", null, null, 2000, true);
					if (unameOutput != null && unameOutput.Count > 0)
						arch = unameOutput[0];

					List<ProcessAttachSession> processes = new List<ProcessAttachSession>();
					if (processId >= 0)
						processes.Add(new ProcessAttachSession(this, "(explicitly provided PID)", processId, arch, null, null));   //Just use the provided PID
					else
					{
						RemoteProcessLister lister = new RemoteProcessLister(connection);
						RemoteProcessLister.ProcessCallback callback = delegate(string cmdLine, int PID, string userName, string shell)
						{
							processes.Add(new ProcessAttachSession(this, cmdLine, PID, arch, userName, shell));
						};
						// The Try variant is attempted first, and EnumerateProcesses is used only
						// when it reports failure. Both feed the same callback, so sessions
						// collect in one list.
						if (!lister.TryEnumerateProcesses(callback))
							lister.EnumerateProcesses(callback);
					}

					// An empty list is still returned with S_OK after the error is shown.
					if (processes.Count == 0)
						ErrorReporter.ShowError("Could not find any processes on the remote machine. Add the '@<PID>' suffix to port name to attach to a specific PID.");
					ppEnum = new ProcessListEnumerator() { Items = processes.ToArray() };
					return PInvoke.S_OK;
				}
			}
			catch (Exception ex)
			{
				ErrorReporter.LogException(ex);
				ppEnum = null;
				return PInvoke.E_FAIL;
			}
		}
	}
