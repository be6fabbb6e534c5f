/*
 * Connects Visual Studio DGML graph windows (code maps) to a set of supplied commands and a go-to
 * callback. The provider subscribes to the graph document manager and wraps each pane in a
 * CodeMapWindow, kept in a dictionary keyed by pane. Where it can, it also adds a context menu
 * command to the pane's menu service. On each status query that menu command works out which
 * supplied commands fit the selected node types: the first becomes its own entry and the rest are
 * registered as extra commands. A chosen command runs inside a window transaction, either inline
 * or on a worker thread with a progress window, guarded by a per-window busy flag.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Progression;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.GraphModel;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dravidor.LanguageServices.Interfaces;

public class CodeMapProvider : ICodeMapProvider, IGraphDocumentNotify
{
	/// <summary>
	/// Existing windows are passed through OnGraphDocumentCreated, so panes opened before the
	/// provider existed get the same menu setup as later ones.
	/// </summary>
	public CodeMapProvider(System.IServiceProvider sp, Guid toolwindowGuid, Guid packageGuid, int commandID, CodeMapGoToHandler gotoHandler, ICodeMapCommand[] commands, HandleException handleException)
	{
		cmd = new CommandID(packageGuid, commandID);
		m_HandleException = handleException;
		Microsoft.VisualStudio.Progression.Actions.Open.ActionHandlers.Add(onInvoked);
		m_GoToHandler = gotoHandler;
		m_Commands = commands;
		ProviderGuid = toolwindowGuid;
		m_ServicesProvider = sp;

		IGraphDocumentManager mgr = sp.GetService(typeof(IGraphDocumentManager)) as IGraphDocumentManager;
		m_DocumentManager = mgr;

		if (mgr == null)
			throw new Exception("Failed to get an instance of IGraphDocumentManager");

		mgr.AdviseGraphDocumentEvents(this);
		foreach (var wnd in mgr.Windows)
			OnGraphDocumentCreated(wnd);
	}

	/// <summary>
	/// Entries are added by OnGraphDocumentCreated and CreateOrGetCodeMapForCurrentProject, and
	/// removed only when the pane closes.
	/// </summary>
	Dictionary<IGraphDocumentWindowPane, CodeMapWindow> m_AllWindows = new Dictionary<IGraphDocumentWindowPane, CodeMapWindow>();

	/// <summary>
	/// Reuses the most recently activated graph window and creates a new DGML document only when
	/// there is none. A wrapper is made lazily if OnGraphDocumentCreated did not register this
	/// pane.
	/// </summary>
	public ICodeMapWindow CreateOrGetCodeMapForCurrentProject()
	{
		var win = m_DocumentManager.MostRecentlyActivated;

		if (win == null)
		{
			win = m_DocumentManager.CreateNewDgmlDocument("DravidorCodeMap.dgml");
			// Layout updates are suspended while the template is merged, and the finally block
			// resumes them even if loading fails. Template errors are swallowed, so a blank
			// document is still shown.
			try
			{
				win.BeginIgnoreLayoutChanges();
				var dgmlAssembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("Microsoft.VisualStudio.ArchitectureExplorerPackage")).FirstOrDefault();
				if (dgmlAssembly != null)
				{
					using (Stream stream = dgmlAssembly.GetManifestResourceStream("Microsoft.VisualStudio.Progression.Resources.StandardTemplate.dgml"))
					{
						Graph template = Graph.Load(stream, DgmlCommonSchema.Schema);
						win.Graph.Merge(template);
					}
				}

				win.Graph.AddSchema(DgmlCommonSchema.Schema);
			}
			catch
			{
			}
			finally
			{
				win.EndIgnoreLayoutChanges();
			}
		}
		win.Show();

		CodeMapWindow map;
		if (!m_AllWindows.TryGetValue(win, out map))
			m_AllWindows[win] = map = new CodeMapWindow(win, this);
		return map;
	}

	/// <summary>
	/// Order matters: "&amp;" is escaped first, so the ampersands added by later entities are not
	/// escaped again. Example: "a&amp;b(c)" becomes "a&amp;amp;b&amp;leftb;c&amp;rightb;", which
	/// EncodeEntities then wraps as "(a&amp;amp;b&amp;leftb;c&amp;rightb;)".
	/// </summary>
	static readonly List<KeyValuePair<string, string>> s_ReplacementMap = new List<KeyValuePair<string, string>>()
	{
		new KeyValuePair<string, string>("&" , "&amp;"),
		new KeyValuePair<string, string>("@" , "&at;"),
		new KeyValuePair<string, string>("<" , "&lt;"),
		new KeyValuePair<string, string>(">" , "&gt;"),
		new KeyValuePair<string, string>("(" , "&leftb;"),
		new KeyValuePair<string, string>(")" , "&rightb;"),

	};

	/// <summary>
	/// Passes every input node, wrapped, to the go-to callback, and marks them all handled only
	/// when the callback returns true.
	/// </summary>
	void onInvoked(ActionContext context)
	{
		if (m_GoToHandler != null)
			if (m_GoToHandler(context.InputNodes.Select(n => new CodeMapNode(n)).ToArray()))
			{
				foreach (var n in context.InputNodes)
					context.AddHandled(n);
			}
	}

	public void OnGraphDocumentClosed(IGraphDocumentWindowPane pane)
	{
		m_AllWindows.Remove(pane);
	}

	internal object GetServiceInstance(Type t)
	{
		return m_ServicesProvider.GetService(t);
	}

	internal void ReportError(Exception ex)
	{
		if (m_HandleException != null)
			m_HandleException(ex);
	}

	/// <summary>
	/// Scans the categories in order and returns the first that matches method, field or class. A
	/// null node, or a node with none of these categories, gives Unknown.
	/// </summary>
	internal static CodeMapNodeType GetNodeType(GraphNode node)
	{
		if (node == null)
			return CodeMapNodeType.Unknown;
		foreach (var c in node.Categories)
		{
			if (c.Id == Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Method.Id)
				return CodeMapNodeType.Function;
			if (c.Id == Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Field.Id)
				return CodeMapNodeType.Variable;
			if (c.Id == Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Class.Id)
				return CodeMapNodeType.Type;
		}

		return CodeMapNodeType.Unknown;
	}

	public static string EncodeEntities(string moniker)
	{
		foreach (var rep in s_ReplacementMap)
			moniker = moniker.Replace(rep.Key, rep.Value);
		// Parentheses inside the moniker are already escaped as entities, so the outer pair is the
		// only literal one.
		return "(" + moniker + ")";
	}

	public static string DecodeEntities(string moniker)
	{
		// Trim strips every leading and trailing parenthesis, not just one pair; inner parentheses
		// survive because they were encoded.
		moniker = moniker.Trim('(', ')');
		// Replacements run in reverse order, so "&amp;" is decoded last and cannot create new
		// entity sequences.
		foreach (var rep in s_ReplacementMap.Reverse<KeyValuePair<string, string>>())
			moniker = moniker.Replace(rep.Value, rep.Key);

		return moniker;
	}

	/// <summary>
	/// Does nothing when the pane has no menu command service, already has this command id, or no
	/// commands were supplied. Any wrapper already stored for the pane is replaced, and errors are
	/// sent to ReportError instead of propagating.
	/// </summary>
	public void OnGraphDocumentCreated(IGraphDocumentWindowPane pane)
	{
		try
		{
			IMenuCommandService svc = pane.GetService(typeof(IMenuCommandService)) as IMenuCommandService;
			if (svc == null)
				return;

			if (svc.FindCommand(cmd) != null)
				return;

			if (m_Commands == null)
				return;

			var map = new CodeMapWindow(pane, this);
			m_AllWindows[pane] = map;

			CodeMapMenuCommand mc = new CodeMapMenuCommand(cmd, map, svc);

			try
			{
				svc.AddCommand(mc);
			}
			catch (Exception ex)
			{
				ReportError(ex);
			}
		}
		catch (Exception ex)
		{
			ReportError(ex);
		}
	}

	/// <summary>
	/// Context menu entry for one code map window; it holds the primary command and the sub
	/// commands it registered for the current selection.
	/// </summary>
	class CodeMapMenuCommand : OleMenuCommand
	{
		readonly CodeMapWindow associatedMap;
		IMenuCommandService m_MenuService;
		ICodeMapCommand m_PrimaryCommand;
		List<CodeMapNodeType> m_CurrentSelectionTypes = new List<CodeMapNodeType>();
		List<CodeMapSubCommand> m_AdditionalCommands = new List<CodeMapSubCommand>();

		public CodeMapMenuCommand(CommandID id, CodeMapWindow associatedMap, IMenuCommandService menuService)
			: base(handler, id)
		{
			this.associatedMap = associatedMap;
			m_MenuService = menuService;
			BeforeQueryStatus += OleMenuCommand_BeforeQueryStatus;
			// Stays hidden until BeforeQueryStatus finds a command that supports the selection.
			Visible = Enabled = false;
		}

		/// <summary>
		/// Extra menu entry for each supported command after the first; its handler runs the stored
		/// command against the stored map.
		/// </summary>
		class CodeMapSubCommand : OleMenuCommand
		{
			ICodeMapCommand m_Command;
			readonly CodeMapWindow m_Map;
			public CodeMapSubCommand(CommandID id, CodeMapWindow map, ICodeMapCommand command)
				: base(handlerProc, id)
			{
				m_Command = command;
				m_Map = map;

			}

			static void handlerProc(object sender, EventArgs e)
			{
				CodeMapSubCommand cmd = (CodeMapSubCommand)sender;
				StartAction(cmd.m_Command, cmd.m_Map);
			}

		}

		/// <summary>
		/// Recomputes only when the selected types differ in content or order from the last query,
		/// so repeated queries keep the same sub commands. A command qualifies if its
		/// SupportedNodeTypes contains any selected type, and a null list excludes it. Example:
		/// with selection [Function, Type], a command supporting [Type] qualifies and one
		/// supporting only [Variable] does not.
		/// </summary>
		void OleMenuCommand_BeforeQueryStatus(object sender, EventArgs e)
		{
			var selection = associatedMap.SelectedNodeTypes;
			if (selection == null)
				selection = new List<CodeMapNodeType>();

			if (m_CurrentSelectionTypes.SequenceEqual(selection))
				return;

			m_CurrentSelectionTypes.Clear();
			m_CurrentSelectionTypes.AddRange(selection);

			List<ICodeMapCommand> supportedCommands = new List<ICodeMapCommand>();
			foreach (var cmd in associatedMap.CodeMapProvider.m_Commands)
			{
				var cmdTypes = cmd.SupportedNodeTypes;
				bool included = false;
				if (cmdTypes != null)
				{
					foreach (var nodeType in selection)
						if (cmdTypes.Contains(nodeType))
						{
							included = true;
							break;
						}
				}

				if (included)
					supportedCommands.Add(cmd);
			}

			// Old sub commands are removed first so their command ids can be registered again.
			foreach (var cmd in m_AdditionalCommands)
				m_MenuService.RemoveCommand(cmd);

			m_AdditionalCommands.Clear();

			if (supportedCommands.Count == 0)
			{
				Enabled = Visible = false;
				m_PrimaryCommand = null;
				return;
			}

			var input = associatedMap.SelectedNodes;
			m_PrimaryCommand = supportedCommands[0];

			Text = supportedCommands[0].GetName(input);

			Enabled = Visible = true;
			// Sub command ids are the primary id plus 1, 2, and so on, so three supported commands
			// give extras at ID+1 and ID+2. A sub command that fails to register is reported and
			// not tracked.
			int offset = 1;
			foreach (var addCmd in supportedCommands.Skip(1))
			{
				CodeMapSubCommand mc = new CodeMapSubCommand(new CommandID(CommandID.Guid, CommandID.ID + offset++), associatedMap, addCmd);
				mc.Visible = true;
				mc.Enabled = true;
				mc.Text = addCmd.GetName(input);

				try
				{
					m_MenuService.AddCommand(mc);
					m_AdditionalCommands.Add(mc);
				}
				catch (Exception ex)
				{
					associatedMap.CodeMapProvider.ReportError(ex);
				}
			}
		}

		/// <summary>
		/// Without a progress host, the command runs synchronously and the transaction completes at
		/// once; a null action does nothing.
		/// </summary>
		static void StartAction(ICodeMapCommand action, CodeMapWindow activeWindow)
		{
			if (action == null)
				return;

			var transaction = activeWindow.BeginTransaction();
			if (activeWindow.ProgressBarHost == null)
			{
				action.Invoke(transaction, null);
				transaction.Complete();
			}
			else
			{
				var progressbar = new ProgressBarWindow(activeWindow.IDEServiceProvider, activeWindow.ProgressBarHost, action);

				// Exchange sets the flag to 1 and returns its old value; an old value of 1 means
				// another search holds the flag, so this call returns without running.
				if (Interlocked.Exchange(ref activeWindow.SearchInProgress, 1) == 1)
				{
					MessageBox.Show("Another CodeMap search is currently active. Please cancel it first before starting another one.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				// The command runs on a new thread. Closing the progress window and completing the
				// transaction are posted back through ProgressBarHost, where the flag is reset
				// afterwards; if the command throws, the flag is reset on the worker thread.
				new System.Threading.Thread(() =>
				{
					try
					{
						action.Invoke(transaction, progressbar);
						activeWindow.ProgressBarHost.Post((object o) =>
						{
							try
							{
								progressbar.Close();
								transaction.Complete();
							}
							catch (Exception ex)
							{
								activeWindow.CodeMapProvider.ReportError(ex);
							}

							Interlocked.Exchange(ref activeWindow.SearchInProgress, 0);

						}, null);
					}
					catch (Exception ex)
					{
						activeWindow.CodeMapProvider.ReportError(ex);
						Interlocked.Exchange(ref activeWindow.SearchInProgress, 0);
					}


				})
				{ }.Start();
			}
		}


		/// <summary>
		/// Runs the primary command chosen by the last status query, or nothing if none was chosen.
		/// </summary>
		static void handler(object sender, EventArgs e)
		{
			CodeMapMenuCommand cmd = (CodeMapMenuCommand)sender;

			StartAction(cmd.m_PrimaryCommand, cmd.associatedMap);
		}


	}


	ICodeMapCommand[] m_Commands;
	CodeMapGoToHandler m_GoToHandler;
	HandleException m_HandleException;
	public readonly Guid ProviderGuid;
	CommandID cmd;
	System.IServiceProvider m_ServicesProvider;
	IGraphDocumentManager m_DocumentManager;


	/// <summary>
	/// Enumerates a snapshot array, so the dictionary can change while RestoreEntity runs without
	/// breaking the loop.
	/// </summary>
	public void SetEntityAtCursorLocation(string moniker)
	{
		foreach (var w in m_AllWindows.Values.ToArray())
			w.RestoreEntity(moniker);
	}
}

/// <summary>
/// Exposes a GraphNode's DGML properties and category through the ICodeMapNode members.
/// </summary>
internal class CodeMapNode : ICodeMapNode
{
	public readonly GraphNode Node;
	public CodeMapNode(GraphNode node)
	{
		Node = node;
	}

	public Guid LanguageId
	{
		get
		{
			// A missing property gives Guid.Empty; an unparsable string also gives Guid.Empty,
			// because TryParse leaves the default value. The setter writes the braced form
			// "{...}".
			string str = Node[DgmlProperties.Language] as string;
			if (str == null)
				return Guid.Empty;

			Guid g;
			Guid.TryParse(str, out g);
			return g;
		}

		set
		{
			Node[DgmlProperties.Language] = "{" + value.ToString() + "}";
		}
	}

	public string Label
	{
		get
		{
			return Node[DgmlProperties.Label] as string;
		}
		set
		{
			Node[DgmlProperties.Label] = value;
		}
	}
	public string Description
	{
		get
		{
			return Node[DgmlProperties.Description] as string;
		}
		set
		{
			Node[DgmlProperties.Description] = value;
		}
	}
	public CodeMapNodeType NodeType
	{
		get
		{
			return CodeMapProvider.GetNodeType(Node);
		}

		// Unknown and any other unlisted value throw. Otherwise all categories are removed first,
		// so the node carries exactly the one category that GetNodeType reads back.
		set
		{
			GraphCategory cat;
			switch (value)
			{
				case CodeMapNodeType.Function:
					cat = Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Method;
					break;
				case CodeMapNodeType.Variable:
					cat = Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Field;
					break;
				case CodeMapNodeType.Type:
					cat = Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Class;
					break;

				default:
					throw new ArgumentException("Invalid node category");
			}

			foreach (var c in Node.Categories.ToArray())
				Node.RemoveCategory(c);

			Node.AddCategory(cat);
		}
	}

	public string Id
	{
		get
		{
			// Reverses EncodeEntities to give back the raw moniker.
			return CodeMapProvider.DecodeEntities(Node.Id.ToString());
		}
	}

	public string QueryPath
	{
		get
		{
			return Node[DgmlProperties.QueryPath] as string;
		}
		set
		{
			Node[DgmlProperties.QueryPath] = value;
		}
	}
}
