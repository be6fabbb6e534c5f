using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The colorizer of one text buffer: the editor asks it for the colours of each line, and it gets
/// them from the language's scanner through a TokenScanner. Disposing it reports to the owner, so
/// the owner can build a new one when the editor asks again.
/// </summary>
class CodeParser : Colorizer, IDisposable
{
	public delegate void ParserDisposedHandler(CodeParser parser);

	private readonly ParserDisposedHandler m_DisposedHandler;
	private TokenScanner m_Scanner;

	/// <summary>
	/// The analyzer is the per-file view filter the scanner was built with (null for plain text
	/// buffers); the scanner hands it to the language for each line.
	/// </summary>
	public CodeParser(Microsoft.VisualStudio.Package.LanguageService service, IVsTextLines buffer, TokenScanner scanner, ParserDisposedHandler disposedHandler, ITextViewFilter analyzer)
		: base(service, buffer, scanner)
	{
		m_Scanner = scanner;
		m_DisposedHandler = disposedHandler;
	}

	/// <summary>
	/// The editor closes the colorizer when it is done with the buffer.
	/// </summary>
	public override void CloseColorizer()
	{
		base.CloseColorizer();
		Dispose();
	}

	/// <summary>
	/// Colorizer.Dispose is not virtual: this class implements IDisposable again, so disposing it
	/// through the interface runs this method too.
	/// </summary>
	public new void Dispose()
	{
		base.Dispose();
		if (m_Scanner != null)
		{
			m_Scanner.Dispose();
			m_Scanner = null;
			if (m_DisposedHandler != null)
				m_DisposedHandler(this);
		}
	}
}
