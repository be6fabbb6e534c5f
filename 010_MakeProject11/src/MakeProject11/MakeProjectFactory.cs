/*
 * Creates new Visual C++ projects from the default template, or wraps existing ones, and returns
 * them as MakeProject instances. New projects get three filters with extension lists and every
 * configuration set to typeUnknown. Attached projects have their source and header filters found
 * by searching the filters' extension lists.
 */
using System;
using MakeProjectWrapper;
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;

namespace MakeProject11
{
    public class MakeProjectFactory : IMakeProjectFactory
    {
        public string ProjectExtension
        {
            get
            {
                return "vcxproj";
            }
        }

        public IMakeProject CreateNewProject(EnvDTE.Solution solution, string destination, string fileName, string VSBase, bool exclusive)
        {
            // VSBase is joined to the relative template path with no separator added, so it must
            // end in a path separator. The template file name uses ProjectExtension, giving
            // default.vcxproj.
            Project prj = solution.AddFromTemplate(VSBase + @"..\..\VC\VCWizards\default." + this.ProjectExtension, destination, fileName, exclusive);
            if (prj == null)
                return null;
            VCProject vcProject = (VCProject)prj.Object;
            if (vcProject == null)
                return null;
            VCFilter vfSources = (VCFilter)vcProject.AddFilter("Source files");
            VCFilter vfHeaders = (VCFilter)vcProject.AddFilter("Header files");
            VCFilter vfResources = (VCFilter)vcProject.AddFilter("Resource files");
            vfResources.Filter = "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav";
            vfSources.Filter = "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx";
            vfHeaders.Filter = "h;hpp;hxx;hm;inl;inc;xsd";
            foreach (VCConfiguration cfg in vcProject.Configurations)
            {
                cfg.ConfigurationType = ConfigurationTypes.typeUnknown;
            }

            return new MakeProject(solution, vcProject, vfSources, vfHeaders, prj.FullName);
        }

        internal static IMakeProject WrapProject(Solution solution, Project prj)
        {
           Microsoft.VisualStudio.VCProjectEngine.VCProject vcProject = prj.Object as Microsoft.VisualStudio.VCProjectEngine.VCProject;
                if (vcProject == null)
                    return null;

                VCFilter vfSources = null, vfHeaders = null;

                // Picks filters by substring of their extension lists. With the factory's lists,
                // "cpp;c;cc..." becomes the sources filter and "h;hpp;hxx..." the headers filter,
                // while the resource list matches neither. When several filters match, the last
                // one wins; when none does, the variable stays null.
                foreach (VCFilter vf in vcProject.Filters)
                {
                    if (vf.Filter.Contains("cpp"))
                        vfSources = vf;
                    if (vf.Filter.Contains("hpp"))
                        vfHeaders = vf;
                }

                return new MakeProject(solution, vcProject, vfSources, vfHeaders, prj.FullName);
        }

        public IMakeProject Attach(EnvDTE.Solution solution, EnvDTE.Project prj)
        {
            return WrapProject(solution, prj); // actually nothing needs to be different
        }
    }
}
