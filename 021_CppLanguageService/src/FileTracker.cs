using System;
using System.Collections.Generic;

/// <summary>
/// The parse results of one unit as the engine made them (SymbolUtilities.ParseFile). It lives in
/// the engine process; the client holds it through the remoting proxy while it shows the results,
/// and disposes it when they are replaced.
/// </summary>
public class FileTracker : MarshalByRefObject, IDisposable
{
	private readonly SymbolUtilities _Owner;
	private readonly SourceFile _Unit;
	private readonly string _Path;
	private readonly RdbKind _Kind;
	private readonly int _Generation;
	private bool _Disposed;

	/// <summary>
	/// What the parse gave: the items at places in the file, the blocks the preprocessor skipped, the
	/// fix-its of the diagnostics, the files the unit includes, the file's symbol database and the
	/// code quotes of the diagnostics, packed.
	/// </summary>
	[Serializable]
	public class Diagnostics
	{
		public cl1[] Errors;
		public ll[] Structure;
		public SymbolUtilities.s1[] FixIts;
		public string[] IncludePaths;
		public byte[] RdbData;
		public byte[] QuoteData;
	}

	/// <summary>
	/// The places a diagnostic quotes (Diagnostics.QuoteData unpacked): a, the file; b, the byte
	/// offset in it.
	/// </summary>
	[Serializable]
	public class QuoteList
	{
		public Place[] a;

		[Serializable]
		public struct Place
		{
			public string a;
			public int b;
		}
	}

	public static QuoteList ReadQuotes(byte[] data)
	{
		return BinarySerializer.Deserialize<QuoteList>(data);
	}

	internal FileTracker(SymbolUtilities owner, SourceFile unit, string path, RdbKind kind, int generation)
	{
		_Owner = owner;
		_Unit = unit;
		_Path = path;
		_Kind = kind;
		_Generation = generation;
	}

	/// <summary>
	/// True while the unit is the one these results were made from: it was neither parsed again
	/// nor changed nor dropped since, and the tracker was not disposed.
	/// </summary>
	public bool IsUpToDate()
	{
		return !_Disposed && _Owner.IsCurrent(_Unit, _Generation);
	}

	/// <summary>
	/// The preprocessed text of a range (or of the given text) in the unit these results are of.
	/// </summary>
	public string Preprocess(string path, string text, int start, int end, string locationFile, int locationLine, bool expression)
	{
		if (_Disposed)
			throw new ObjectDisposedException("FileTracker");
		return _Owner.Preprocess(_Unit, path, text, start, end, locationFile, locationLine, expression);
	}

	public Diagnostics GetDiagnostics()
	{
		if (_Disposed)
			throw new ObjectDisposedException("FileTracker");
		return _Owner.GetParseResults(_Unit, _Path, _Kind);
	}

	/// <summary>
	/// The places the index knows for a symbol: with options Definition the definitions, with
	/// References the other places, with neither all; unless includeAll is set, only those in file.
	/// Null when there is none.
	/// </summary>
	public SymbolUtilities.SymbolLookup LookupSymbol(MethodSignature signature, string file, bool includeAll, int options)
	{
		if (signature == null || !IsUpToDate())
			return null;
		SymbolUtilities.SymbolResult[] found = _Owner.SearchIndex(signature.ToSearchOptions(), LanguageKind.AllReferences);
		if (found == null)
			return null;
		ScanOptions scan = (ScanOptions)options;
		List<SymbolUtilities.SeedSymbol> seeds = new List<SymbolUtilities.SeedSymbol>();
		foreach (SymbolUtilities.SymbolResult result in found)
		{
			if (scan != ScanOptions.None && (scan & (result.IsDefinition ? ScanOptions.Definition : ScanOptions.References)) == 0)
				continue;
			if (!includeAll && !SymbolUtilities.PathsEqual(result.FileName, file))
				continue;
			seeds.Add(result.ToSeed());
		}
		if (seeds.Count == 0)
			return null;
		return new SymbolUtilities.SymbolLookup { Symbols = seeds.ToArray() };
	}

	public void Dispose()
	{
		_Disposed = true;
	}

	public override object InitializeLifetimeService()
	{
		return null;
	}
}
