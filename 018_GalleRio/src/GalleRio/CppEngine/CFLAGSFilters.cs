/*
 * Decides which compiler flags to keep, using semicolon-separated lists of exact flags, exact
 * flags that take an argument, and flag prefixes.
 */
using System;
using System.Collections.Generic;

namespace GalleRio.CppEngine
{
    public class CFLAGSFilters
    {
        public string CacheHint;
        public readonly Dictionary<string, bool> IncludedFlags = new Dictionary<string, bool>();
        public readonly List<string> IncludedPrefixes = new List<string>();

        public CFLAGSFilters(string cflags, string cflagsWithArg, string prefixes, string cacheHint)
        {
            if (cflags != null)
                foreach (var flag in cflags.Split(';'))
                    IncludedFlags[flag] = false;

            // Runs after the plain list, so a flag named in both lists ends up marked as taking an
            // argument.
            if (cflagsWithArg != null)
                foreach (var flag in cflagsWithArg.Split(';'))
                    IncludedFlags[flag] = true;

            if (prefixes != null)
                foreach (var prefix in prefixes.Split(';'))
                    IncludedPrefixes.Add(prefix);

            CacheHint = cacheHint;
        }

        /// <summary>
        /// Returns false to keep the flag. With cflagsWithArg "-I" and prefixes "-D", "-I" is kept
        /// with hasArg true, "-DX" is kept with hasArg false, and "-Wall" is skipped.
        /// </summary>
        public bool ShouldSkipFlag(string flg, out bool hasArg)
        {
            if (IncludedFlags.TryGetValue(flg, out hasArg))
                return false;

            foreach (var prefix in IncludedPrefixes)
            {
                if (flg.StartsWith(prefix))
                {
                    hasArg = false;
                    return false;
                }
            }

            return true;
        }
    }
}
