using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;

//This class overrides typical behavior of IVsMethodData
class MethodOverloads : Microsoft.VisualStudio.Package.Methods
{
	/// <summary>
	/// Never null; a null argument becomes an empty array so GetCount returns zero instead of
	/// throwing.
	/// </summary>
	private OverloadEntry[] _Methods;
	public readonly int ActiveParameter;
	public readonly NavigationHelper.DelimiterSet Delimiters;
	public MethodOverloads(OverloadEntry[] methods, int activeParameter, NavigationHelper.DelimiterSet delimiters)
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
			// A zero character means no delimiter was set, so the base class default bracket is
			// used.
			if (Delimiters.b != 0)
				return new string(Delimiters.b, 1);
			return base.OpenBracket;
		}
	}

	public override string CloseBracket
	{
		get
		{
			if (Delimiters.c != 0)
				return new string(Delimiters.c, 1);
			return base.CloseBracket;
		}
	}

	public override int GetCount()
	{
		return _Methods.Length;
	}

	public override string GetName(int index)
	{
		return _Methods[index].d;
	}

	public override string GetDescription(int index)
	{
		return _Methods[index].a;
	}

	public override string GetType(int index)
	{
		return _Methods[index].b;
	}

	/// <summary>
	/// Assumes the overload has a parameter array; GetParameterCount is the guarded way to ask how
	/// many there are.
	/// </summary>
	public override void GetParameterInfo(int method, int parameter, out string name, out string type, out string description)
	{
		var p = _Methods[method].e[parameter];
		name = p.c;
		type = p.a;
		description = p.b;
	}

	public override int GetParameterCount(int index)
	{
		if(_Methods[index].e != null)
			return _Methods[index].e.Length;
		return 0;
	}
}
