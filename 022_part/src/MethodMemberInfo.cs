/*
 * Exposes an array of MethodEntry records through the Methods base class so the editor can list
 * overloads, their parameters and bracket characters. Each index-based getter reads straight from
 * the array, and the bracket properties fall back to the base defaults when the descriptor gives a
 * zero character.
 */
using Microsoft.VisualStudio.Package;
using Dravidor.LanguageServices;

class MethodMemberInfo : Methods
{
    MethodEntry[] m_Methods;
    public readonly int index;
    public readonly jy.BracketPair info;

    public MethodMemberInfo(MethodEntry[] functions, int line, jy.BracketPair lexerDescriptor)
    {
        index = line;
        info = lexerDescriptor;
        // A null array is replaced by an empty one, so GetCount returns 0 instead of throwing.
        if (functions == null)
        {
            m_Methods = new MethodEntry[0];
            return;
        }
        m_Methods = functions;
    }


    public override string OpenBracket
    {
        get
        {
            // A zero b character means the descriptor sets no bracket, so the base default is
            // kept; CloseBracket does the same with c.
            if (info.b != 0)
                return new string(info.b, 1);
            else
                return base.OpenBracket;
        }
    }

    public override string CloseBracket
    {
        get
        {
            if (info.c != 0)
                return new string(info.c, 1);
            else
                return base.CloseBracket;
        }
    }

    public override int GetCount()
    {
        return m_Methods.Length;
    }

    public override string GetName(int index)
    {
        return m_Methods[index].d;
    }

    public override string GetDescription(int index)
    {
        return m_Methods[index].a;
    }

    public override string GetType(int index)
    {
        return m_Methods[index].b;
    }

    public override void GetParameterInfo(int index, int param, out string name, out string display, out string description)
    {
        MethodEntry.ParameterEntry parameter = m_Methods[index].e[param];
        name = parameter.c;
        display = parameter.a;
        description = parameter.b;
    }

    public override int GetParameterCount(int index)
    {
        // An entry whose e array is null counts as having no parameters.
        if (m_Methods[index].e != null)
            return m_Methods[index].e.Length;
        else
            return 0;
    }
}
