/*
 * Presents one C++ completion result as a Visual Studio completion list: an optional leading row
 * of smart suggestions built from the request mode, followed by the symbols of a CompletionSet.
 * Every per-index member first checks whether the index falls in the special rows and otherwise
 * subtracts their count to reach the symbol array, so the two ranges must stay in that order.
 * Symbol glyphs are folded into a small set of kinds whose labels and icons come from attributes
 * on a private enum, read once by reflection. Committing an item inserts its text, may start a
 * snippet expansion, and may add an opening bracket after functions and templates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using CppLanguageService.Properties;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using System.Drawing;

internal class CppCompletionSet : CompletionListBase
{
	/// <summary>
	/// Parsed completion result; its Symbols array is addressed by list index minus the number of
	/// special rows.
	/// </summary>
	CompletionSet m_Completion;
	public readonly bool IsObjectMember;
	readonly CompletionMode m_Mode;
	/// <summary>
	/// Extra rows placed ahead of the symbols; empty unless the constructor's mode adds one, so
	/// with no special rows list index equals symbol index.
	/// </summary>
	string[] m_SpecialItems;
	public readonly DateTime Timestamp;
	/// <summary>
	/// Snippet table keyed by symbol name; may be null, in which case neither tooltips nor commits
	/// treat any item as a snippet.
	/// </summary>
	Dictionary<string, VsExpansion> m_Expansions;
	CompletionContext m_Context;
	readonly bool m_EnableCodeCompletion;
	/// <summary>
	/// Indexed by the numeric value of CompletionKind and built once, before any instance exists.
	/// </summary>
	static readonly CompletionKindAttribute[] s_KindInformation = LoadKindInformation();

	/// <summary>
	/// Label and icon for one completion kind, attached to the enum members below.
	/// </summary>
	private class CompletionKindAttribute : System.Attribute
	{
		public readonly string Text;
		public readonly ImageList2 Glyph;

		public CompletionKindAttribute(string text, ImageList2 glyph)
		{
			Text = text;
			Glyph = glyph;
		}
	}

	private enum CompletionKind
	{
		[CompletionKindAttribute("smart suggestions", ImageList2.Keyword)]
		SmartSuggestions = 0,
		[CompletionKindAttribute("fields", ImageList2.Field)]
		Fields,
		[CompletionKindAttribute("classes", ImageList2.Class)]
		Classes,
		[CompletionKindAttribute("methods", ImageList2.Method)]
		Methods,
		[CompletionKindAttribute("preprocessor macros", ImageList2.Macro)]
		PreprocessorMacros,
		[CompletionKindAttribute("built-ins", ImageList2.Keyword)]
		BuiltIns,
		[CompletionKindAttribute("variables", ImageList2.Variable)]
		Variables,
		[CompletionKindAttribute("typedefs", ImageList2.Typedef)]
		Typedefs,
		[CompletionKindAttribute("enums", ImageList2.Enum)]
		Enums,
		[CompletionKindAttribute("enum values", ImageList2.EnumValue)]
		EnumValues,
		[CompletionKindAttribute("templates", ImageList2.Template)]
		Templates,
		/// <summary>
		/// Carries no attribute, so kind lookups for it return null.
		/// </summary>
		Unspecified,
	}

	public enum CompletionMode
	{
		Default = 0,
		Constructor = 1,
		Call = 2,
		Definition = 3,
	}

	/// <summary>
	/// Returns null for values outside the table, including Unspecified and any negative cast.
	/// </summary>
	static CompletionKindAttribute GetKindInfo(CompletionKind kind)
	{
		int pos = (int)kind;
		if (pos < 0 || pos >= s_KindInformation.Length)
			return null;

		return s_KindInformation[pos];
	}

	static CompletionKindAttribute[] LoadKindInformation()
	{
		// Sized for the eleven attributed kinds, values 0 through 10; a member whose value falls
		// past the end is skipped by the bounds check below.
		CompletionKindAttribute[] values = new CompletionKindAttribute[11];

		// - Get information about this enumeration type
		System.Reflection.FieldInfo[] fields = typeof(CompletionKind).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

		foreach (System.Reflection.FieldInfo fi in fields)
		{
			CompletionKind val = (CompletionKind)fi.GetValue(null);
			object[] rawAttributes = fi.GetCustomAttributes(typeof(CompletionKindAttribute), false);
			// Only the first matching attribute is used; members without one leave their slot
			// null.
			if (rawAttributes != null && rawAttributes.Length >= 1 && rawAttributes[0] is CompletionKindAttribute)
			{
				int pos = (int)val;
				if (pos < values.Length)
					values[pos] = rawAttributes[0] as CompletionKindAttribute;
			}
		}

		return values;
	}

	/// <summary>
	/// The kind value doubles as a bit position, as used by GetKindMask.
	/// </summary>
	protected override int GetFlagBit(int index)
	{
		return (int)GetGlyphKind(index);
	}

	/// <summary>
	/// Maps a list index to a kind: special rows are smart suggestions, otherwise the symbol's
	/// glyph decides, with operators grouped under methods and both template glyphs under
	/// templates.
	/// </summary>
	CompletionKind GetGlyphKind(int index)
	{
		if (index < m_SpecialItems.Length)
			return CompletionKind.SmartSuggestions;

		CompletionSet.Symbol item = m_Completion.Symbols[index - m_SpecialItems.Length];
		switch (item.Glyph)
		{
		case SymbolGlyph.Class:
			return CompletionKind.Classes;
		case SymbolGlyph.Enum:
			return CompletionKind.Enums;
		case SymbolGlyph.Field:
			return CompletionKind.Fields;
		case SymbolGlyph.EnumValue:
			return CompletionKind.EnumValues;
		case SymbolGlyph.Method:
		case SymbolGlyph.Operator:
			return CompletionKind.Methods;
		case SymbolGlyph.Variable:
			return CompletionKind.Variables;
		case SymbolGlyph.Typedef:
			return CompletionKind.Typedefs;
		case SymbolGlyph.Macro:
			return CompletionKind.PreprocessorMacros;
		case SymbolGlyph.Keyword:
			return CompletionKind.BuiltIns;

		case SymbolGlyph.TemplateFunction:
		case SymbolGlyph.TemplateClass:
			return CompletionKind.Templates;
		}

		// Any glyph not listed above falls back to variables.
		return CompletionKind.Variables;
	}

	internal ParseContext Session
	{
		get { return Host; }
	}

	/// <summary>
	/// Builds the special row from the mode: Call on a request named foo gives "foo(", Constructor
	/// gives "new foo(" or, with only an alternate name, "foo(", and Definition gives "defined";
	/// Default, or a mode with no usable name, leaves no special rows.
	/// </summary>
	public CppCompletionSet(ParseContext serv, CompletionSet completion, int iStartLine, int iStartIndex, CompletionMode mode, DateTime lastParseTime, Dictionary<string, VsExpansion> expansions, CompletionContext context, bool enableCodeCompletion)
		: base(serv, iStartLine, iStartIndex)
	{
		m_Completion = completion;
		m_Mode = mode;
		m_SpecialItems = new string[0];
		m_Expansions = expansions;
		m_Context = context;
		m_EnableCodeCompletion = enableCodeCompletion;
		Timestamp = lastParseTime;
		// The text buffer is enabled only when the result carries completion flags and the host
		// major version is below 10.
		if (m_Completion.CompletionFlags != null && serv.Engine.VsMajorVersion < 10)
			EnableTextBuffer();

		IsObjectMember = completion.Request.IsObjectMember();

		switch (mode)
		{
			case CompletionMode.Call:
				if (!string.IsNullOrEmpty(completion.Request.Name))
					m_SpecialItems = new string[] { completion.Request.Name + "(" };
				break;
			case CompletionMode.Constructor:
				if (!string.IsNullOrEmpty(completion.Request.Name))
					m_SpecialItems = new string[] { "new " + completion.Request.Name + "(" };
				else if (!string.IsNullOrEmpty(completion.Request.AlternateName))
					m_SpecialItems = new string[] { completion.Request.AlternateName + "(" };
				break;
			case CompletionMode.Definition:
				m_SpecialItems = new string[] { "defined" };
				break;
		}
	}

	public override int ItemCount
	{
		get
		{
			// Special rows count toward the total, so a Call list with 20 symbols reports 21
			// items.
			return m_Completion.GetSymbolCount() + m_SpecialItems.Length;
		}
	}

	/// <summary>
	/// Returns null with all outputs null when declaration tips are disabled or the row is a
	/// special one.
	/// </summary>
	public override string GetCompletionEntry(int index, bool quickInfo, out string hoverText, out string hyperlink, out EventHandler onNavigateLink)
	{
		if (!Host.Engine.Settings.CodeCompletion.EnableDeclarationTips)
		{
			hoverText = null;
			hyperlink = null;
			onNavigateLink = null;
			return null;
		}

		if (index < m_SpecialItems.Length)
		{
			hoverText = null;
			hyperlink = null;
			onNavigateLink = null;
			return null;
		}

		index -= m_SpecialItems.Length;
		string expName = m_Completion.GetSymbolName(index);
		VsExpansion exp;
		// A symbol whose name matches a snippet shows the snippet tooltip instead of a
		// declaration.
		if(m_Expansions != null && m_Expansions.TryGetValue(expName, out exp))
		{
			hoverText = null;
			hyperlink = null;
			onNavigateLink = null;
			return Host.Engine.FormatSnippetTooltip(exp);
		}

		using (Host.Logger.BeginOperation("Building declaration description for {0}", expName))
		{
			SourceLocation declaration;
			// The description is generated from the symbol index within the result, not the list
			// index.
			string tip = Host.GenerateSymbolDescription(ImageOffset, DisplayFlags, m_Mode == CompletionMode.Constructor, m_Completion, index, quickInfo, out declaration);
			if (Host.Logger.IsEnabled)
			{
				if (string.IsNullOrEmpty(tip))
					Host.Logger.InfoFormat("Description for {0}: empty", expName);
				else
					Host.Logger.InfoFormat("Description for {0}: {1} characters, {2} lines", expName, tip.Length, tip.Split('\n').Length);
			}

			hoverText = "Declared: ";
			hyperlink = StringHelper.FormatSourceLink(declaration);
			// The handler captures the declaration location, so following the link navigates to
			// it.
			onNavigateLink = new EventHandler(delegate(object sender2, EventArgs e2)
			{
				Host.Engine.NavigateTo(declaration.File, declaration.Line, declaration.Column);
			});

			return tip;
		}
	}

	/// <summary>
	/// Special rows use the bulb image and snippets the snippet image; other symbols combine the
	/// kind's glyph with an access overlay.
	/// </summary>
	public override int GetItemImageIndex(int index)
	{
		if (index < m_SpecialItems.Length)
			return Host.Engine.GetImageIndex(CppEngine2.ImageIndex.Bulb);

		index -= m_SpecialItems.Length;
		if ((m_Completion.Symbols[index].Flags & CompletionItemFlags.Snippet) == CompletionItemFlags.Snippet)
			return Host.Engine.GetImageIndex(CppEngine2.ImageIndex.Snippet);
		SymbolAccess access = m_Completion.Symbols[index].Access;
		AccessOverlay overlay;
		switch (access)
		{
			case SymbolAccess.Private:
				overlay = AccessOverlay.Private;
				break;
			case SymbolAccess.Protected:
				overlay = AccessOverlay.Protected;
				break;
			case SymbolAccess.Public:
			// Any access other than private or protected is shown as public.
			default:
				overlay = AccessOverlay.Public;
				break;
		}

		// The special-row count is added back because GetGlyphKind expects a list index.
		CompletionKind kind = GetGlyphKind(index + m_SpecialItems.Length);
		ImageList2 glyph = ImageList2.Variable;
		CompletionKindAttribute info = GetKindInfo(kind);
		if (info != null)
			glyph = info.Glyph;
		// Each glyph owns six consecutive image slots and the overlay picks one, so glyph value g
		// with overlay o gives index g*6+o.
		return (int)glyph * 6 + (int)overlay;
	}

	/// <summary>
	/// Reports the base image slot and label for a kind value, or -1 and null for values without an
	/// attribute such as Unspecified.
	/// </summary>
	public static void GetKindDetails(int value, out int attributes, out string name)
	{
		CompletionKind kind = (CompletionKind)value;
		CompletionKindAttribute info = GetKindInfo(kind);
		if (info == null)
		{
			attributes = -1;
			name = null;
		}
		else
		{
			// Multiplied by six to match the slot layout of GetItemImageIndex, without an overlay.
			attributes = ((int)info.Glyph) * 6;
			name = info.Text;
		}
	}

	/// <summary>
	/// Index -1 yields an empty key; special rows drop their trailing bracket, so "foo(" sorts and
	/// displays as "foo".
	/// </summary>
	public override string GetItemSortKey(int index)
	{
		if (index == -1)
			return "";

		if (index < m_SpecialItems.Length)
			return m_SpecialItems[index].TrimEnd('(');

		index -= m_SpecialItems.Length;
		return m_Completion.GetSymbolName(index);
	}

	/// <summary>
	/// Counts leading underscores directly in the shared character buffer at the symbol's offset,
	/// stopping at the symbol length; "__init" gives 2.
	/// </summary>
	protected override int GetUnderscoreCount(int index)
	{
		if (index < m_SpecialItems.Length)
			return base.GetUnderscoreCount(index);

		CompletionSet.Symbol symbol = m_Completion.Symbols[index - m_SpecialItems.Length];
		int n;
		for (n = 0; n < symbol.Length; n++)
		{
			if (m_Completion.Buffer[symbol.Offset + n] != '_')
				break;
		}
		return n;
	}

	public override string GetItemDescription(int index)
	{
		return GetItemSortKey(index);
	}

	public override int GetTextLength(int index)
	{
		if (index < m_SpecialItems.Length)
			return base.GetTextLength(index);

		return m_Completion.Symbols[index - m_SpecialItems.Length].Length;
	}

	/// <summary>
	/// NotKeyword always wins; otherwise member access treats items lacking VarNextWord as
	/// inherited, and other contexts treat Keyword items as inherited.
	/// </summary>
	public override bool IsInherited(int index)
	{
		if (index < m_SpecialItems.Length)
			return false;

		index -= m_SpecialItems.Length;
		if ((m_Completion.Symbols[index].Flags & CompletionItemFlags.NotKeyword) != 0)
			return false;
		else if (IsObjectMember)
			return (m_Completion.Symbols[index].Flags & CompletionItemFlags.VarNextWord) == 0;
		else
			return (m_Completion.Symbols[index].Flags & CompletionItemFlags.Keyword) != 0;
	}

	/// <summary>
	/// Variables and macros are excluded; special rows never are.
	/// </summary>
	public override bool IsExcluded(int index)
	{
		if (index < m_SpecialItems.Length)
			return false;

		index -= m_SpecialItems.Length;
		return m_Completion.Symbols[index].Type == SymbolType.Variable || (m_Completion.Symbols[index].Flags & CompletionItemFlags.IsMacro) != 0;
	}

	/// <summary>
	/// Sets one bit per kind present: symbols of kinds Fields (1) and Methods (3) give 0b1010, and
	/// any special row adds bit 0 for a value of 11.
	/// </summary>
	public int GetKindMask()
	{
		int mask = 0;

		for (int i = 0; i < m_Completion.Symbols.Length; i++)
			mask |= 1 << GetFlagBit(i + m_SpecialItems.Length);

		if (m_SpecialItems.Length != 0)
			mask |= 1 << ((int)CompletionKind.SmartSuggestions);

		return mask;
	}

	protected override bool ShouldShowAll
	{
		// Showing all entries applies only to member access and only when underscore filtering is
		// enabled.
		get { return IsObjectMember && Host.Engine.Settings.CodeCompletion.EnableUnderscoreFiltering; }
	}

	public override bool IsHidden
	{
		get { return Host.Engine.Settings.CodeCompletion.EnableSmartSuggestionUI; }
	}

	public override int DefaultIndex { get { return 11; } }

	bool NamespaceKeyword(string name)
	{
		return Host.Engine.IsListed(name);
	}

	/// <summary>
	/// Decides the committed text and inserts it, returning false only when a non-special index is
	/// out of range or the glyph argument is zero.
	/// </summary>
	public override bool ShouldCommitOnChar(IVsTextView v, string text, int index, int glyph, char triggerCommitChar, out string strToMemory)
	{
		char chToInsert = '\0';
		// Tab forces a nonzero glyph so a Tab commit is not rejected by the glyph check below.
		if (triggerCommitChar == '\t')
			glyph = 1;
		// Special rows commit without their bracket, which is typed afterwards as a character so
		// bracket handling runs.
		if (index >= 0 && index < m_SpecialItems.Length)
		{
			text = m_SpecialItems[index];
			if (text.EndsWith("("))
			{
				text = text.Substring(0, text.Length - 1);
				chToInsert = '(';
			}
		}
		else if (triggerCommitChar == '\t' || triggerCommitChar == '\r' || !NamespaceKeyword(text))
		{
			// Reached on Tab, Enter, or text not in the engine's list; listed text committed by
			// any other character keeps the typed text unchanged.
			index -= m_SpecialItems.Length;
			if (index < 0 || index > m_Completion.Symbols.Length || glyph == 0)
			{
				strToMemory = null;
				return false;
			}
			var info = m_Completion.Symbols[index];
			text = m_Completion.GetSymbolName(index);
			// Functions, function templates and operators get '(' when that setting is on;
			// otherwise template names get '<' unless '<' itself triggered the commit.
			if (info.Glyph == SymbolGlyph.Method || info.Glyph == SymbolGlyph.TemplateFunction || info.Glyph == SymbolGlyph.Operator)
			{
				if (Host.Engine.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
					chToInsert = '(';
			}
			else if (LanguageService.Settings.CodeCompletion.AutoInsertTemplateBrackets)
			{
				if (info.Glyph == SymbolGlyph.TemplateFunction || info.Glyph == SymbolGlyph.TemplateClass)
				{
					if (triggerCommitChar != '<')
						chToInsert = '<';
				}
			}
		}

		// The final argument is true only when code completion is enabled, the commit char is not
		// a space, and no bracket follows.
		TextPoint coords = InsertCompletion(v, text, m_EnableCodeCompletion, m_EnableCodeCompletion && triggerCommitChar != ' ' && chToInsert == '\0');
		strToMemory = text;

		// On Tab or Enter, a committed name found in the snippet table starts an expansion over
		// the inserted span, which ends at the caret column and begins text.Length columns
		// earlier.
		if ((triggerCommitChar == '\t' || triggerCommitChar == '\r') && m_Expansions != null)
		{
			VsExpansion exp;
			if(m_Expansions.TryGetValue(text, out exp))
			{
				m_Context.SetExpansion(exp, new TextSpan()
				{ 
					iStartLine = coords.Line, iEndLine = coords.Line, 
					iStartIndex = coords.Column - text.Length, iEndIndex = coords.Column
				});
				// Unless an extra Tab is required, one Tab is sent to expand the snippet at once;
				// bracket handling is then skipped.
				if (!Host.Engine.Settings.CodeCompletion.RequireExtraTabForSnippets)
					ExecuteCharacter(v, '\t');
				return true;
			}
		}

		try
		{
			if (chToInsert != '\0')
			{
				IVsTextLines bufInfo;
				ErrorHandler.ThrowOnFailure(v.GetBuffer(out bufInfo));
				int length;
				bufInfo.GetLengthOfLine(coords.Line, out length);
				string lineText;
				ErrorHandler.ThrowOnFailure(bufInfo.GetLineText(coords.Line, coords.Column, coords.Line, length, out lineText));

				// If the text after the insertion already starts with the bracket, or with a space
				// and the bracket, the caret just moves past it instead of typing a duplicate.
				if (lineText.Length >= 1 && lineText[0] == chToInsert)					
					v.SetCaretPos(coords.Line, coords.Column + 1);					
				else if (lineText.Length >= 2 && lineText[0] == ' ' && lineText[1] == chToInsert)					
					v.SetCaretPos(coords.Line, coords.Column + 2);					
				else
				{
					if (Host.Engine.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
						ExecuteCharacter(v, ' ');

					try
					{
						// Retrigger is held true while the bracket is typed and reset in finally
						// even if insertion throws.
						Host.Retrigger = true;

						ExecuteCharacter(v, chToInsert);
						Host.BlockTooltipsTemporarily(chToInsert);

						int caretPosStart, caretPosEnd;
						// For '<', a closing '>' is typed and the caret returned to the position
						// between the two.
						if (chToInsert == '<' && ErrorHandler.Succeeded(v.GetCaretPos(out caretPosStart, out caretPosEnd)))
						{
							ExecuteCharacter(v, '>');
							v.SetCaretPos(caretPosStart, caretPosEnd);
						}
					}
					finally
					{
						Host.Retrigger = false;
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Failures are logged and the commit still reports success, since the text is already
			// inserted.
			Host.Logger.LogException(ex, "while trying to suggest a function/method call");
		}

		return true;
	}

	/// <summary>
	/// Type-match icons: green for matching type, yellow for castable; none for special rows or
	/// when the setting is off.
	/// </summary>
	public override System.Drawing.Image GetImage(int index)
	{
		if (index < m_SpecialItems.Length)
			return null;

		if (Host.Engine.Settings.CodeCompletion.ShowTypeMatchingIcons)
		{
			CompletionItemFlags flags = m_Completion.Symbols[index - m_SpecialItems.Length].Flags;
			if ((flags & CompletionItemFlags.MatchingType) != 0)
				return Resources.green6;
			else if ((flags & CompletionItemFlags.Castable) != 0)
				return Resources.yellow6;
		}

		return null;
	}

	protected override int MaxGroup
	{
		get { return 2; }
	}

	/// <summary>
	/// Special rows and NotKeyword or MatchingType symbols form group 0, castable ones group 1, the
	/// rest group 2, matching MaxGroup.
	/// </summary>
	protected override int GetGroup(int index)
	{
		if (index < m_SpecialItems.Length)
			return 0;

		CompletionItemFlags flags = m_Completion.Symbols[index - m_SpecialItems.Length].Flags;
		if ((flags & (CompletionItemFlags.NotKeyword | CompletionItemFlags.MatchingType)) != 0)
			return 0;
		if ((flags & CompletionItemFlags.Castable) != 0)
			return 1;
		return 2;
	}

	/// <summary>
	/// Reads and writes the stored default type mask, so the choice carries over to later lists.
	/// </summary>
	public override int SelectedIndex
	{
		get
		{
			return Host.Engine.Settings.CodeCompletion.Preferences.DefaultTypeMask;
		}
		set
		{
			Host.Engine.Settings.CodeCompletion.Preferences.DefaultTypeMask = value;
		}
	}

	/// <summary>
	/// Maps a semantic symbol kind to a glyph; unlisted kinds return -1 cast to ImageList2.
	/// </summary>
	internal static ImageList2 MapGlyphKind(SymbolKind type)
	{
		switch (type)
		{
			case SymbolKind.EnumValue: return ImageList2.EnumValue;
			case SymbolKind.Field: return ImageList2.Field;
			case SymbolKind.TemplateParameter:
			case SymbolKind.TemplateNonTypeParameter:
				return ImageList2.Template;
			case SymbolKind.Method:
			case SymbolKind.StaticMethod:
			case SymbolKind.Function:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.VirtualMethod:
			case SymbolKind.Operator:
			case SymbolKind.ConversionOperator:
			case SymbolKind.Lambda:
			case SymbolKind.FunctionTemplate:
				return ImageList2.Method;
			case SymbolKind.Variable:
			case SymbolKind.Parameter:
			case SymbolKind.GlobalVariable:
			case SymbolKind.StaticField:
			case SymbolKind.LocalVariable:
				return ImageList2.Variable;
			case SymbolKind.Macro: return ImageList2.Macro;
			case SymbolKind.Namespace: return ImageList2.Namespace;
			case SymbolKind.Class:
			case SymbolKind.Struct:
				return ImageList2.Class;

			default:
				return (ImageList2)(-1);
		}
	}

	/// <summary>
	/// Commits at once when the typed text, or with no text the typed character, begins with a
	/// digit; otherwise defers to the base rule.
	/// </summary>
	public override bool? TryCommitItem(string text, int line, char ch)
	{
		if (!string.IsNullOrEmpty(text) && text[0] >= '0' && text[0] <= '9')
			return true;
		else if (string.IsNullOrEmpty(text) && ch >= '0' && ch <= '9')
			return true;
		else
			return base.TryCommitItem(text, line, ch);
	}

	/// <summary>
	/// For Android targets only, replaces a '.' just before the caret with "-&gt;" and increments
	/// DisplayFlags; a caret at column 0, any other character, or a failing call leaves the text
	/// alone.
	/// </summary>
	public override void ResetCompletion(IVsTextView view)
	{
		if (m_Completion.Request.TargetPlatform == ConfigType.Android)
		{
			try
			{
				int line, col;
				if (ErrorHandler.Failed(view.GetCaretPos(out line, out col)) || col < 1)
					return;

				string text;
				if (ErrorHandler.Failed(view.GetTextStream(line, col - 1, line, col, out text)) || text != ".")
					return;

				view.ReplaceTextOnLine(line, col - 1, 1, "->", 2);
				DisplayFlags++;
			}
			catch
			{
			}
		}
	}
}
