/*
 * Creates or wraps Visual C++ projects in a solution through the DTE automation model, returning
 * VCProjectAdapter objects. CreateProject finds a default project template, adds it to the
 * solution, adds source, header and resource filters, and sets each configuration's type to
 * unknown. CreateAdapter instead wraps an existing project, choosing its source and header filters
 * by their extension lists or names.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE80;
using EnvDTE;
using System.Runtime.InteropServices;
using Dravidor.VSPlugin.VSProject;
using System.IO;
using System.Reflection;

public class ProjectCreationException : Exception
{
	public ProjectCreationException(string templatePath)
		: base(string.Format("Failed to create a project from {0}. Please ensure that you have Visual C++ installed. If this does not help, please repair your Visual Studio installation via Add/Remove programs.", templatePath))
	{
	}
}

public class VcxProjectTemplate : IVCProjectTemplate
{
	static VCFilter AddTypedFilter(VCProject proj, string name, string filter)
	{
		VCFilter newFilter = (VCFilter)proj.AddFilter(name);
		newFilter.Filter = filter;
		return newFilter;
	}

	/// <summary>
	/// Template paths are tried in this order: BaseDir + "..\..\VC\VCWizards\default.vcxproj", then
	/// BaseDir + "VC\VCWizards\default.vcxproj", then default.vcxproj beside the executing
	/// assembly. When none exist, the exception names the first path. COM failures during creation
	/// are rethrown as ProjectCreationException, and a null project or VC object returns null.
	/// </summary>
	public VSVersionAdapter.IVCProject CreateProject(Solution DTE, string Name, string Dir, string BaseDir, bool Overwrite)
	{
		string BuildFrom = BaseDir + @"..\..\VC\VCWizards\default." + Extension;
		if (!File.Exists(BuildFrom))
		{
			foreach (string path in new string[] { BaseDir + @"VC\VCWizards\default." + Extension, Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "default.vcxproj") })
				if (File.Exists(path))
				{
					BuildFrom = path;
					break;
				}

			if (!File.Exists(BuildFrom))
				throw new ProjectCreationException(BuildFrom);
		}
		Project proj;
		try
		{
			proj = DTE.AddFromTemplate(BuildFrom, Dir, Name, Overwrite);
		}
		catch (COMException)
		{
			throw new ProjectCreationException(BuildFrom);
		}

		if (proj == null)
			return null;

		VCProject VCProj = (VCProject)proj.Object;
		if (VCProj == null)
			return null;

		VCFilter localFilter = AddTypedFilter(VCProj, "Source files", "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx");
		VCFilter localHeaderFilter = AddTypedFilter(VCProj, "Header files", "h;hpp;hxx;hm;inl;inc;xsd");
		AddTypedFilter(VCProj, "Resource files", "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav");

		// Every configuration of the new project gets the unknown configuration type.
		foreach (VCConfiguration cfg in (IVCCollection)VCProj.Configurations)
			cfg.ConfigurationType = ConfigurationTypes.typeUnknown;

		return new VCProjectAdapter(DTE, VCProj, localFilter, localHeaderFilter, proj.FullName);
	}

	/// <summary>
	/// The first pass matches extension lists, and the last filter containing "cpp" or "hpp" wins
	/// each role. A second, case-insensitive pass by "source files" or "header files" fills only
	/// the roles still empty. The first filter is the final fallback, and a project with no filters
	/// leaves both null.
	/// </summary>
	internal static VCProjectAdapter CreateAdapter(Solution DTE, EnvDTE.Project p)
	{
		VCProject prj = p.Object as VCProject;
		if (prj == null)
			return null;

		VCFilter firstFilter = null;
		VCFilter cppFilter = null;
		VCFilter hFilter = null;

		foreach (VCFilter f in (IVCCollection)prj.Filters)
		{
			if (firstFilter == null)
				firstFilter = f;

			if (f.Filter != null)
			{
				if (f.Filter.Contains("cpp"))
					cppFilter = f;
				if (f.Filter.Contains("hpp"))
					hFilter = f;
			}
		}

		if (cppFilter == null || hFilter == null)
		{
			foreach (VCFilter f in (IVCCollection)prj.Filters)
			{
				if (firstFilter == null)
					firstFilter = f;

				if (f.Name != null)
				{
					if (cppFilter == null && f.Name.ToLower().Contains("source files"))
						cppFilter = f;
					if (hFilter == null && f.Name.ToLower().Contains("header files"))
						hFilter = f;
				}
			}
		}

		if (cppFilter == null)
			cppFilter = firstFilter;
		if (hFilter == null)
			hFilter = firstFilter;

		return new VCProjectAdapter(DTE, prj, cppFilter, hFilter, p.FullName);
	}

	public VSVersionAdapter.IVCProject AdaptProject(Solution DTE, EnvDTE.Project p)
	{
		return CreateAdapter(DTE, p);
	}

	public string Extension { get { return "vcxproj"; } }
}
