using System.Collections.Generic;
using ObraVik;
using ObraVik.MSBuild;
using ObraVikProjectHelpers;

/// <summary>
/// Expands the $(Name) variables of a debugged project (ProjectDir, SourceDir, the user's own)
/// in the paths the engine hands to gdb or gets from it.
/// </summary>
public class VariableLocalizationContext : BSPEngine.IVarStringExpander
{
	readonly BSPEngine.IVarStringExpander m_expander;

	/// <summary>The variables of the project that settingsFile describes</summary>
	public VariableLocalizationContext(string settingsFile, ObraVikProjectSettings2 settings)
		: this(new BuildHelper.VariableExpander(BuildHelper.ProjectVariables(settingsFile, settings, new Dictionary<string, string>())))
	{
	}

	protected VariableLocalizationContext(BSPEngine.IVarStringExpander expander)
	{
		m_expander = expander;
	}

	public string ExpandString(string str) => m_expander.ExpandString(str);
}

/// <summary>The context of paths outside any session: it knows no variables</summary>
public class SingleThreadedVariableLocalizationContext : VariableLocalizationContext
{
	public SingleThreadedVariableLocalizationContext()
		: base(new BuildHelper.VariableExpander(new Dictionary<string, string>()))
	{
	}
}

/// <summary>
/// The source directory mapping of a session: turns the IDE's paths into the paths gdb knows
/// (TranslatePath) and gdb's paths into local ones (MapPath).
/// </summary>
public class c41
{
	readonly SourceDirMapping m_mapping;
	readonly VariableLocalizationContext m_variables;

	public c41(SourceDirMapping mapping, VariableLocalizationContext variables)
	{
		m_mapping = mapping;
		m_variables = variables;
	}

	/// <summary>The path gdb knows for a local file; unchanged where no mapping applies</summary>
	public string TranslatePath(string localPath, VariableLocalizationContext variables)
	{
		if (m_mapping == null || localPath == null)
			return localPath;
		return m_mapping.LocalSourcePathToGDBSourcePath(localPath, variables ?? m_variables) ?? localPath;
	}

	/// <summary>The local path of a file gdb names (imageOffset and slideAddresses: gdb has relocated its addresses already)</summary>
	public string MapPath(string gdbPath, ulong imageOffset, ulong[] slideAddresses, bool failIfNotFound)
	{
		if (m_mapping == null || gdbPath == null)
			return gdbPath;
		return m_mapping.GDBSourcePathToLocalSourcePath(gdbPath, m_variables, failIfNotFound) ?? (failIfNotFound ? null : gdbPath);
	}
}
