/*
 * Offers "create implementation" actions for a function declaration that has no definition yet.
 * TryCreate screens a navigation target: it must be a call kind and have no implementation, a ';'
 * must follow it before any brace, and its signature must parse with a name element.
 * CreateSmartTags keeps the stored positions in step with edits and drops the tag when an edit
 * touches its bounds or breaks the signature. Implement re-reads the declaration through the
 * definitions database, qualifies names, renders a definition with an empty body and inserts it
 * into the implementation file before marking the entity implemented and removing the tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

class ImplementationSmartTag : ISmartTagFactory, ISmartTagSource, IUniversalSmartTag, IDisposable
{
	/// <summary>
	/// _Span runs from the declaration's first character to just past its last token;
	/// _DeclarationEnd is the end of the ';' after it; _NameLocation is where the function name
	/// starts. CreateSmartTags remaps all three after each edit.
	/// </summary>
	ReferenceQuery _Span;
	private TextPoint _DeclarationEnd, _NameLocation;
	private EntityInfo.Entity _entity;
	private IVsTextView _View;
	private CompletionContext _LexerSet;
	private ParseContext _Query;
	private string _EntityName;
	private ImplementationKind _mode;

	private enum ImplementationKind
	{
		Plain,
		Parameterized,
		Constructor,
		Extended
	}

	private ImplementationSmartTag(ReferenceQuery span, TextPoint declarationEnd, TextPoint nameLocation, EntityInfo.Entity entity, IVsTextView txtView, CompletionContext lexer, ParseContext query, string entityName, ImplementationKind mode)
	{
		_Span = span;
		_DeclarationEnd = declarationEnd;
		_entity = entity;
		_View = txtView;
		_LexerSet = lexer;
		_Query = query;
		_EntityName = entityName;
		_NameLocation = nameLocation;
		_mode = mode;
	}

	public static ISmartTagFactory TryCreate(ParseContext context, NavigationBarController.NavigationTarget target, IVsTextView txtView, CompletionContext lexer, TextPoint position, out FlatSpan nameSpan)
	{
		try
		{
			// Assigned first so every early return leaves an empty span.
			nameSpan = new FlatSpan();

			if (!CallHierarchyTreeView.IsCallKind(target.scopeItem.Kind))
				return null;

			// The end is widened to cover the whole last token; a token whose End is below Start
			// means none was found. Example: a token spanning columns 10 to 14 moves the end
			// column to 15.
			TextPoint declarationEnd = target.view.OffsetToPosition(target.scopeItem.EndOffset);
			TokenSpan lastToken = lexer.GetTokenAt(declarationEnd.Line, declarationEnd.Column + 1);
			if (lastToken.End < lastToken.Start)
				return null;

			declarationEnd.Column = lastToken.End + 1;

			ReferenceQuery _span = new ReferenceQuery(target.view.OffsetToPosition(target.scopeItem.StartOffset), declarationEnd);
			if (!context.Implementations.CanImplement(_span))
				return null;
			if (context.Implementations.HasImplementation(target.leafSet.Id))
				return null;

			string symbolInfoBlock;
			if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(txtView.GetTextStream(_span.Start.Line, _span.Start.Column, _span.End.Line, _span.End.Column, out symbolInfoBlock)))
				return null;

			TextPoint typeStartMarker = TextPoint.Invalid;
			// Scanning forward from the declaration's end, a '{' or '}' before any ';' means this
			// is not a bare declaration, and the first ';' marks where the tag ends. No ';' leaves
			// the marker invalid and no tag is made.
			using (PreprocessorHelper.LineTokenizer parser = new PreprocessorHelper.LineTokenizer(context, null, declarationEnd.Line, declarationEnd.Column, lexer))
			{
				foreach (PreprocessorHelper.TokenLocation token in parser.EnumerateTokens(true, declarationEnd.Column, -1, false))
				{
					string text = parser.GetTokenText(token);
					if (text == "{" || text == "}")
						return null;
					if (text == ";")
					{
						typeStartMarker = token.End;
						break;
					}
				}
			}

			if (!typeStartMarker.IsValid)
				return null;

			// A leading '~' is removed so the signature parser looks for the plain name, and is
			// remembered to choose the mode.
			string lookupName = EntityInfo.Entity.NormalizeName(target.leafSet.GetName());

			bool prefixNeedsToBeRemoved = false;
			if (lookupName.StartsWith("~"))
			{
				prefixNeedsToBeRemoved = true;
				lookupName = lookupName.Substring(1);
			}

			SignatureTemplate signature = SignatureTemplate.Parse(symbolInfoBlock, _span.Start, lookupName, true, true);
			if (signature == null || signature.Elements == null)
				return null;

			SignatureTemplate.NameElement nameElement = signature.Elements.OfType<SignatureTemplate.NameElement>().FirstOrDefault();
			if (nameElement == null || !nameElement.Location.IsValid)
				return null;

			ImplementationKind mode;
			// Constructor-kind targets get Constructor, or Extended when the name had the '~'
			// prefix; other calls get Parameterized when the signature has several parameters,
			// else Plain.
			if (target.scopeItem.Kind == SymbolKind.Constructor)
				mode = prefixNeedsToBeRemoved ? ImplementationKind.Extended : ImplementationKind.Constructor;
			else
				mode = signature.HasMultipleParameters ? ImplementationKind.Parameterized : ImplementationKind.Plain;

			// The visible span runs from the function name to the end of the ';', and that ';' end
			// is stored as the declaration end.
			nameSpan = EditApplier.CreateFlatSpan(nameElement.Location, typeStartMarker, lexer);
			return new ImplementationSmartTag(_span, typeStartMarker, nameElement.Location, target.leafSet, txtView, lexer, context, nameElement.Name, mode);
		}
		catch
		{
			// Any exception while screening yields no tag and an empty span.
			nameSpan = new FlatSpan();
			return null;
		}
	}

	/// <summary>
	/// Remaps against the range from the declaration start to the ';' end. Edits after it leave the
	/// tag alone; edits before it shift all three stored points; edits inside keep it only if the
	/// signature still parses. Every other case removes the tag.
	/// </summary>
	public ApplyResult CreateSmartTags(CompletionContext context, EditContext edit, out ApplyOutcome outcome)
	{
		switch (EditApplier.Remap(new ReferenceQuery(_Span.Start, _DeclarationEnd), edit))
		{
			case EditApplier.RemapResult.EditAfter:
				outcome = default(ApplyOutcome);
				return ApplyResult.Unaffected;
			case EditApplier.RemapResult.EditBefore:
				_Span = new ReferenceQuery(EditApplier.Remap(_Span.Start, edit), EditApplier.Remap(_Span.End, edit));
				_DeclarationEnd = EditApplier.Remap(_DeclarationEnd, edit);
				_NameLocation = EditApplier.Remap(_NameLocation, edit);
				outcome = new ApplyOutcome { NewSpan = EditApplier.CreateFlatSpan(_NameLocation, _DeclarationEnd, context) };
				return ApplyResult.Keep;
			case EditApplier.RemapResult.EditInside:
				// The edit must not cover the declaration's first character, the character before
				// its end, or the character before the ';' end. The reparse only checks that the
				// text still parses; its result is not kept.
				if (!edit.Range.Contains(_Span.Start) &&
					!edit.Range.Contains(_Span.End + new TextOffset { Columns = -1 }) &&
					!edit.Range.Contains(_DeclarationEnd + new TextOffset { Columns = -1 }))
				{
					_Span = new ReferenceQuery(EditApplier.Remap(_Span.Start, edit), EditApplier.Remap(_Span.End, edit));
					_DeclarationEnd = EditApplier.Remap(_DeclarationEnd, edit);
					_NameLocation = EditApplier.Remap(_NameLocation, edit);

					string text;
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(_View.GetTextStream(_Span.Start.Line, _Span.Start.Column, _DeclarationEnd.Line, _DeclarationEnd.Column, out text)))
					{
						SignatureTemplate parser = SignatureTemplate.Parse(text, _Span.Start, _EntityName, true, true);
						if (parser != null && parser.Elements != null)
						{
							outcome = new ApplyOutcome { NewSpan = EditApplier.CreateFlatSpan(_NameLocation, _DeclarationEnd, context) };
							return ApplyResult.Keep;
						}
					}
				}
				break;
		}

		outcome = default(ApplyOutcome);
		return ApplyResult.Remove;
	}

	public bool IsSupported(TextPoint p)
	{
		// Both ends are inclusive.
		if (TextPoint.IsBefore(p, _Span.Start) || TextPoint.IsAfter(p, _DeclarationEnd))
			return false;
		return true;
	}

	public bool IsEphemeral
	{
		get { return false; }
	}

	#region IUniversalSmartTag Members

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			// Parameterized offers one-per-line and single-line layouts; Constructor offers a
			// plain body and one with base-class initializers, both one argument per line; Plain
			// and Extended share one single-line action.
			switch (_mode)
			{
				case ImplementationKind.Parameterized:
					return new IUniversalSmartTagAction[] { new ImplementationAction(this, true) { Text = "Create implementation for '" + _EntityName + "' (one argument per line)" },
															new ImplementationAction(this, false) { Text = "Create implementation for '" + _EntityName + "' (all arguments on one line)" } };
				case ImplementationKind.Constructor:
					return new IUniversalSmartTagAction[] { new ImplementationAction(this, true) { Text = "Create implementation for '" + _EntityName + "'" },
															new ImplementationAction(this, true, true) { Text = "Create implementation and initialization list for '" + _EntityName + "'" } };
				default:
					return new IUniversalSmartTagAction[] { new ImplementationAction(this, false) { Text = "Create implementation for '" + _EntityName + "'" } };
			}
		}
	}

	public void Dispose()
	{
	}

	#endregion

	/// <summary>
	/// Works from the current file rather than the tag's stored text: it finds the entity under the
	/// tag's start, re-reads and parses its declaration, qualifies names, renders a definition and
	/// inserts it. Any failure is logged and reported, and the steps after it are skipped.
	/// </summary>
	internal void Implement(bool argsOnPerLineMode, bool initializationList)
	{
		try
		{
			EntityInfo sourceEntityRange = _Query.QueryRdb(RdbKind.Definitions, true);
			if (sourceEntityRange == null || sourceEntityRange.ClassLayout == null || sourceEntityRange.Relations == null)
				throw new Exception("Cannot fetch entity range information block");

			SourceFileManager.SourceBuffer sourceFile = _Query.FileManager.GetFileContent(_Query.FileName);
			if (sourceFile == null)
				throw new Exception("Cannot fetch file contents for " + _Query.FileName);

			int clickedOffset, dummy;
			// The tag's start becomes a buffer offset and then a byte offset before FindBoundsAt;
			// bounds with equal start and end mean no entity was found there.
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.GetNearestPosition(_Span.Start.Line, _Span.Start.Column, out clickedOffset, out dummy));
			clickedOffset = sourceFile.ToByteOffset(clickedOffset);

			var bounds = sourceEntityRange.FindBoundsAt(clickedOffset);
			if (bounds.End == bounds.Start)
				throw new Exception("The specified entity no longer exists in the source file");

			EntityInfo.EntityKindInfo entityRangeLeaf;
			sourceEntityRange.GetKinds().TryGetValue(bounds.Id, out entityRangeLeaf);
			if (!CallHierarchyTreeView.IsCallKind(entityRangeLeaf.Kind))
				throw new Exception("The specified entity is not a function/method");

			EntityInfo.Entity _internalName;
			if (!sourceEntityRange.Entities.TryGetValue(bounds.Id, out _internalName))
				throw new Exception("Cannot determine entity name");

			// The entity bounds go back through MapOffset before GetLineAndColumn turns them into
			// line and column.
			int bodyStartOffset = sourceFile.MapOffset(bounds.Start);
			int bodyEndOffset = sourceFile.MapOffset(bounds.End);

			int startLine, startIndex;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.GetLineAndColumn(bodyStartOffset, out startLine, out startIndex));

			int endLine, endIndex;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.GetLineAndColumn(bodyEndOffset, out endLine, out endIndex));

			// Same last-token widening as TryCreate, so the parsed text includes the final token.
			TokenSpan tok = _LexerSet.GetTokenAt(endLine, endIndex + 1);
			if (tok.End < tok.Start)
				throw new Exception("Cannot extract the size of last expression token");

			endIndex = tok.End + 1;

			string textStream;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.GetTextStream(startLine, startIndex, endLine, endIndex, out textStream));

			string sourceEntityName = EntityInfo.Entity.NormalizeName(_internalName.GetName());
			if (sourceEntityName.StartsWith("~"))
				sourceEntityName = sourceEntityName.Substring(1);

			SignatureTemplate parser = SignatureTemplate.Parse(textStream, new TextPoint(startLine, startIndex), sourceEntityName, true, true);
			if (parser == null || parser.Elements == null)
				throw new Exception("Cannot parse entity declaration");

			string initp = _Query.GetImplementationFilePath(true);
			// The rendered definition uses the entity's full name in place of its short name.
			parser.ReplaceName(EntityInfo.Entity.NormalizeName(_internalName.GetFullName()));

			// Nested type names are qualified when lookup is unambiguous. Example: a reference
			// token 'Node' whose only type match shows as 'List::Node' finds '::' at index 4, the
			// text from index 6 equals 'Node', so the token becomes 'List::Node'. Failures here
			// are only logged, and rendering goes on.
			try
			{
				foreach (SignatureTemplate.SignatureElement element in parser.Elements)
				{
					SignatureTemplate.TypeToken typeToken = element as SignatureTemplate.TypeToken;
					if (typeToken == null || !typeToken.IsReference)
						continue;

					TextPoint location = typeToken.Location;
					if (_Query.GetSymbolAt(location).Kind != SymbolKind.Type)
						continue;

					SourceFileManager.SymbolEntry[] symbols = _Query.FindSymbolsAt(location, CompletionMode.TokenKind.Identifier, null, true, ScanMode.Full, ScanOptions.None, true, ParseContext.SymbolLookupMode.Normal);
					if (symbols != null && symbols.Length == 1 && symbols[0].Info.Declaration != null && symbols[0].Info.Kind == SymbolKind.Type)
					{
						string qualifiedName = symbols[0].DisplayName;
						int separator = qualifiedName.LastIndexOf("::");
						if (separator != -1 && qualifiedName.Substring(separator + 2) == typeToken.Text)
							typeToken.Text = qualifiedName;
					}
				}
			}
			catch (Exception ex)
			{
				_Query.Logger.LogException(ex, "while trying to resolve nested type names");
			}

			SignatureTemplate.IndentedWriter injectedDecl = parser.Render(_Query.Engine, argsOnPerLineMode, _Query.IndentSize, _Query.UseTabs, SignatureTemplate.RenderMode.Minimal, "");

			// An initializer list is written only when requested, the entity is a constructor and
			// ParentId is not uint.MaxValue. Each base class of the parent adds 'Name()', after
			// ':' for the first and ',' for the rest.
			if (initializationList && entityRangeLeaf.Kind == SymbolKind.Constructor && entityRangeLeaf.ParentId != uint.MaxValue)
			{
				bool first = true;
				// When style is true the separator ends the current line and the base name starts
				// the next; otherwise each new line starts with the separator followed by the
				// name.
				bool style = _Query.Engine.Settings.Formatting.NewLines.MemberInitializers == (CppEngine.Statements.StatementFormattingSettings.MemberInitializerLayout)3;
				injectedDecl.IncreaseIndent();

				if (sourceEntityRange.Relations.Entries.TryGetValue(entityRangeLeaf.ParentId, out var baseClasses) && baseClasses.Items != null)
				{
					foreach (var b in baseClasses.Items)
					{
						if (b.Kind == SymbolKind.BaseClass && sourceEntityRange.Entities.TryGetValue(b.Id, out EntityInfo.Entity name))
						{
							string nm = name.GetName();
							if (!style)
								injectedDecl.NewLine();
							if (first)
								injectedDecl.Write(style ? "" : " ", ":");
							else
								injectedDecl.Write(style ? "" : " ", ",");
							first = false;
							if (style)
								injectedDecl.NewLine();

							injectedDecl.Write(" ", nm + "()");
						}
					}
				}

				injectedDecl.DecreaseIndent();
			}

			// For any Functions setting other than value 1, the opening brace goes on its own
			// line; the body is an empty brace pair.
			if (_Query.Engine.Settings.Formatting.NewLines.Functions != (CppEngine.Statements.StatementFormattingSettings.NewLineMode)1)
				injectedDecl.NewLine();

			injectedDecl.Write(" ", "{");
			injectedDecl.NewLine();
			injectedDecl.Write(null, "}");
			EditApplier.InsertLines(_Query.Engine, initp, -1, injectedDecl.Finish(), 0);
			// Marking and tag removal happen only after the insertion succeeded.
			_Query.Implementations.MarkImplemented(_internalName);
			_Query.TagHost.RemoveDynamicTag(this);
		}
		catch (Exception ex)
		{
			_Query.Logger.LogException(ex, "while trying to create implementation for '" + _EntityName + "'");
			CppEngine2.ReportException(ex, false);
		}
	}

	class ImplementationAction : IUniversalSmartTagAction
	{
		ImplementationSmartTag tag;
		bool m_ArgsOnOnePerLineMode;
		bool m_initializationList;

		public ImplementationAction(ImplementationSmartTag tag, bool args1PerLine, bool init_list = false)
		{
			this.tag = tag;
			m_ArgsOnOnePerLineMode = args1PerLine;
			m_initializationList = init_list;
		}

		public void Invoke()
		{
			tag.Implement(m_ArgsOnOnePerLineMode, m_initializationList);
		}

		public bool Enabled => true;
		public string Text { get; internal set; }
		public System.Drawing.Image Image => CppLanguageService.Properties.Resources.bulb16;
	}
}
