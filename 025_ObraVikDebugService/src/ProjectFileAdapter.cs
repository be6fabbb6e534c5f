/*
 * Wraps one Visual C++ project file so callers can change its build exclusion, macros, path, item
 * type and custom properties through IProjectFile. Every per-configuration method walks the file's
 * FileConfigurations collection and matches configurations by exact name. Methods that read a
 * value return the first match, with a default when none matches, while ExcludeFromBuild sets
 * every configuration of that name.
 */
using System;
using Microsoft.VisualStudio.VCProjectEngine;
using VSVersionAdapter;

class ProjectFileAdapter : IProjectFile
{
    private VCFile source;

    public ProjectFileAdapter(VCFile source)
    {
        this.source = source;
    }

    public string FullPath { get { return source.FullPath; } }

    public void ExcludeFromBuild(string configurationName, bool excludeFromBuild)
    {
        IVCCollection configs = (IVCCollection)source.FileConfigurations;
        // The loop reads indices 1 through Count inclusive, which is the 1-based range of
        // IVCCollection.Item.
        for (int i = 1; i <= configs.Count; i++)
        {
            VCFileConfiguration config = (VCFileConfiguration)configs.Item(i);
            // The name check is ordinal and case-sensitive; there is no break, so each
            // configuration with this name is changed.
            if (config.Name == configurationName)
                config.ExcludedFromBuild = excludeFromBuild;
        }
    }

    public string ExpandMacros(string configName, string macro)
    {
        IVCCollection configs = (IVCCollection)source.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
        {
            VCFileConfiguration config = (VCFileConfiguration)configs.Item(i);
            if (config.Name == configName)
                return config.Evaluate(macro);
        }
        // Returns null when no configuration has this name, so callers cannot tell that apart from
        // a macro that evaluates to null.
        return null;
    }

    public void ReplaceRelativePath(string newRelative)
    {
        source.RelativePath = newRelative;
    }

    public bool IsExcludedFromBuild(string configName)
    {
        IVCCollection configs = (IVCCollection)source.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
        {
            VCFileConfiguration config = (VCFileConfiguration)configs.Item(i);
            if (config.Name == configName)
                return config.ExcludedFromBuild;
        }

        // An unknown configuration name is reported as not excluded.
        return false;
    }


    public string ItemType
    {
        get { return source.ItemType; }
        set { source.ItemType = value; }
    }

    public void ExcludeFromAllConfigurations(bool excludeFromAllConfigurations)
    {
        IVCCollection configs = (IVCCollection)source.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
            ((VCFileConfiguration)configs.Item(i)).ExcludedFromBuild = excludeFromAllConfigurations;
    }

    public string GetCustomPropertyValue(string configName, string propertyName)
    {
        IVCCollection configs = (IVCCollection)source.FileConfigurations;
        for (int i = 1; i <= configs.Count; i++)
        {
            VCFileConfiguration config = (VCFileConfiguration)configs.Item(i);
            if (config.Name == configName)
            {
                // The exception is thrown only when the named configuration exists but its tool
                // has no rule property storage.
                var s1 = config.Tool as IVCRulePropertyStorage;
                if (s1 == null)
                    throw new InvalidOperationException("The file item does not contain any custom properties");

                return s1.GetEvaluatedPropertyValue(propertyName);
            }
        }

        // No matching configuration gives null rather than the exception above.
        return null;
    }
}
