/*
 * Offers the overloads of an OverloadSource as completion items sorted by e, and on commit
 * replaces the line at ImageOffset with an override declaration. When the host has an
 * implementation file other than the current one, the declaration ends with a semicolon and a
 * className-qualified definition with a body is inserted into that file. Otherwise the body is
 * written inline after the declaration. OverrideBodyWriter produces the body from the overload's
 * flag bits as a single statement calling d::e with the parameter names.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Linq;

internal class OverrideCompletionList : CompletionListBase
{
	private class OverrideBodyWriter
	{
		public OverloadSource.OverloadInfo overload;

		public OverrideBodyWriter(OverloadSource.OverloadInfo overload)
		{
			this.overload = overload;
		}

		public void WriteOverrideBody(SignatureTemplate.IndentedWriter writer)
		{
			writer.Write(" ", "{");
			// Bit 1 of b leaves the braces empty; otherwise one indented statement is written,
			// prefixed with return unless bit 2 is set, e.g. d Base, e Draw and parameters dc plus
			// an unnamed one give "return Base::Draw(dc, arg2);".
			if (((int)this.overload.b & 1) != 1)
			{
				writer.IncreaseIndent();
				writer.NewLine();
				if (((int)this.overload.b & 2) != 2)
				{
					writer.Write(null, "return");
					writer.Write(" ", this.overload.d);
				}
				else
				{
					writer.Write(null, this.overload.d);
				}
				writer.Write(null, "::");
				writer.Write(null, this.overload.e);
				writer.Write(null, "(");
				for (int i = 0; i < this.overload.a.Length; i++)
				{
					string argName = this.overload.a[i].a;
					if (string.IsNullOrEmpty(argName))
					{
						// Unnamed parameters are named by 1-based position, so the third becomes
						// arg3.
						argName = "arg" + (i + 1);
					}
					if (i != 0)
					{
						writer.Write(null, ",");
						writer.Write(" ", argName);
					}
					else
					{
						writer.Write(null, argName);
					}
				}
				writer.Write(null, ")");
				writer.Write(null, ";");
				writer.DecreaseIndent();
			}
			writer.NewLine();
			writer.Write(null, "}");
			writer.NewLine();
		}
	}

	private readonly OverloadSource.OverloadInfo[] overloads;

	private readonly string className;

	public OverrideCompletionList(ParseContext context, int start, int end, OverloadSource source)
		: base(context, start, end)
	{
		var list = source.d.ToList();
		// Ordered by e with culture-sensitive comparison; every index used by the members below
		// refers to this sorted array.
		list.Sort((OverloadSource.OverloadInfo left, OverloadSource.OverloadInfo right) => left.e.CompareTo(right.e));
		this.className = source.a;
		this.overloads = list.ToArray();
	}

	public override int ItemCount => overloads.Length;

	public override int DefaultIndex => 0;

	public override bool IsHidden => true;

	protected override bool ShouldShowAll => false;

	public override string GetCompletionEntry(int index, bool selected, out string hint, out string actionText, out EventHandler action)
	{
		hint = null;
		actionText = null;
		action = null;
		return this.overloads[index].c;
	}

	public override string GetItemDescription(int index)
	{
		// e followed by the parameters' a values joined by commas without spaces.
		return this.overloads[index].e + "(" + string.Join(",", this.overloads[index].a.Select((OverloadSource.ParamInfo param) => param.a).ToArray()) + ")";
	}

	public override int GetItemImageIndex(int index)
	{
		return 72;
	}

	public override string GetItemSortKey(int index)
	{
		return this.overloads[index].e;
	}

	public override bool IsExcluded(int index)
	{
		return false;
	}

	public override bool IsInherited(int index)
	{
		return true;
	}

	protected override int GetFlagBit(int index)
	{
		return 0;
	}

	public override bool ShouldCommitOnChar(IVsTextView view, string text, int index, int reason, char typedChar, out string result)
	{
		OverloadSource.OverloadInfo overload = this.overloads[index];
		SignatureTemplate template = SignatureTemplate.Parse(overload.c, new TextPoint(0, 0), overload.e, false, false);
		// The line is read and its line break stripped to get its indentation and the length of
		// text to clear.
		view.GetTextStream(ImageOffset, 0, ImageOffset + 1, 0, out string lineText);
		lineText = lineText?.TrimEnd(new char[2]
		{
			'\r',
			'\n'
		}).TrimEnd(new char[0]) ?? "";
		string indent = IndentationHelper.GetIndentation(lineText);
		SignatureTemplate.IndentedWriter writer = template.Render(base.Host.Engine, template.IsMultiline, base.Host.IndentSize, base.Host.UseTabs, SignatureTemplate.RenderMode.Full, indent);
		writer.Write(" ", "override");
		string sourceFile = base.Host.GetImplementationFilePath(true);
		// An implementation path equal to the current file counts as none, so the body goes
		// inline.
		if (sourceFile == base.Host.FileName)
		{
			sourceFile = null;
		}
		OverrideCompletionList.OverrideBodyWriter bodyWriter = new OverrideCompletionList.OverrideBodyWriter(overload);
		string[] definitionLines = null;
		if (sourceFile == null)
		{
			// Unless the function newline mode is Remove, the body starts on a new line.
			if (base.Host.Engine.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove)
			{
				writer.NewLine();
			}
			bodyWriter.WriteOverrideBody(writer);
		}
		else
		{
			writer.Write("", ";");
			// The definition copy is qualified with className:: and rendered in Minimal mode with
			// no indent, to be inserted into the implementation file at position -1.
			template.PrefixName(this.className + "::");
			SignatureTemplate.IndentedWriter definitionWriter = template.Render(base.Host.Engine, template.IsMultiline, base.Host.IndentSize, base.Host.UseTabs, SignatureTemplate.RenderMode.Minimal, "");
			if (base.Host.Engine.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove)
			{
				definitionWriter.NewLine();
			}
			bodyWriter.WriteOverrideBody(definitionWriter);
			definitionLines = definitionWriter.Finish();
		}
		// Leading and trailing blank lines are trimmed from the declaration before insertion.
		string[] declarationLines = writer.Finish().SkipWhile((string line) => line.Trim() == "").Reverse().SkipWhile((string line) => line.Trim() == "")
			.Reverse()
			.ToArray();
		// The original text is cleared first and the declaration then inserted at that line, so
		// what was typed is replaced, not kept.
		view.ReplaceTextOnLine(ImageOffset, 0, lineText.Length, "", 0);
		EditApplier.InsertLines(base.Host.Engine, base.Host.FileName, ImageOffset, declarationLines, 0);
		if (definitionLines != null && sourceFile != null)
		{
			EditApplier.InsertLines(base.Host.Engine, sourceFile, -1, definitionLines, 0);
		}
		result = null;
		return true;
	}
}
