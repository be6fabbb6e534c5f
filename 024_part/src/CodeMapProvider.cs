/*
 * Connects a language service to code map graph documents. For every graph window it registers one
 * context-menu command whose caption and action follow the current node selection, and it hooks
 * the Open action so a go-to handler can navigate from the selected nodes. Each window is wrapped
 * once in a CodeMapWindow, kept in a map keyed by pane; closing the document removes the entry.
 * Picking a menu item builds a transaction over a copy of the graph, runs the chosen command on a
 * worker thread when a synchronization context exists, and merges the result back on that context.
 * Node IDs pass through a reversible character escaping.
 */
using Microsoft.VisualStudio.Shell;
using System;
using Microsoft.VisualStudio.Progression;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.GraphModel.Schemas;
using Dravidor.LanguageServices.Interfaces;
using System.Windows.Threading;
using System.ComponentModel.Design;

public class CodeMapProvider : ICodeMapProvider, IGraphDocumentNotify
{
	public ICodeMapWindow CreateOrGetCodeMapForCurrentProject()
	{
		// Reuses the most recently activated graph window; a new document is created only when
		// there is none.
		IGraphDocumentWindowPane tw = _Manager.MostRecentlyActivated;
		if (tw == null)
		{
			tw = _Manager.CreateNewDgmlDocument("DravidorCodeMap.dgml");
			try
			{
				// Layout updates are suspended while the template and schema are merged, and
				// resumed in finally even if loading throws.
				tw.BeginIgnoreLayoutChanges();
				// The standard DGML template is read from a resource of the architecture explorer
				// package, and only when that assembly is already loaded in the process.
				System.Reflection.Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
					.Where(p => p.FullName.StartsWith("Microsoft.VisualStudio.ArchitectureExplorerPackage")).FirstOrDefault();
				if (assembly != null)
					using (var stream = assembly.GetManifestResourceStream("Microsoft.VisualStudio.Progression.Resources.StandardTemplate.dgml"))
					{
						Graph inputGraph = Graph.Load(stream, new GraphSchema[] { DgmlCommonSchema.Schema });
						tw.Graph.Merge(inputGraph);
					}
				tw.Graph.AddSchema(DgmlCommonSchema.Schema);
			}
			catch { }
			finally
			{
				tw.EndIgnoreLayoutChanges();
			}
		}
		tw.Show();

		CodeMapWindow cmw;
		// Windows set up in OnGraphDocumentCreated already have a wrapper; any other window gets
		// one here.
		if (!_WindowMap.TryGetValue(tw, out cmw))
			_WindowMap[tw] = cmw = new CodeMapWindow(tw, this);
		return cmw;
	}

	/// <summary>
	/// Order matters: "&amp;" is escaped first so the ampersands introduced by later entries are
	/// not escaped again, and DecodeId walks the list backwards so "&amp;amp;" is restored last.
	/// Example: "a(b)" encodes to "(a&amp;leftb;b&amp;rightb;)" and decodes back to "a(b)".
	/// </summary>
	static readonly List<KeyValuePair<string, string>> _CharacterReplacements = new List<KeyValuePair<string, string>>()
	{
		new KeyValuePair<string,string>("&", "&amp;"),
		new KeyValuePair<string,string>("@", "&at;"),
		new KeyValuePair<string,string>("<", "&lt;"),
		new KeyValuePair<string,string>(">", "&gt;"),
		new KeyValuePair<string,string>("(", "&leftb;"),
		new KeyValuePair<string,string>(")", "&rightb;"),
	};


	/// <summary>
	/// Menu item bound to the provider's command ID. It takes the first provider command that fits
	/// the selection and adds further NodeMenuCommands with the following IDs for the rest.
	/// </summary>
	class CodeMapMenuCommand : OleMenuCommand
	{
		readonly CodeMapWindow _Owner;
		IMenuCommandService _MenuService;
		ICodeMapCommand _Command;
		/// <summary>
		/// Node types the current menu layout was built for; used to skip rebuilding while the
		/// selection's types stay the same.
		/// </summary>
		List<CodeMapNodeType> _CompatibleTypes = new List<CodeMapNodeType>();
		List<NodeMenuCommand> _AddedCommands = new List<NodeMenuCommand>();

		static void _OnCommand(object sender, EventArgs e)
		{
			var cmd = (CodeMapMenuCommand)sender;
			_InvokePivotCommand(cmd._Command, cmd._Owner);
		}

		public CodeMapMenuCommand(CommandID id, CodeMapWindow owner, IMenuCommandService cms) : base(new EventHandler(CodeMapMenuCommand._OnCommand), id)
		{
			_Owner = owner;
			_MenuService = cms;

			// Hidden until a status query finds at least one applicable command.
			this.Enabled = this.Visible = false;
			this.BeforeQueryStatus += new EventHandler(_OnBeforeQueryStatus);
		}

		void _OnBeforeQueryStatus(object sender, EventArgs e)
		{
			var types = _Owner.SelectedNodeTypes;
			if (types == null)
				types = new List<CodeMapNodeType>();
			// The comparison is order-sensitive, so the same types in another order still trigger
			// a rebuild.
			if (_CompatibleTypes.SequenceEqual(types))
				return;
			_CompatibleTypes.Clear();
			_CompatibleTypes.AddRange(types);

			var commands = new List<ICodeMapCommand>();


			foreach (var command in _Owner.Provider._Commands)
			{
				var ctypes = command.SupportedNodeTypes;
				bool supported = false;
				// A command applies when any selected type appears in its SupportedNodeTypes; a
				// null list means it never applies.
				if (ctypes != null)
					foreach (var type in types)
						if (ctypes.Contains(type))
						{
							supported = true;
							break;
						}
				if(supported)
					commands.Add(command);
			}

			// Extra items from the previous selection are removed before new ones are added, so
			// their IDs can be reused.
			foreach (var c in _AddedCommands)
				_MenuService.RemoveCommand(c);
			_AddedCommands.Clear();


			if (commands.Count == 0)
			{
				this.Enabled = this.Visible = false;
				_Command = null;
				return;
			}

			var selection = _Owner.SelectedNodes;

			// The first applicable command takes this item's own slot, with a caption computed
			// from the current selection.
			_Command = commands[0];
			this.Text = commands[0].GetName(selection);
			this.Enabled = this.Visible = true;

			// Extra items take consecutive IDs after this one: with base ID 0x100 and three
			// applicable commands, the second and third get 0x101 and 0x102.
			int commandID = 1;
			foreach (var cmd in commands.Skip(1))
			{
				var ocmd = new NodeMenuCommand(new CommandID(this.CommandID.Guid, this.CommandID.ID + commandID++), _Owner, cmd)
				{
					Visible = true,
					Enabled = true,
					Text = cmd.GetName(selection)
				};
				try
				{
					_MenuService.AddCommand(ocmd);
					_AddedCommands.Add(ocmd);
				}
				catch (Exception ex)
				{
					// A failed registration is reported and skipped; the remaining items are still
					// added.
					_Owner.Provider.ReportError(ex);
				}
			}
		}
	}


	/// <summary>
	/// Extra menu item for each applicable command after the first; it runs its fixed command
	/// against its window.
	/// </summary>
	class NodeMenuCommand : OleMenuCommand
	{
		ICodeMapCommand _Command;
		readonly CodeMapWindow _Owner;

		public NodeMenuCommand(CommandID cid, CodeMapWindow w, ICodeMapCommand cmd)
			: base(new EventHandler(_OnCommand), cid)
		{
			_Command = cmd;
			_Owner = w;
		}

		static void _OnCommand(object sender, EventArgs e)
		{
			var cmd = (NodeMenuCommand)sender;

			_InvokePivotCommand(cmd._Command, cmd._Owner);
		}
	}


	/// <summary>
	/// Runs a command against a transaction built from the window's selection. Without a sync
	/// context the command runs inline with no reader, and its result merges at once.
	/// </summary>
	static void _InvokePivotCommand(ICodeMapCommand command, CodeMapWindow owner)
	{
		if (command == null)
			return;

		var transaction = owner.BeginTransaction();

		if (owner.SyncContext == null)
		{
			command.Invoke(transaction, null);
			transaction.Complete();
			return;
		}

		var uiContext = owner.SyncContext;

		var reader = new VGDBPivotReader(owner.GraphPane, owner.SyncContext, command);
		// BusyFlag allows one background search per window: Exchange sets it to 1 and returns the
		// old value, so a second request sees 1 and is refused.
		if (Interlocked.Exchange(ref owner.BusyFlag, 1) == 1)
		{
			MessageBox.Show("Another CodeMap search is currently active. Please cancel it first before starting another one.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		new System.Threading.Thread(new System.Threading.ThreadStart(delegate
		{
			try
			{
				command.Invoke(transaction, reader);
				// Closing the reader and merging the transaction are posted back to the captured
				// context; the busy flag is cleared only after that work has run.
				uiContext.Post(delegate
				{
					try
					{
						reader.Close();
						transaction.Complete();
					}
					catch (Exception ex)
					{
						owner.Provider.ReportError(ex);
					}
					Interlocked.Exchange(ref owner.BusyFlag, 0);
				}, null);
			}
			catch (Exception ex)
			{
				owner.Provider.ReportError(ex);
				// If the command throws on the worker thread, nothing is merged, and the flag is
				// cleared so a new search can start.
				Interlocked.Exchange(ref owner.BusyFlag, 0);
			}
		})).Start();
	}

	/// <summary>
	/// Open action handler: the go-to handler receives wrapped input nodes, and only if it returns
	/// true are all of them marked handled; otherwise none are.
	/// </summary>
	void OnMenuCommand(ActionContext context)
	{
		if (_ActionHandler == null)
			return;
		if(_ActionHandler(context.InputNodes.Select(n => new CodeMapNode(n)).ToArray()))
			foreach (var node in context.InputNodes)
				context.AddHandled(node);

	}



	readonly CommandID _CommandID;
	readonly CodeMapGoToHandler _ActionHandler;
	readonly ICodeMapCommand[] _Commands;
	public readonly Guid LanguageId;
	IServiceProvider _ServiceProvider;
	readonly VGDBExceptionFilter _ExceptionFilter;
	IGraphDocumentManager _Manager;

	public CodeMapProvider(IServiceProvider serviceProvider, Guid packageID, Guid commandID, int cmdset, CodeMapGoToHandler actionHandler, ICodeMapCommand[] commands, VGDBExceptionFilter filter)
	{
		_CommandID = new CommandID(commandID, cmdset);
		_ExceptionFilter = filter;

		Actions.Open.ActionHandlers.Add(new ActionHandler(OnMenuCommand));

		_ActionHandler = actionHandler;
		_Commands = commands;
		LanguageId = packageID;
		_ServiceProvider = serviceProvider;

		IGraphDocumentManager docmanager = serviceProvider.GetService(typeof(IGraphDocumentManager)) as IGraphDocumentManager;
		this._Manager = docmanager;
		if (docmanager == null)
			throw new Exception("Failed to get an instance of IGraphDocumentManager");
		docmanager.AdviseGraphDocumentEvents(this);
		// Windows opened before this provider existed get the same setup as those announced later
		// through the document events.
		foreach (IGraphDocumentWindowPane gdwp in docmanager.Windows)
			OnGraphDocumentCreated(gdwp);
	}

	public void OnGraphDocumentClosed(IGraphDocumentWindowPane gdwp)
	{
		// Dropping the wrapper stops SetEntityAtCursorLocation from updating the closed window.
		this._WindowMap.Remove(gdwp);
	}

	internal static CodeMapNodeType GetNodeType(GraphNode gn)
	{
		if (gn == null)
			return CodeMapNodeType.Unknown;
		// Categories are checked in the node's own order and the first code-schema match wins; a
		// node with none of the three is Unknown.
		foreach (GraphCategory gc in gn.Categories)
		{
			if (gc.Id == Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Method.Id)
				return CodeMapNodeType.Method;
			if (gc.Id == Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Field.Id)
				return CodeMapNodeType.Data;
			if (gc.Id == Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Class.Id)
				return CodeMapNodeType.Type;
		}
		return CodeMapNodeType.Unknown;
	}


	public static string EncodeId(string input)
	{
		foreach (var kvp in CodeMapProvider._CharacterReplacements)
			input = input.Replace(kvp.Key, kvp.Value);
		return "(" + input + ")";
	}

	public static string DecodeId(string input)
	{
		// Trim removes the wrapping parentheses; since EncodeId escapes every parenthesis, the
		// body itself never starts or ends with one.
		input = input.Trim('(', ')');

		foreach (var kvp in CodeMapProvider._CharacterReplacements.Reverse<KeyValuePair<string, string>>())
			input = input.Replace(kvp.Value, kvp.Key);
		return input;
	}

	Dictionary<IGraphDocumentWindowPane, CodeMapWindow> _WindowMap = new Dictionary<IGraphDocumentWindowPane, CodeMapWindow>();

	public void OnGraphDocumentCreated(IGraphDocumentWindowPane gdwp)
	{
		try
		{
			IMenuCommandService cms = ((IServiceProvider)gdwp).GetService(typeof(IMenuCommandService)) as IMenuCommandService;
			if (cms == null)
				return;
			// Skips a window whose menu service already holds this command ID, so each window is
			// set up at most once.
			if (cms.FindCommand(this._CommandID) != null)
				return;
			// Without commands, no wrapper or menu item is created here;
			// CreateOrGetCodeMapForCurrentProject can still add a wrapper later.
			if (_Commands == null)
				return;

			CodeMapWindow cmw = new CodeMapWindow(gdwp, this);

			this._WindowMap[gdwp] = cmw;

			CodeMapMenuCommand gtd = new CodeMapMenuCommand(this._CommandID, cmw, cms);


			try
			{
				cms.AddCommand(gtd);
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

	internal object GetService2(Type t)
	{
		return _ServiceProvider.GetService(t);
	}

	internal void ReportError(Exception ex)
	{
		// Errors are passed to the filter when one was given, and dropped otherwise.
		if (_ExceptionFilter != null)
			_ExceptionFilter(ex);
	}

	public void SetEntityAtCursorLocation(string location)
	{
		// Iterates a snapshot, so the map may change while cursor locations are being updated.
		foreach (var cmw in _WindowMap.Values.ToArray())
			cmw.SetCursorLocation(location);
	}
}
