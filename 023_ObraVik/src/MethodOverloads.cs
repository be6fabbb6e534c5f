/*
 * Gives the editor's method-tip window a fixed array of OverloadEntry records through the Methods
 * base class. It also carries the active parameter index and delimiter hint that LanguageSource
 * uses when refreshing the tip. A null array becomes empty, so GetCount returns 0.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;

//This class overrides typical behavior of IVsMethodData
class MethodOverloads : Microsoft.VisualStudio.Package.Methods
{
	private OverloadEntry[] _Methods;
	public readonly int ActiveParameter;
	public readonly ParseResult.ArgumentHint Delimiters;
	public MethodOverloads(OverloadEntry[] methods, int activeParameter, ParseResult.ArgumentHint delimiters)
	{
		ActiveParameter = activeParameter;
		Delimiters = delimiters;
		if (methods == null)
			_Methods = new OverloadEntry[0];
		else
			_Methods = methods;
	}

	public override string OpenBracket
	{
		get
		{
			// A zero character means the hint gave no bracket; for example, Open '<' yields "<",
			// while 0 falls back to the base default.
			if (Delimiters.Open != 0)
				return new string(Delimiters.Open, 1);
			return base.OpenBracket;
		}
	}

	public override string CloseBracket
	{
		get
		{
			if (Delimiters.Close != 0)
				return new string(Delimiters.Close, 1);
			return base.CloseBracket;
		}
	}

	public override int GetCount()
	{
		return _Methods.Length;
	}

	public override string GetName(int index)
	{
		return _Methods[index].Name;
	}

	public override string GetDescription(int index)
	{
		return _Methods[index].Description;
	}

	public override string GetType(int index)
	{
		return _Methods[index].Type;
	}

	public override void GetParameterInfo(int method, int parameter, out string name, out string type, out string description)
	{
		var p = _Methods[method].Parameters[parameter];
		name = p.Name;
		type = p.Display;
		description = p.Description;
	}

	/// <summary>
	/// A null Parameters array counts as zero parameters.
	/// </summary>
	public override int GetParameterCount(int index)
	{
		if(_Methods[index].Parameters != null)
			return _Methods[index].Parameters.Length;
		return 0;
	}
}
