/*
 * Wraps one VCFile to expose its full path, its build exclusion per configuration, changes to its
 * relative path, and its evaluated custom properties. Each per-configuration method walks the
 * file's configurations and matches names to the given configuration name exactly, with case
 * counted.
 */
using System;
using VSVersionAdapter;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter2012
{
    class ProjectFile : IProjectFile
    {
        public ProjectFile(VCFile file)
        {
            _File = file;
        }

        public string FullPath
        {
            get { return _File.FullPath; }
        }

        public void ExcludeFromBuild(string configurationName, bool exclude)
        {
            IVCCollection fileConfigs = _File.FileConfigurations as IVCCollection;
            // Indices run from 1 to Count. Every configuration whose name matches is updated, and
            // a name that matches none changes nothing.
            for (int i = 1; i <= fileConfigs.Count; i++)
            {
                VCFileConfiguration fc = (VCFileConfiguration)fileConfigs.Item(i);
                if (fc.Name == configurationName)
                    fc.ExcludedFromBuild = exclude;
            }
        }

        public void ReplaceRelativePath(string newRelativePath)
        {
            _File.RelativePath = newRelativePath;
        }

        public bool IsExcludedFromBuild(string configurationName)
        {
            IVCCollection fileConfigs = _File.FileConfigurations as IVCCollection;
            for (int i = 1; i <= fileConfigs.Count; i++)
            {
                VCFileConfiguration fc = (VCFileConfiguration)fileConfigs.Item(i);
                if (fc.Name == configurationName)
                    return fc.ExcludedFromBuild;
            }
            // A name with no matching configuration is reported as not excluded.
            return false;
        }

        public string GetCustomPropertyValue(string cfgName, string propertyName)
        {
            IVCCollection fileConfigs = _File.FileConfigurations as IVCCollection;
            for (int i = 1; i <= fileConfigs.Count; i++)
            {
                VCFileConfiguration fc = (VCFileConfiguration)fileConfigs.Item(i);
                if (fc.Name == cfgName)
                {
                    // The file's tool for the matched configuration must expose rule property
                    // storage, or InvalidOperationException is thrown. A name that matches no
                    // configuration returns null.
                    IVCRulePropertyStorage obj = fc.Tool as IVCRulePropertyStorage;
                    if (obj == null)
                        throw new InvalidOperationException("The file item does not contain any custom properties");
                    return obj.GetEvaluatedPropertyValue(propertyName);
                }
            }
            return null;
        }

        VCFile _File;
    }
}
