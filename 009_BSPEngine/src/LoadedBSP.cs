namespace BSPEngine
{
    /// <summary>
    /// A board support package as the program holds it: its devices, debug methods and samples.
    /// </summary>
    public class LoadedBSP
    {
        public LoadedMCU[] MCUs = new LoadedMCU[0];

        /// <summary>
        /// The two arrays one after the other; null when both are null, the other one when one is null.
        /// </summary>
        public static T[] Combine<T>(T[] first, T[] second)
        {
            if (first == null)
                return second;
            if (second == null)
                return first;
            T[] result = new T[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }

        /// <summary>
        /// The two strings joined by the separator; the other one when one is null or empty.
        /// </summary>
        public static string Combine(string first, string second, string separator)
        {
            if (string.IsNullOrEmpty(first))
                return second;
            if (string.IsNullOrEmpty(second))
                return first;
            return first + separator + second;
        }

        /// <summary>
        /// A device of the BSP. ExpandedMCU is its description with everything it inherits filled in.
        /// </summary>
        public class LoadedMCU
        {
            public LoadedBSP BSP;
            public MCU ExpandedMCU;
        }

        /// <summary>
        /// A device chosen for a project; a BSP's configurator is made for it.
        /// </summary>
        public class ConfiguredMCU : LoadedMCU
        {
        }

        /// <summary>
        /// A debug method the BSP offers. Extension is set when a plug-in of the BSP supplies its own settings
        /// control for it.
        /// </summary>
        public class LoadedDebugMethod
        {
            public DebugMethod Method;
            public ICustomBSPConfiguratorProvider Extension;
            /// <summary>What reads the target's memory while it runs (live variables, real-time watch); null when the method cannot</summary>
            public GalleRio.IBackgroundMemoryAccessor LiveMemoryEngine;

            public override string ToString()
            {
                return Method == null ? base.ToString() : (Method.UserFriendlyName ?? Method.ID);
            }
        }

        public class LoadedSample
        {
            public EmbeddedProjectSample Sample;

            public override string ToString()
            {
                return Sample == null ? base.ToString() : Sample.Name;
            }
        }
    }
}
