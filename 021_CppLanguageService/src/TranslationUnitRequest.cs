using System;

/// <summary>
/// A translation unit asked of a project's engine (SymbolUtilities.RequestTranslationUnit). It stays
/// in the engine process; the client polls it through the remoting proxy.
/// </summary>
public class TranslationUnitRequest : MarshalByRefObject
{
	private readonly SourceFile _Unit;
	private readonly bool _Dirty;

	internal TranslationUnitRequest(SourceFile unit, bool dirty)
	{
		_Unit = unit;
		_Dirty = dirty;
	}

	public bool IsInProgress()
	{
		return false;
	}

	/// <summary>
	/// Gives the unit once it is ready. The engine parses while the request is made, so the result
	/// is there at once; an invalid unit means the file has none.
	/// </summary>
	public bool TryGetResult(int timeout, out SourceFile unit, out bool dirty)
	{
		unit = _Unit;
		dirty = _Dirty;
		return true;
	}

	public override object InitializeLifetimeService()
	{
		return null;
	}
}
