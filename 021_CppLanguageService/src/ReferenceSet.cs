using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The references a search found to one or more symbols (Variables), file by file, for a rename.
/// Preload reads each file's text to find the line, column and text of every reference; a
/// reference whose text is not the symbol's name (a use through a macro, say) counts as
/// unidentified and is not renamed.
/// </summary>
internal class ReferenceSet
{
	public readonly List<ReferencedEntity> Variables = new List<ReferencedEntity>();
	public readonly List<Reference> AllReferences = new List<Reference>();
	public int UnidentifiedReferenceCount;
	/// <summary>Set once the rename was applied (through the preview as well).</summary>
	public bool ChangesApplied;

	public class ReferencedEntity
	{
		public string Name;
		public string Text;
		public SymbolKind Kind;
		/// <summary>The references in each file, by file path.</summary>
		public readonly Dictionary<string, List<Reference>> References = new Dictionary<string, List<Reference>>(StringComparer.InvariantCultureIgnoreCase);
	}

	public class Reference
	{
		public ReferencedEntity Owner;
		public string File;
		/// <summary>The byte offset the engine gave.</summary>
		public int Offset;
		public bool IsDefinition;
		/// <summary>Found by Preload: the place in the file, the text there and the line's text.</summary>
		public int Line = -1;
		public int Column;
		public string FoundText;
		public string LineText;

		public bool IsIdentified
		{
			get { return FoundText != null && FoundText == Owner.Text; }
		}
	}

	/// <summary>
	/// Adds the places of a symbol (name: as shown; text: as written in code). A place given twice
	/// is kept once.
	/// </summary>
	public void AddReferences(string name, string text, SymbolKind kind, IEnumerable<SymbolUtilities.SeedSymbol> seeds, bool saveAllFiles)
	{
		ReferencedEntity entity = new ReferencedEntity { Name = name, Text = text, Kind = kind };
		if (seeds != null)
		{
			foreach (SymbolUtilities.SeedSymbol seed in seeds)
			{
				if (string.IsNullOrEmpty(seed.b))
					continue;
				List<Reference> inFile;
				if (!entity.References.TryGetValue(seed.b, out inFile))
					entity.References[seed.b] = inFile = new List<Reference>();
				if (inFile.Exists(r => r.Offset == seed.d))
					continue;
				Reference reference = new Reference { Owner = entity, File = seed.b, Offset = seed.d, IsDefinition = (seed.a & 4) != 0 };
				inFile.Add(reference);
				AllReferences.Add(reference);
			}
		}
		Variables.Add(entity);
	}

	/// <summary>
	/// Finds where each reference stands in its file's current text and counts the references
	/// whose text is not the symbol's.
	/// </summary>
	public void Preload(SourceFileManager manager)
	{
		UnidentifiedReferenceCount = 0;
		foreach (ReferencedEntity entity in Variables)
		{
			foreach (KeyValuePair<string, List<Reference>> file in entity.References)
			{
				List<Reference> references = file.Value;
				references.Sort((x, y) => x.Offset.CompareTo(y.Offset));
				int[] offsets = references.ConvertAll(r => r.Offset).ToArray();
				SourceFileManager.TextRange[] ranges = offsets.Length == 0 ? null : manager.GetSegmentRanges(file.Key, offsets);
				for (int i = 0; i < references.Count; i++)
				{
					Reference reference = references[i];
					if (ranges != null && ranges[i].RawText != null)
					{
						reference.Line = ranges[i].LineNumber;
						reference.Column = ranges[i].Column;
						reference.FoundText = ranges[i].Text;
						reference.LineText = ranges[i].RawText;
					}
					if (!reference.IsIdentified)
						UnidentifiedReferenceCount++;
				}
			}
		}
	}

	/// <summary>
	/// Replaces the text of every identified reference by newName, in the editor's buffer of each
	/// file (the file is opened when it is not), from the last reference of a line to the first so
	/// that the columns of the others stay right.
	/// </summary>
	public void ApplyRename(SourceFileManager manager, string newName)
	{
		Dictionary<string, List<Reference>> byFile = new Dictionary<string, List<Reference>>(StringComparer.InvariantCultureIgnoreCase);
		foreach (Reference reference in AllReferences)
		{
			if (!reference.IsIdentified)
				continue;
			List<Reference> inFile;
			if (!byFile.TryGetValue(reference.File, out inFile))
				byFile[reference.File] = inFile = new List<Reference>();
			inFile.Add(reference);
		}

		foreach (KeyValuePair<string, List<Reference>> file in byFile)
		{
			List<Reference> references = file.Value;
			references.Sort((x, y) => x.Line != y.Line ? y.Line.CompareTo(x.Line) : y.Column.CompareTo(x.Column));
			IVsTextView view = manager.ShowDocument(file.Key, new SourceSpan { StartLine = references[0].Line, StartIndex = references[0].Column, EndLine = references[0].Line, EndIndex = references[0].Column });
			IVsTextLines lines;
			if (view == null || Microsoft.VisualStudio.ErrorHandler.Failed(view.GetBuffer(out lines)))
				throw new Exception("Cannot open " + file.Key + " to rename the references in it");
			foreach (Reference reference in references)
			{
				IntPtr text = Marshal.StringToCoTaskMemUni(newName);
				try
				{
					Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(lines.ReplaceLines(reference.Line, reference.Column, reference.Line, reference.Column + reference.FoundText.Length, text, newName.Length, new TextSpan[1]));
				}
				finally
				{
					Marshal.FreeCoTaskMem(text);
				}
			}
		}
		ChangesApplied = true;
	}
}
