/*
 * Offers a smart tag on a method name that writes override stubs for members inherited by the
 * enclosing class, either as declarations in the class with empty bodies in the implementation
 * file, or as inline definitions. SmartTagImplementer keeps the tag's position in step with edits
 * and exposes two ImplementAction entries. Either entry calls ImplementInterface, which reads
 * entity data for the current file and groups the referenced members by their parent. Each
 * ImplementedType loads its declaring data once and parses each member's declaration text into a
 * SignatureTemplate. The rendered lines are inserted at the class's closing brace, after which the
 * tag removes itself. NameRegistry separately records entity ids and checks ranges against tracked
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using Dravidor.LanguageServices.Interfaces;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Holds two independent pieces of state: the tracker collects edit spans passed to Apply and
/// answers Check, while the dictionary is used as a set of entity ids, locked so concurrent
/// Register and IsRegistered calls do not race.
/// </summary>
class NameRegistry
{
	Dictionary <string, bool> m_ProcessedClasses = new Dictionary<string, bool>();
	TextChangeTracker m_Mapping = new TextChangeTracker();

	public void Apply(CompletionContext context, EditContext edit)
	{
		m_Mapping.TrackEdit(edit.Start, edit.OldEnd, edit.NewEnd);
	}

	public bool Check(ReferenceQuery query)
	{
		return m_Mapping.ContainsRange(query.Start, query.End);
	}

	public void Register(EntityInfo.Entity entity)
	{
		// Only key presence matters, so registering the same id twice is harmless.
		lock(m_ProcessedClasses)
			m_ProcessedClasses[entity.Id] = true;
	}

	public bool IsRegistered(string name)
	{
		lock (m_ProcessedClasses)
			return m_ProcessedClasses.ContainsKey(name);
	}
}

/// <summary>
/// One instance serves one tag anchored at m_Position and spanning MethodName.Length columns; the
/// constructor only stores its arguments, and all real work happens when an action is invoked.
/// </summary>
class SmartTagImplementer : ISmartTagFactory, ISmartTagSource, IUniversalSmartTag, IDisposable
{
	CompletionContext GlobalServices;
	IVsTextView m_vTextView;
	TextPoint m_Position;
	EntityInfo.u.InterfaceMember MethodRef;
	EntityInfo.Entity Class;
	string MethodName;
	EntityInfo.Entity[] OverridableMethods;
	ParseContext Project;

	public SmartTagImplementer(CompletionContext f, Microsoft.VisualStudio.TextManager.Interop.IVsTextView d, TextPoint g, EntityInfo.u.InterfaceMember e,
		EntityInfo.Entity a, string b, EntityInfo.Entity[] c, ParseContext h)
	{
		GlobalServices = f;
		m_vTextView = d;
		m_Position = g;
		MethodRef = e;
		Class = a;
		MethodName = b;
		OverridableMethods = c;
		Project = h;
	}

	public ApplyResult CreateSmartTags(CompletionContext context, EditContext oldLine, out ApplyOutcome newLine)
	{
		// A default result means the tracked range survived the edit, so the position is moved to
		// follow the text; an edit inside it drops the tag, any other edit leaves it unchanged.
		EditApplier.RemapResult result = EditApplier.Remap(new ReferenceQuery(m_Position, m_Position + new TextOffset { Columns = MethodName.Length }), oldLine);
		if (result == default(EditApplier.RemapResult))
		{
			m_Position = EditApplier.Remap(m_Position, oldLine);
			// The refreshed span keeps the original width of MethodName.Length columns from the
			// remapped start.
			newLine = new ApplyOutcome { NewSpan = EditApplier.GetFlatSpan(m_Position, MethodName.Length, context) };
			return ApplyResult.Keep;
		}
		if (result == EditApplier.RemapResult.EditInside)
		{
			newLine = default(ApplyOutcome);
			return ApplyResult.Remove;
		}
		newLine = default(ApplyOutcome);
		return ApplyResult.Unaffected;
	}

	public bool IsSupported(TextPoint point)
	{
		// Both ends are accepted, so for a name of length 3 at column 4, a point at column 7 still
		// counts as on the tag.
		if (TextPoint.IsBefore(point, m_Position) || TextPoint.IsAfter(point, m_Position + new TextOffset { Columns = MethodName.Length }))
			return false;
		return true;
	}

	public bool IsEphemeral
	{
		get { return false; }
	}

	public System.Collections.Generic.IEnumerable<IUniversalSmartTagAction> Actions
	{
		// A new pair is built on each read: the false entry puts declarations in the class and
		// bodies in the implementation file, and the true entry writes inline bodies.
		get { return new IUniversalSmartTagAction[] { new ImplementAction(this, false), new ImplementAction(this, true) }; }
	}

	public void Dispose()
	{
	}

	internal void ImplementInterface(bool inline)
	{
		try
		{
			int character;
			// This local Class shadows the field of the same name, so everything below uses
			// freshly queried data that includes base-class links.
			EntityInfo Class = Project.QueryRdb(RdbKind.IncludeBaseClassDeclToDeclLinks, true);
			if (Class == null || Class.ClassLayout == null || Class.Relations == null || Class.e == null)
				throw new Exception("Cannot fetch entity range information block");

			SourceFileManager.SourceBuffer FileContents = Project.FileManager.GetFileContent(Project.FileName);
			if (FileContents == null)
				throw new Exception("Cannot fetch file contents for " + Project.FileName);

			int line;
			// The view position is turned into a character offset and then into a byte offset,
			// because the member lookup below compares entity positions against byte offsets.
			ErrorHandler.ThrowOnFailure(m_vTextView.GetNearestPosition(m_Position.Line, m_Position.Column, out character, out line));
			character = FileContents.ToByteOffset(character);

			//Locate method that included the caret.
			EntityInfo.u.InterfaceMember Method = FunctionalHelpers.e<EntityInfo.u.InterfaceMember>(Class.e.a, b => b.b == character, default(EntityInfo.u.InterfaceMember));
			if (Method.a == null)
				throw new Exception("Interface reference no longer exists");

			EntityInfo.LayoutInfo.ClassBounds bounds = Class.FindBoundsAt(character);
			if (!bounds.b())
				throw new Exception("Cannot locate class bounds");
			// The class end is mapped back into an index into Text, and it must land on '}'
			// because the new code is placed at the line holding that brace.
			int classEnd = FileContents.MapOffset(bounds.End);
			if (classEnd >= FileContents.Text.Length)
				throw new Exception("Cannot locate end of class");
			if (FileContents.Text[classEnd] != '}')
				throw new Exception("Class declaration does not end with '}'");
			
			EntityInfo.Entity cid = Class.p(bounds.Id);
			if (cid.Id == null)
				throw new Exception("Cannot determine full class name");

			//Find indentation of the closing brace
			int space = classEnd - 1, nonSpace = -1;
			while (space > 0 && FileContents.Text[space] != '\n')
			{
				if (FileContents.Text[space] != ' ' && FileContents.Text[space] != '\t')
				{
					if (nonSpace == -1)
						nonSpace = space;
				}
				space--;
			}
			if (nonSpace == -1)
				nonSpace = space + 1;

			//Construct intra-line indent to be applied to new code 
			string lineIndent = IndentationHelper.GetIndentation(FileContents.Text.Substring(space + 1));
			// When block contents are indented but braces are not, members sit one level deeper
			// than the brace, so one more indent level is added.
			if (Project.Engine.Settings.Formatting.Indentation.IndentBlockContents && !Project.Engine.Settings.Formatting.Indentation.IndentBraces)
				IndentationHelper.ApplyIndent(ref lineIndent, Project.IndentSize, Project.UseTabs);

			// Groups are keyed by parent id, while bases are keyed by the resolved bi.l, so
			// parents that resolve to the same value share one ImplementedType and load its data
			// only once.
			Dictionary<uint, MemberGroup> MethodGroups = new Dictionary<uint, MemberGroup>();
			Dictionary<string, ImplementedType> VirtualBases = new Dictionary<string, ImplementedType>();

			foreach(uint id in Method.a)
			{
				EntityInfo.EntityKindInfo ei;
				if (!Class.GetKinds().TryGetValue(id, out ei))
					continue;

				// Ids with no kind entry, a parent id of uint.MaxValue, an unnamed parent or an
				// unresolved base are skipped instead of failing the whole action.
				if (ei.ParentId == uint.MaxValue)
					continue;

				MemberGroup mg;
				if(!MethodGroups.TryGetValue(ei.ParentId, out mg))
				{
					EntityInfo.Entity Base = Class.p(ei.ParentId);
					if(Base.Id == null)
						continue;
					MethodSignature bi = Project.ResolveEntity(new EntityDetails.EntityDetailItem((int)ei.ParentId, 0), Base);
					if (bi.l == null)
						continue;

					ImplementedType vic;
					if(!VirtualBases.TryGetValue(bi.l, out vic))
						vic = VirtualBases[bi.l] = new ImplementedType(bi.l);
					mg = MethodGroups[ei.ParentId] = new MemberGroup(bi, vic);
				}

				EntityInfo.Entity derived = Class.p(id);
				if(derived.Id != null)
					mg.AddMember(derived);
			}

			List<SignatureTemplate> Functions = new List<SignatureTemplate>();
			foreach (MemberGroup MethodGroup in MethodGroups.Values)
			{
				MethodGroup.group.Load(Project.Unit, Project.FileManager);
				foreach (EntityInfo.Entity cls in MethodGroup.Members)
				{
					SignatureTemplate Function = MethodGroup.group.GetStub(cls);
					if (Function != null)
						Functions.Add(Function);
				}
			}

			// With no stubs, nothing is inserted and the tag stays in place.
			if (Functions.Count == 0)
			{
				MessageBox.Show("No unimplemented methods found", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			List<string> NewLines = new List<string>();
			List<string> NPPNewLines = new List<string>();

			foreach(SignatureTemplate f in Functions)
			{
				SignatureTemplate.IndentedWriter sb = f.Render(Project.Engine, f.IsMultiline, Project.IndentSize, Project.UseTabs, SignatureTemplate.RenderMode.Full, lineIndent);
				// The override keyword is appended right after the rendered signature, before
				// either the body or the terminating ';'.
				sb.Write(" ", "override");
				if (inline)
					InsertFunctionBodyBlock(sb);
				else
					sb.Write("", ";");
				NewLines.AddRange(sb.Finish());

				if (!inline)
				{
					// PrefixName changes f, so it has to run after the in-class declaration is
					// rendered; otherwise the declaration would carry the Class:: qualification as
					// well.
					f.PrefixName(cid.GetFullName() + "::");
					SignatureTemplate.IndentedWriter npp = f.Render(Project.Engine, f.IsMultiline, Project.IndentSize, Project.UseTabs, SignatureTemplate.RenderMode.Minimal, "");
					InsertFunctionBodyBlock(npp);
					NPPNewLines.AddRange(npp.Finish());
				}
			}
			
			int NewLinePos, Column;
			ErrorHandler.ThrowOnFailure(m_vTextView.GetLineAndColumn(nonSpace, out NewLinePos, out Column));

			EditApplier.InsertLines(Project.Engine, Project.FileName, NewLinePos, NewLines.ToArray(), Column);
			if (!inline)
			{
				string nppTarget = Project.GetImplementationFilePath(true);
				// Out-of-class bodies go to the implementation file path returned by
				// GetImplementationFilePath, rendered in minimal form with no base indent.
				EditApplier.InsertLines(Project.Engine, nppTarget, -1, NPPNewLines.ToArray(), 0);
			}
			Project.TagHost.RemoveDynamicTag(this);
		}
		catch(Exception ex)
		{
			// Every failure, including the checks thrown above, is reported here instead of
			// propagating to the smart tag host.
			CppEngine2.ReportException(ex, true);
		}
	}

	/// <summary>
	/// Emits an empty "{ }" body. Unless the function newline setting is Remove, the opening brace
	/// starts a new line; otherwise it follows the signature after a space.
	/// </summary>
	private void InsertFunctionBodyBlock(SignatureTemplate.IndentedWriter sb)
	{
		if(Project.Engine.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove)
			sb.NewLine();
		sb.Write(" ", "{");
		sb.NewLine();
		sb.Write(null, "}");
		sb.NewLine(); 
	}

	private class ImplementAction : IUniversalSmartTagAction
	{
		SmartTagImplementer m_Parent;
		bool m_bInline;

		public ImplementAction(SmartTagImplementer parent, bool inline)
		{
			m_Parent = parent; m_bInline = inline;
		}

		public void Invoke()
		{
			m_Parent.ImplementInterface(m_bInline);
		}

		public bool Enabled
		{
			get { return true; }
		}

		public string Text
		{
			get { return "Implement '" + m_Parent.MethodName + "'" + (m_bInline ? " inline" : ""); }
		}

		public Image Image
		{
			get { return CppLanguageService.Properties.Resources.bulb16; }
		}
	}

	/// <summary>
	/// Wraps one name that is used both as the key for FetchRdbDataBlock and as the path for
	/// GetFileContent, and maps entity ids found there back to their numeric keys.
	/// </summary>
	private class ImplementedType
	{
		public string TypeName;
		EntityInfo m_Info;
		SourceFileManager.SourceBuffer m_Contents;
		Dictionary<string, uint> m_IdsByName = new Dictionary<string, uint>();

		public ImplementedType(string typeName)
		{
			TypeName = typeName;
		}

		public override string ToString()
		{
			return TypeName;
		}

		public void Load(SourceFile file, SourceFileManager manager)
		{
			// Loading happens only on the first call, so groups that share this instance can each
			// call Load cheaply.
			if (m_Info == null)
			{
				m_Info = manager.FetchRdbDataBlock(file, TypeName, RdbKind.DeclarationRanges, true);
				m_Contents = manager.GetFileContent(TypeName);
				if (m_Info.Entities == null || m_Info.ClassLayout == null)
					throw new Exception("Cannot extract advanced RDB info for " + TypeName);
				foreach (KeyValuePair<uint, EntityInfo.Entity> entry in m_Info.Entities)
					m_IdsByName[entry.Value.Id] = entry.Key;
			}
		}

		/// <summary>
		/// Returns null when the entity is not in the loaded data or has no valid bounds; callers
		/// simply skip such members.
		/// </summary>
		public SignatureTemplate GetStub(EntityInfo.Entity entity)
		{
			uint id;
			if (!m_IdsByName.TryGetValue(entity.Id, out id))
				return null;
			EntityInfo.LayoutInfo.ClassBounds bounds;
			if (!m_Info.ClassLayout.Classes.TryGetValue(id, out bounds) || !bounds.b())
				return null;
			// The stub is parsed from the declaration's byte range, from bounds.Start up to bounds.End,
			// decoded as UTF-8 from the declaring file's contents.
			return SignatureTemplate.Parse(Encoding.UTF8.GetString(m_Contents.Utf8Bytes, bounds.Start, bounds.End - bounds.Start), new TextPoint(0, 0), EntityInfo.Entity.NormalizeName(entity.GetName()), false, false);
		}
	}

	/// <summary>
	/// Collects members that share one parent, paired with the shared ImplementedType used to build
	/// their stubs.
	/// </summary>
	private class MemberGroup
	{
		public readonly MethodSignature signature;
		bool m_bSorted;
		public readonly ImplementedType group;
		readonly List<EntityInfo.Entity> m_Members = new List<EntityInfo.Entity>();

		public MemberGroup(MethodSignature signature, ImplementedType group)
		{
			this.signature = signature;
			this.group = group;
		}

		public void AddMember(EntityInfo.Entity member)
		{
			m_Members.Add(member);
			m_bSorted = false;
		}

		public IEnumerable<EntityInfo.Entity> Members
		{
			get
			{
				// Sorting is lazy: AddMember clears the flag, and the next read orders the members
				// by full name, so stubs within a group come out alphabetically.
				if (!m_bSorted)
					m_Members.Sort((x, y) => x.GetFullName().CompareTo(y.GetFullName()));
				m_bSorted = true;
				return m_Members;
			}
		}

		public override string ToString()
		{
			return signature.k();
		}
	}
}
