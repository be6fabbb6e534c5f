/*
 * Supplies the completion list for include paths. CollectIncludes scans the include directories
 * and then a fallback directory for extensionless files, files with known extensions, and
 * subdirectories. It keeps the first entry seen for each relative name and sorts the entries by
 * name. The list serves names, icons and tooltip text for these entries. On commit it rewrites the
 * path segment around the caret with the chosen name and adds a separator or closing delimiter
 * where needed.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

internal class IncludeCompletionList : CompletionListBase
{
	/// <summary>
	/// One file or directory candidate; Name is relative to the scanned directory and IsFallback
	/// marks entries found only in the fallback directory.
	/// </summary>
	public struct IncludeEntry
	{
		public string FullPath;

		public string Name;

		public bool IsDirectory;

		public bool IsFallback;

		/// <summary>
		/// Culture-invariant, case-insensitive ordering by Name, used to sort the collected
		/// entries.
		/// </summary>
		public static int CompareByName(IncludeCompletionList.IncludeEntry left, IncludeCompletionList.IncludeEntry right)
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(left.Name, right.Name);
		}
	}

	private ParseContext context;

	private List<IncludeCompletionList.IncludeEntry> items = new List<IncludeCompletionList.IncludeEntry>();

	private readonly bool useQuotes;

	public IncludeCompletionList(ParseContext context, List<IncludeCompletionList.IncludeEntry> entries, bool useQuotes, int start, int end)
		: base(context, start, end)
	{
		this.context = context;
		this.items = entries;
		this.useQuotes = useQuotes;
	}

	public static List<IncludeCompletionList.IncludeEntry> CollectIncludes(string[] searchDirs, string subDir, CppEngine2 engine, string fallbackDir)
	{
		List<IncludeCompletionList.IncludeEntry> result = new List<IncludeCompletionList.IncludeEntry>();
		// Directories are deduplicated by full path ignoring case, while names use case-sensitive
		// ordinal keys whose value records whether the name was a directory.
		Dictionary<string, bool> visitedDirs = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
		Dictionary<string, bool> seenNames = new Dictionary<string, bool>();
		// Pass 0 scans searchDirs and pass 1 scans only fallbackDir; because seen names are
		// skipped, a fallback entry appears only when no search directory supplied that name.
		for (int pass = 0; pass < 2; pass++)
		{
			string[] dirs = ((pass != 0) ? new string[1]
			{
				fallbackDir
			} : searchDirs);
			if (dirs != null)
			{
				foreach (string dir in dirs)
				{
					if (string.IsNullOrEmpty(dir))
					{
						continue;
					}
					// If the path cannot be normalized, the directory is still scanned, just
					// without the duplicate check.
					try
					{
						string fullPath = Path.GetFullPath(dir);
						if (visitedDirs.ContainsKey(fullPath))
						{
							continue;
						}
						visitedDirs[fullPath] = true;
					}
					catch
					{
					}
					// Any I/O failure while listing a directory skips only that directory.
					try
					{
						string searchPath = dir;
						// With a subDir, e.g. dir C:\inc and subDir sys, the scan runs in
						// C:\inc\sys, and directories lacking it are skipped.
						if (!string.IsNullOrEmpty(subDir))
						{
							searchPath = Path.Combine(dir, subDir);
							if (!Directory.Exists(searchPath))
							{
								continue;
							}
						}
						string[] files = Directory.GetFiles(searchPath);
						foreach (string file in files)
						{
							string extension = Path.GetExtension(file);
							if (!(extension != "") || engine.IsKnownExtension(extension))
							{
								// The name is the text after the scanned path with leading
								// separators trimmed, e.g. C:\inc\sys\types.h scanned from
								// C:\inc\sys gives types.h.
								string relativeName = file.Substring(searchPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
								if (!seenNames.ContainsKey(relativeName))
								{
									seenNames[relativeName] = false;
									result.Add(new IncludeCompletionList.IncludeEntry
									{
										FullPath = file,
										Name = relativeName,
										IsFallback = (pass == 1)
									});
								}
							}
						}
						string[] directories = Directory.GetDirectories(searchPath);
						foreach (string directory in directories)
						{
							string relativeDirName = directory.Substring(searchPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
							if (!seenNames.ContainsKey(relativeDirName))
							{
								seenNames[relativeDirName] = true;
								result.Add(new IncludeCompletionList.IncludeEntry
								{
									FullPath = directory,
									Name = relativeDirName,
									IsDirectory = true,
									IsFallback = (pass == 1)
								});
							}
						}
					}
					catch
					{
					}
				}
				// The sort covers everything collected so far, so after pass 1 fallback entries
				// are interleaved by name rather than appended.
				result.Sort(IncludeCompletionList.IncludeEntry.CompareByName);
			}
		}
		return result;
	}

	public override int ItemCount => this.items.Count;

	public override string GetItemSortKey(int index)
	{
		if (index < 0 || index >= this.items.Count)
		{
			return null;
		}
		return this.items[index].Name;
	}

	public override string GetItemDescription(int index)
	{
		if (index < 0 || index >= this.items.Count)
		{
			return null;
		}
		return this.items[index].Name;
	}

	public override int GetItemImageIndex(int index)
	{
		if (index < 0 || index >= this.items.Count)
		{
			return -1;
		}
		bool isDirectory = this.items[index].IsDirectory;
		return base.Host.Engine.GetImageIndex(isDirectory ? CppEngine2.ImageIndex.Folder : CppEngine2.ImageIndex.File);
	}

	public override bool IsHidden => true;

	public override bool IsInherited(int index)
	{
		if (index < 0 || index >= this.items.Count)
		{
			return true;
		}
		// Entries from the search directories report true and fallback entries false; out-of-range
		// indexes report true.
		return !this.items[index].IsFallback;
	}

	public override bool IsExcluded(int index)
	{
		return false;
	}

	public override int DefaultIndex => 0;

	protected override int GetFlagBit(int index)
	{
		return 0;
	}

	public override string GetCompletionEntry(int index, bool selected, out string hint, out string actionText, out EventHandler action)
	{
		if (index < 0 || index >= this.items.Count)
		{
			hint = (actionText = null);
			action = null;
			return "";
		}
		string path = this.items[index].FullPath;
		// The tooltip is the full path, plus a file count for directories or the last write time
		// for files; if either read fails, only the path remains.
		string text = path + "\r\n";
		if (this.items[index].IsDirectory)
		{
			try
			{
				text = text + "Contains: " + Directory.GetFiles(path).Length + " files" + "\r\n";
			}
			catch
			{
			}
			hint = "";
			actionText = "Open in Explorer";
			action = delegate
			{
				// Starting a process on the captured directory path hands it to the shell to open.
				Process.Start(path);
			};
		}
		else
		{
			try
			{
				DateTime lastWriteTime = File.GetLastWriteTime(path);
				text = text + "Last modified: " + lastWriteTime.ToString() + "\r\n";
			}
			catch
			{
			}
			hint = "";
			actionText = "Open in Visual Studio";
			action = delegate
			{
				this.Host.Engine.NavigateTo(path, -1, -1);
			};
		}
		return text;
	}

	protected override bool ShouldShowAll => false;

	public override bool ShouldCommitOnChar(IVsTextView view, string text, int index, int reason, char typedChar, out string result)
	{
		try
		{
			result = null;
			// A reason of zero declines the commit.
			if (index < 0 || index > this.items.Count || reason == 0)
			{
				return false;
			}
			IncludeCompletionList.IncludeEntry entry = this.items[index];
			IVsTextLines buffer;
			ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
			int line;
			int column;
			ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out column));
			int lineLength;
			ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out lineLength));
			// The whole caret line is read so the path segment being edited can be located within
			// it.
			ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, lineLength, out string lineText));
			// The segment starts after the last delimiter or separator before the caret and ends
			// at the next one at or after it, or at line end; e.g. in <sys/types.h> with the caret
			// after "ty", only "types.h" is replaced.
			int start = lineText.LastIndexOfAny(new char[4]
			{
				'<',
				'"',
				'/',
				'\\'
			}, column - 1);
			if (start == -1)
			{
				return false;
			}
			start++;
			int end = lineText.IndexOfAny(new char[4]
			{
				'>',
				'"',
				'/',
				'\\'
			}, column);
			bool endsWithSeparator = false;
			if (end == -1)
			{
				end = lineLength;
			}
			else
			{
				// Remembering a following separator prevents a second one being added after a
				// directory.
				endsWithSeparator = (lineText[end] == '/' || lineText[end] == '\\');
			}
			ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(line, start, end - start, entry.Name, entry.Name.Length));
			if (entry.IsDirectory)
			{
				// After a directory a '/' is typed in, unless the user typed a separator or one
				// already follows.
				if (!(typedChar == '/') && !(typedChar == '\\') && !endsWithSeparator)
				{
					ExecuteCharacter(view, '/');
				}
			}
			else if (!(typedChar == '/') && !(typedChar == '\\') && typedChar != '>' && typedChar != '"' && lineText.IndexOfAny(new char[2]
			{
				'>',
				'"'
			}, column) == -1)
			{
				// After a file the closing quote or '>' is typed per useQuotes, unless a separator
				// or delimiter was typed or a closing delimiter already follows the caret.
				ExecuteCharacter(view, (!this.useQuotes) ? '>' : '"');
			}
			return true;
		}
		catch (Exception ex)
		{
			// Any editor call failure is logged and the commit declined.
			base.Host.Logger.LogException(ex, "while trying to insert an include file name/dir");
			result = null;
			return false;
		}
	}

	public override bool? TryCommitItem(string text, int index, char typedChar)
	{
		// Tab, newline, return, the path delimiters and the separators commit; every other
		// character does not.
		switch (typedChar)
		{
		default:
			return false;
		case '\t':
		case '\n':
		case '\r':
		case '"':
		case '/':
		case '<':
		case '>':
		case '\\':
			return true;
		}
	}
}
