using System.Drawing;
using System.Windows.Forms;
using GalleRio.CppEngine;

/// <summary>
/// The Preprocessor Lens tool window's content: the preprocessed text of a selection
/// (SourceFileManager.PreprocessSelection) in the editor's colours, keywords, strings and comments
/// as the editor shows them. The package sets Factory to open the window and hand out its control
/// (as TreeBrowserControl's); without one nothing is shown.
/// </summary>
public class PreprocessorLensControl : UserControl
{
	public delegate PreprocessorLensControl ControlFactory();

	public static ControlFactory Factory;

	private readonly RichTextBox text = new RichTextBox();

	public PreprocessorLensControl()
	{
		text.ReadOnly = true;
		text.WordWrap = false;
		text.Dock = DockStyle.Fill;
		Controls.Add(text);
		Text = "Preprocessor Lens [Clang]";
	}

	internal void SetSource(SourceTokens.SourceToken[] tokens, CodeVisualSettings colors, CppEngine2 engine)
	{
		text.Clear();
		text.BackColor = colors.TextEditorBackground;
		text.ForeColor = colors.NormalText;
		if (tokens == null)
			return;
		foreach (SourceTokens.SourceToken token in tokens)
		{
			if (!token.g())
				continue;
			if (token.a && text.TextLength > 0)
				text.AppendText("\n");
			// A line's first token keeps its indentation only (f holds a blank there when the line has none).
			AppendColored(token.a ? token.e.d.Substring(0, token.c.Start) : token.f, colors.NormalText);
			AppendColored(token.b, GetColor(token.c.Kind, colors));
		}
	}

	static Color GetColor(CompletionMode.TokenKind kind, CodeVisualSettings colors)
	{
		switch (kind)
		{
			case CompletionMode.TokenKind.Keyword:
				return colors.Keyword;
			case CompletionMode.TokenKind.String:
			case CompletionMode.TokenKind.Character:
				return colors.String;
			case CompletionMode.TokenKind.Comment:
				return colors.Comment;
			default:
				return colors.NormalText;
		}
	}

	void AppendColored(string part, Color color)
	{
		if (string.IsNullOrEmpty(part))
			return;
		text.SelectionStart = text.TextLength;
		text.SelectionLength = 0;
		text.SelectionColor = color;
		text.AppendText(part);
	}
}
