/*
 * Adapts a VCProjectEngine VCConfiguration to the IVCConfiguration interface by forwarding names,
 * output directory, macro evaluation, rule-based properties and design-time builds to the wrapped
 * object. Switching to a makefile or MSBuild configuration rewrites ConfigurationType and returns
 * a new NMakeConfiguration or MSBuildConfiguration that wraps the same object, and IsMakefile
 * reads that type back. Design-time build results pass through nested adapters that expose each
 * target's items as item specs and metadata.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.VCProjectEngine;
using OleInterop = Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using VSShellInterop = Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project.Contracts.INTERNAL.VS2010ONLY;
using Microsoft.Build.Exceptions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Project;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using VSVersionAdapter;

internal class VCConfigurationAdapter : IVCConfiguration
{
    VCConfiguration _Configuration;

    /// <summary>
    /// Protected, so only derived classes can create an instance.
    /// </summary>
    protected VCConfigurationAdapter(VCConfiguration config)
    {
        _Configuration  = config;
    }

    /// <summary>
    /// After this call the field is null, so any later member access throws NullReferenceException.
    /// </summary>
    public void Remove()
    {
        (_Configuration.project as VCProject).RemoveConfiguration(_Configuration);
		_Configuration = null;
    }

    public string ConfigName
    {
        get
        {
            return _Configuration.ConfigurationName;
        }
        set
        {
            // A null name is stored as an empty string.
            if (value == null)
                value = "";
            _Configuration.ConfigurationName = value;
        }
    }

    public string DisplayName
    {
        get
        {
            return _Configuration.Name;
        }
        set
        {
            if (value == null)
                value = "";
            _Configuration.Name = value;
        }

    }

    public bool IsMakefile
    {
        get {            
            // A configuration counts as a makefile exactly when its type is typeUnknown. The two
            // enums are compared as int values.
            return (int)_Configuration.ConfigurationType == (int)Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeUnknown;
        }
    }

    public string OutputDir { get { return _Configuration.OutputDirectory; } set { _Configuration.OutputDirectory = value; } }


    public virtual IMakeConfiguration ConvertToMakefileConfiguration()
    {
        // Writing typeUnknown makes IsMakefile return true. The returned object wraps this same
        // configuration, not a copy.
        _Configuration.ConfigurationType = Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeUnknown;
        return new NMakeConfiguration(_Configuration);
    }

    public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
    {
		// Writing typeApplication makes IsMakefile return false.
		_Configuration.ConfigurationType = Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeApplication;
        return new MSBuildConfiguration(_Configuration);
    }

    public void DisableDefaultIncludeDirs()
    {
        VCPlatform p = (VCPlatform)_Configuration.Platform;
        // These are cleared on the platform object returned by the configuration, not on the
        // configuration itself.
        p.IncludeDirectories = "";  //We don't want them to cover up the project ones we set
        p.ReferenceDirectories = "";
        p.LibraryDirectories = ""; // don't want the default lib dirs to confuse our project
    }

    public string BuildArguments
    {
        // The macros are left unexpanded here; ExpandMacros can resolve them against this
        // configuration.
        get { return " \"/config:$(Configuration)\" \"/platform:$(Platform)\"";}


    }
    public string PlatformName { get { return ((VCPlatform)_Configuration.Platform).Name; } }

    public string ExpandMacros(string value)
    {
        return _Configuration.Evaluate(value);
    }


    /// <summary>
    /// An unknown ruleset name throws ArgumentException. The evaluated flag chooses between the
    /// evaluated value and the raw stored value.
    /// </summary>
    public string GetCustomPropertyValue(string ruleset, string property, bool evaluated)
    {
        var rule = _Configuration.Rules.Item(ruleset) as IVCRulePropertyStorage;
        if (rule == null)
            throw new ArgumentException("Invalid ruleset name: " + ruleset);
        if (!evaluated)
            return rule.GetUnevaluatedPropertyValue(property);
        return rule.GetEvaluatedPropertyValue(property);
    }

    public void SetCustomPropertyValue(string ruleset, string property, string value)
    {
        var rule = _Configuration.Rules.Item(ruleset) as IVCRulePropertyStorage;
        if (rule == null)
            throw new ArgumentException("Invalid ruleset name: " + ruleset);

        rule.SetPropertyValue(property, value);
    }

    public IMSBuildResultWrapper BuildDesignTimeTargets(params string[] designTimeTargets)
    {
        // GetProjectBuild is a non-public instance method reached by reflection. The build is then
        // given TimeSpan.MaxValue as its time limit.
        var projectBuild = (IBuildProject)_Configuration.GetType().GetMethod("GetProjectBuild", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(_Configuration, new object[0]);
        return new MSBuildResultAdapter(projectBuild.Build(TimeSpan.MaxValue, true, designTimeTargets, null, null));
    }

    public bool TryRegisterPropertyChangeHandler(EventHandler handler)
    {
        try
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    private class MSBuildResultAdapter : IMSBuildResultWrapper
    {
        private IBuildResult res;

        public MSBuildResultAdapter(IBuildResult res)
        {
            this.res = res;
        }

        public IMSBuildTargetOutput GetTargetOutput(string target)
        {
            // The target name must be among the build's results, or the dictionary indexer throws.
            return new TargetOutputAdapter(res.MSBuildResult.ResultsByTarget[target]);
        }
        private class TargetItemAdapter : IMSBuildTargetItem
        {
            private ITaskItem i;

            public TargetItemAdapter(ITaskItem i)
            {
                this.i = i;
            }

            public string ItemSpec
            {
                get
                {
                    return i.ItemSpec;
                }
            }

            public string GetMetadata(string metadataName)
            {
                return i.GetMetadata(metadataName);
            }
        }
        private class TargetOutputAdapter : IMSBuildTargetOutput
        {
            private TargetResult r;

            public TargetOutputAdapter(TargetResult r)
            {
                this.r = r;
            }

            public IEnumerable<IMSBuildTargetItem> TargetItems
            {
                get
                {
                    // The query is lazy, so a fresh set of item adapters is made each time
                    // TargetItems is enumerated.
                    return from i in this.r.Items select new TargetItemAdapter(i);
                }
            }
        }
    }
}
