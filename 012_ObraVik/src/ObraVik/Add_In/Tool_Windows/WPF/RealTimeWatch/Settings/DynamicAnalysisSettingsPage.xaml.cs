/*
 * WPF user control for dynamic analysis settings that keeps its state in dependency properties, so
 * the values can be bound and assigned from outside. The controller fills in the settings objects,
 * the RTOS feature list, the hookable function list and the error and fix texts, then later reads
 * them back. Edits and button clicks are re-raised as the SettingsChanged, FixSettings and
 * FixStackUsage events for the controller to act on. InstrumentedFunctions is computed on each
 * read from the hookable list and the explicit-memory checkbox, which turns the current selection
 * into a settings object.
 */
using System.Windows;
using System.Windows.Controls;
using LanlaLix.Logic;
using ObraVik.Backend.Subsystems.Debugging;
using VSVersionAdapter;
using System.Linq;
using ObraVik.Properties;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	/// <summary>
	/// Interaction logic for DynamicAnalysisSettingsPage.xaml
	/// </summary>
	public partial class DynamicAnalysisSettingsPage : UserControl
	{
		public DynamicAnalysisSettingsPage()
		{
			InitializeComponent();
		}

		public StackVerifierSettings StackVerifierSettings
		{
			get => (StackVerifierSettings)GetValue(StackVerifierSettingsProperty);
			set => SetValue(StackVerifierSettingsProperty, value);
		}

		public RealTimeWatchSettings RealTimeWatchSettings
		{
			get => (RealTimeWatchSettings)GetValue(RealTimeWatchSettingsProperty);
			set => SetValue(RealTimeWatchSettingsProperty, value);
		}

		public event RoutedEventHandler SettingsChanged;
		/// <summary>
		/// Re-raises as SettingsChanged with the page itself as sender, so listeners do not depend
		/// on which child control changed.
		/// </summary>
		private void OnSettingsChanged(object sender, RoutedEventArgs e)
		{
			SettingsChanged?.Invoke(this, e);
		}

		public RTOSFeatureList RTOSAnalysisFeatures
		{
			get => (RTOSFeatureList)GetValue(RTOSAnalysisFeaturesProperty);
			set => SetValue(RTOSAnalysisFeaturesProperty, value);
		}

		/// <summary>
		/// Set from the stack-usage file search, and stays at its previous value if that search
		/// throws.
		/// </summary>
		public bool StackReportFilesMissing
		{
			get => (bool)GetValue(StackReportFilesMissingProperty);
			set => SetValue(StackReportFilesMissingProperty, value);
		}

		public HookableSymbolList HookableFunctions
		{
			get => (HookableSymbolList)GetValue(HookableFunctionsProperty);
			set => SetValue(HookableFunctionsProperty, value);
		}

		/// <summary>
		/// Error text for the hookable-function section; HookableFunctionFixText holds the label of
		/// the matching fix action, and both are null when there is nothing to fix.
		/// </summary>
		public string HookableFunctionError
		{
			get => (string)GetValue(HookableFunctionErrorProperty);
			set => SetValue(HookableFunctionErrorProperty, value);
		}

		public string MissingRTOSError
		{
			get => (string)GetValue(MissingRTOSErrorProperty);
			set => SetValue(MissingRTOSErrorProperty, value);
		}

		public string HookableFunctionFixText
		{
			get => (string)GetValue(HookableFunctionFixTextProperty);
			set => SetValue(HookableFunctionFixTextProperty, value);
		}


		public event RoutedEventHandler FixSettings;
		public event RoutedEventHandler FixStackUsage;
		/// <summary>
		/// Forwards the click unchanged; which repair runs is decided by the listener, not here.
		/// </summary>
		private void FixSettings_Click(object sender, RoutedEventArgs e)
		{
			FixSettings?.Invoke(this, e);
		}

		/// <summary>
		/// Builds a new settings object on every read and returns null when no hookable list has
		/// been assigned, e.g. when the profiler framework is missing or the ELF file could not be
		/// read.
		/// </summary>
		public InstrumentedFunctionSettings InstrumentedFunctions
		{
			get
			{
				var hookableFunctions = HookableFunctions;
				if (hookableFunctions == null)
					return null;

				// Only symbols whose status is Hookable are recorded: checked ones go to
				// IncludedFunctions and unchecked ones to ExcludedFunctions, while symbols with
				// any other status appear in neither, so their checkbox state is not saved. E.g.
				// three hookable symbols, two of them checked, plus one non-hookable symbol give
				// two included names and one excluded name.
				var ret = new InstrumentedFunctionSettings
				{
					IncludedFunctions = hookableFunctions.Where(f => f.Selected && f.Hookability == HookabilityStatus.Hookable).Select(f => f.Name).ToArray(),
					ExcludedFunctions = hookableFunctions.Where(f => !f.Selected && f.Hookability == HookabilityStatus.Hookable).Select(f => f.Name).ToArray()
				};

				// IsChecked is a nullable bool, so the comparison with true treats an
				// indeterminate state as unchecked; while the box is unticked the FLASH/RAM end
				// addresses are not copied, so they are dropped on save even though the list still
				// holds them.
				if (cbExplicitMemory.IsChecked == true)
				{
					ret.ExplicitEndOfFLASH = hookableFunctions.ExplicitEndOfFLASH;
					ret.ExplicitEndOfRAM = hookableFunctions.ExplicitEndOfRAM;
				}

				ret.InstrumentSelectedFunctionsOnly = hookableFunctions.InstrumentSelectedFunctionsOnly;
				return ret;
			}
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Unlike OnSettingsChanged, this passes the text box itself as sender; the
			// controller's handler ignores the sender.
			SettingsChanged?.Invoke(sender, e);
		}

		private void FixStackUsage_Click(object sender, RoutedEventArgs e)
		{
			FixStackUsage?.Invoke(this, e);
		}

		/// <summary>
		/// Set when the debug method cannot provide live memory access; while it is non-null, the
		/// other sections were not reloaded in that pass.
		/// </summary>
		public string RealTimeAnalysisError
		{
			get => (string)GetValue(RealTimeAnalysisErrorProperty);
			set => SetValue(RealTimeAnalysisErrorProperty, value);
		}

		/// <summary>
		/// Each property is registered with this control as owner and defaults to null, or to false
		/// for StackReportFilesMissing, until the controller assigns it.
		/// </summary>
		public static readonly DependencyProperty StackVerifierSettingsProperty = DependencyProperty.Register("StackVerifierSettings", typeof(StackVerifierSettings), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty RealTimeWatchSettingsProperty = DependencyProperty.Register("RealTimeWatchSettings", typeof(RealTimeWatchSettings), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty RTOSAnalysisFeaturesProperty = DependencyProperty.Register("RTOSAnalysisFeatures", typeof(RTOSFeatureList), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty StackReportFilesMissingProperty = DependencyProperty.Register("StackReportFilesMissing", typeof(bool), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(false));
		public static readonly DependencyProperty HookableFunctionsProperty = DependencyProperty.Register("HookableFunctions", typeof(HookableSymbolList), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty HookableFunctionErrorProperty = DependencyProperty.Register("HookableFunctionError", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty MissingRTOSErrorProperty = DependencyProperty.Register("MissingRTOSError", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty HookableFunctionFixTextProperty = DependencyProperty.Register("HookableFunctionFixText", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		public static readonly DependencyProperty RealTimeAnalysisErrorProperty = DependencyProperty.Register("RealTimeAnalysisError", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
	}
}
