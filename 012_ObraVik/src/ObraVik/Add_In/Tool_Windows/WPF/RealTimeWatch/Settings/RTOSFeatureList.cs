/*
 * Wraps an RTOS profile's analysis features for the settings page, merging saved enabled states
 * with each feature's default; Features is null when the profile lists no analysis features.
 */
using System.Collections.Generic;
using LanlaLix.Logic;
using System.Linq;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	public class RTOSFeatureWrapper
	{
		public string Name { get; set; }
		public bool IsEnabled { get; set; }
		public string ID;
	}

	public class RTOSFeatureList
	{
		public string RTOSName { get; set; }
		public RTOSFeatureWrapper[] Features { get; set; }

		public RTOSFeatureList(EmbeddedRTOSProfile profile, Dictionary<string, bool> configuration)
		{
			RTOSName = profile.Name;
			Features = profile.AnalysisFeatures?.Select(f => new RTOSFeatureWrapper { Name = f.UserFriendlyName, ID = f.ID, IsEnabled = IsFeatureEnabled(f, configuration)}).ToArray();
		}

		/// <summary>
		/// A saved value wins when its ID is present; otherwise the feature's default applies, and
		/// a null dictionary means defaults throughout. E.g. a saved entry of false for a feature
		/// that is enabled by default gives false.
		/// </summary>
		private static bool IsFeatureEnabled(AnalysisFeature feature, Dictionary<string, bool> configuration)
		{
			bool enabled = false;
			if(configuration?.TryGetValue(feature.ID, out enabled) == true)
				return enabled;
			return feature.EnabledByDefault;
		}
	}
}
