/*
 * Serves colorizer tokens by asking the provider to classify the whole text given to SetSource in
 * one call. It then returns the resulting token spans one per ScanTokenAndProvideInfoAboutIt call
 * until the sequence ends. SetSource must precede scanning of each line because it discards the
 * previous enumeration, and Dispose releases the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

class TokenScanner : Microsoft.VisualStudio.Package.IScanner, IDisposable
{
	public readonly IScanner provider;
	internal readonly IVsTextLines textLines;
	protected string sourceText;
	protected int sourceOffset;
	private IEnumerable<TokenSpan> _BestCompletions;
	private IEnumerator<TokenSpan> _EnumeratedCompletions;
	private readonly ITextViewFilter Adornments;

	public TokenScanner(IVsTextLines lines, IScanner scannerProvider, ITextViewFilter adornments)
	{
		Adornments = adornments;
		textLines = lines;
		this.provider = scannerProvider;
	}

	/// <summary>
	/// The first call after SetSource classifies with the incoming color state, which the provider
	/// may update through ref, and caches the enumerator. Later calls only advance it, returning
	/// false when it is exhausted or there is no provider or result.
	/// </summary>
	public bool ScanTokenAndProvideInfoAboutIt(TokenInfo t, ref int state)
	{
		if (t == null)
			return false;

		var enumerator = _EnumeratedCompletions;
		if (_BestCompletions == null || enumerator == null)
		{
			if (provider == null)
				return false;

			_BestCompletions = provider.ClassifySpans(textLines, sourceText, ref state, Adornments);
			if (_BestCompletions == null)
				return false;
			_EnumeratedCompletions = enumerator = _BestCompletions.GetEnumerator();
		}

		if (_EnumeratedCompletions == null || !_EnumeratedCompletions.MoveNext())
			return false;

		TokenConverters.CopyToTokenInfo(_EnumeratedCompletions.Current, t);
		return true;
	}

	public void SetSource(string source, int offset)
	{
		sourceText = source;
		sourceOffset = offset;
		if (_EnumeratedCompletions != null)
			_EnumeratedCompletions.Dispose();
		_EnumeratedCompletions = null;
		// The sequence itself is disposed only when it implements IDisposable.
		if (_BestCompletions is IDisposable)
			(_BestCompletions as IDisposable).Dispose();
		_BestCompletions = null;
	}

	public void Dispose()
	{
		if (_EnumeratedCompletions != null)
			_EnumeratedCompletions.Dispose();
		_EnumeratedCompletions = null;
		if (_BestCompletions is IDisposable)
			(_BestCompletions as IDisposable).Dispose();
		_BestCompletions = null;
	}
}
