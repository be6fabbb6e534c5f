/*
 * Property-page controller that moves the embedded debug subsystem's dynamic analysis settings
 * between the project and a DynamicAnalysisSettingsPage. After AttachToProject supplies the
 * project context, LoadSettings checks that the debug method supports live memory, detects the
 * RTOS in the built ELF file, loads the hookable function list and looks for stack usage files,
 * filling either the page's values or its error texts. StoreSettings copies the page's values back
 * into the settings object. The page's fix buttons call back here: _FixType, chosen during
 * loading, decides which project change is requested through OneWayTransformRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using LanlaLix.Logic;
using ObraVik.Add_In.Tool_Windows;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.BuildSystem.VC;
using ObraVik.Properties;
using ObraVik.VSSpecific;
using ObraVik.Wrappers;
using VSVersionAdapter;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	class DynamicAnalysisSettingsPageController : IPropertyPageController2, IPropertyPageController2Ex, IOneWayTransformingPropertyPage
	{
		/// <summary>
		/// Each call makes a new controller that is already attached to the given project context;
		/// ctx2 is passed through, but AttachToProject does not keep it.
		/// </summary>
		internal class Stub : SettingsPageStubFromDataContext, IPropertyPageStub
		{
			public IPropertyPageController2Ex CreatePageFromDataContext(ProjectContext newProjectContext, IVCConfiguration2 ctx2)
			{
				var page = new DynamicAnalysisSettingsPageController();
				page.AttachToProject(newProjectContext, ctx2);
				return page;
			}

            public System.Drawing.Image Icon => Resources.chart32;

			public int SortOrder => 0x30000a;

            public string Title => "Dynamic Analysis";
		}

		ProjectContext _ProjectContext;
		/// <summary>
		/// Set by LoadSettings to record which problem the hookable-function fix should repair;
		/// with None the fix handler does nothing.
		/// </summary>
		ProjectFixType _FixType = ProjectFixType.None;
		public System.Windows.Forms.Control Control => null;

		public UIElement WPFControl => _Page;

		/// <summary>
		/// Exactly one page per controller, created together with it and exposed through
		/// WPFControl; Control returns null because the page is WPF only.
		/// </summary>
		DynamicAnalysisSettingsPage _Page = new DynamicAnalysisSettingsPage();

		public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.None;

		public event SettingsChangedEventHandler SettingsChanged;
		public DynamicAnalysisSettingsPageController()
		{
			_Page.SettingsChanged += _Page_SettingsChanged;
			_Page.FixSettings += _Page_FixSettings;
			// The stack-usage fix is forwarded directly as a transform request, with FixStackUsage
			// as the callback.
			_Page.FixStackUsage += (s, e) => OneWayTransformRequested(this, FixStackUsage);
		}
		public event OneWayTransformProjectRequested OneWayTransformRequested;


		private enum ProjectFixType
		{
			None,
			MissingFramework,
			MissingRelocationRecords
		}

		private void _Page_FixSettings(object sender, RoutedEventArgs e)
		{
			IVCProject2 ideProject = null;
			switch (_FixType)
			{
				case ProjectFixType.MissingFramework:
					{
						VCProjectHelpers.AddProfilerFramework(_ProjectContext, (VCIDEConfiguration)_ProjectContext.CurrentConfiguration);

						// The callback must run before OneWayTransformRequested returns, because
						// ideProject is read immediately afterwards; the project object it
						// captures is needed to save the subsystem settings.
						OneWayTransformRequested(this, (prj, cfg, newContext, fctx) =>
						{
							ideProject = prj;
							newContext.ApplyCustomization(BuildCustomizationStage.LinkerSettings);
							newContext.DifferenceFrom(prj, null);
							fctx.CommitChanges();
						});

						if (ideProject == null)
							throw new Exception("Could get an IDE Project Object for the current project");

						VCProjectHelpers.SaveSubsystemSettings(ideProject, (VCIDEConfiguration)_ProjectContext.CurrentConfiguration, true);
						break;
					}
				case ProjectFixType.MissingRelocationRecords:
					// Only linker settings are reapplied; the user is then told to rebuild,
					// because the relocation records appear only in a newly built ELF.
					OneWayTransformRequested(this, (prj, cfg, newContext, fctx) =>
					{
						newContext.ApplyCustomization(BuildCustomizationStage.LinkerSettings);
						newContext.DifferenceFrom(prj, null);
					});

					MessageHelpers.ShowMessage("Project properties updated. Please build your project and reopen this window.");
					break;
			}
		}

		/// <summary>
		/// Transform callback for the stack-usage fix: applies the instrumented-functions build
		/// customization to the new context, calls DifferenceFrom against the project, and then
		/// asks for a rebuild.
		/// </summary>
		void FixStackUsage(IVCProject2 prj, IVCConfiguration cfg, ProjectContext newContext, PropertyFilterContext fctx)
		{
			newContext.ApplyCustomization(BuildCustomizationStage.InstrumentedFuncts);
			newContext.DifferenceFrom(prj, null);
			MessageHelpers.ShowMessage("Project properties updated. Please build your project and reopen this window.");
		}
		private void _Page_SettingsChanged(object sender, RoutedEventArgs e)
		{
			SettingsChanged?.Invoke(this, SettingsChangedEventArgs.Empty);
		}

		/// <summary>
		/// Overwrites whole sections of the evaluated subsystem settings with the page's current
		/// values; if the page's InstrumentedFunctions or RTOSAnalysisFeatures is null, null is
		/// stored.
		/// </summary>
		public void StoreSettings(object settingsObject, EvaluationContext ectx)
		{
			var evaluated = settingsObject.GetCurrentSettings<EmbeddedDebugSubsystemSettings>();
			evaluated.DynamicAnalysisSettings.RealTimeWatch = _Page.RealTimeWatchSettings;
			evaluated.DynamicAnalysisSettings.StackVerifier = _Page.StackVerifierSettings;
			evaluated.DynamicAnalysisSettings.InstrumentedFunctions = _Page.InstrumentedFunctions;
			// Only the ID and enabled state of each feature are stored, because display names come
			// from the detected RTOS profile on the next load.
			evaluated.DynamicAnalysisSettings.RTOSFeatures = _Page.RTOSAnalysisFeatures?.Features.Select(f => new RTOSFeatureSetting { FeatureID = f.ID, Enabled = f.IsEnabled }).ToArray();
		}

		/// <summary>
		/// Returns silently before a project is attached or when the current configuration is not a
		/// VCIDEConfiguration. Otherwise it runs four sections, each in its own try block, so a
		/// failure shows as that section's error text while the later sections still load; only a
		/// live-memory failure returns early.
		/// </summary>
		public void LoadSettings(object settingsObject, object pendingChanges)
		{
			if (_ProjectContext == null)
				return;

			var ideConfig = _ProjectContext.CurrentConfiguration as VCIDEConfiguration;
			if (ideConfig == null)
				return;

			var evaluated = settingsObject.GetCurrentSettings<EmbeddedDebugSubsystemSettings>();
			// Any exception here, including a failed cast of the created engine, becomes
			// RealTimeAnalysisError and ends loading, so the RTOS, hookable, stack and settings
			// properties keep whatever they held before.
			try
			{
				var subsys = _ProjectContext.GetSubsystem<EmbeddedDebugSubsystem>();
				if (subsys == null)
					throw new Exception("Embedded debugger settings can only be used with embedded debug subsystem!");

				var method = (BSPEngine.LoadedBSP.LoadedDebugMethod)subsys.CreateCurrentWDEngine(ideConfig.FullProperties, null, true);
				if (method?.LiveMemoryEngine == null)
					throw new Exception("Dynamic analysis is only supported for ARM targets and debug methods with Live Variable support");

				_Page.RealTimeAnalysisError = null;
			}
			catch (Exception ex)
			{
				_Page.RealTimeAnalysisError = ex.Message;
				return;
			}

			try
			{
				// RTOS detection needs the built ELF file; if it is missing, both this section and
				// the hookable section report that.
				var execPath = _ProjectContext.OutputELFPath;
				if (!File.Exists(execPath))
					throw new Exception($"{Path.GetFileName(execPath)} does not exist. Cannot detect RTOS.");

				using (var elf = new Elf32File(execPath))
				{
					// Relocation-related symbols are grouped by raw name into a lookup and passed,
					// together with the ARM settings read from the ELF, to DetectRTOS; a null
					// profile means no RTOS was recognized.
					var profile = EmbeddedDebugSubsystem.DetectRTOS(elf.GetRelocationRelatedSymbols(Elf32File.RelocationSearchOption.IncludeActualRelocsAndCalls, true, true).ToLookup(s => s.RawName), ((ElfFileBase)elf).LSLExtData.ArmSettings);
					if (profile == null)
						throw new Exception($"No RTOS detected in {Path.GetFileName(execPath)}");
					// Saved feature states become an ID-to-enabled dictionary, so RTOSFeatureList
					// can prefer them over each feature's default.
					_Page.RTOSAnalysisFeatures = new RTOSFeatureList(profile, CollectionHelpers.MakeDictionary(evaluated.DynamicAnalysisSettings.RTOSFeatures, f => new KeyValuePair<string, bool>(f.FeatureID, f.Enabled)));
				}

				_Page.MissingRTOSError = null;
			}
			catch (Exception ex)
			{
				// The feature list is cleared so that features from an earlier load are not shown
				// next to the error.
				_Page.MissingRTOSError = ex.Message;
				_Page.RTOSAnalysisFeatures = null;
			}

			try
			{
				// The error, fix text and fix type are reset first, so a problem found in an
				// earlier load does not linger.
				_Page.HookableFunctionError = null;
				_Page.HookableFunctionFixText = null;
				_FixType = ProjectFixType.None;

				// A result of -1 means the profiler framework ID is not among the configuration's
				// frameworks, so the fix will add that framework.
				if (CollectionHelpers.IndexOf(ideConfig.ProfilingFramework?.FrameworkIDs, id => id == "com.dravidor.embedded.semihosting_and_profiler") == -1)
				{
					_FixType = ProjectFixType.MissingFramework;
					_Page.HookableFunctionError = "The project does not reference the profiler framework.";
					_Page.HookableFunctionFixText = "Add reference automatically.";
				}
				else
				{
					var execPath = _ProjectContext.OutputELFPath;
					if (!File.Exists(execPath))
						throw new Exception($"{Path.GetFileName(execPath)} does not exist. Please build it in order to select instrumented functions.");

					// The saved include and exclude lists, either of which may be null, go to the
					// loader together with the ELF path.
					var hookables = PotentiallyHookableSymbol.LoadHookableSymbols(_ProjectContext.OutputELFPath, evaluated.DynamicAnalysisSettings.InstrumentedFunctions?.IncludedFunctions, evaluated.DynamicAnalysisSettings.InstrumentedFunctions?.ExcludedFunctions);
					// When no symbol is Hookable, the list is still assigned below, but the fix
					// switches to enabling relocation records.
					if (hookables.FirstOrDefault(s => s.Hookability == HookabilityStatus.Hookable) == null)
					{
						_Page.HookableFunctionError = $"{Path.GetFileName(_ProjectContext.OutputELFPath)} does not contain any relocation records.";
						_FixType = ProjectFixType.MissingRelocationRecords;
						_Page.HookableFunctionFixText = "Enable relocation record generation";
					}

					// When no instrumented-function settings were saved, both explicit end
					// addresses become 0 and selected-only instrumentation becomes false.
					_Page.HookableFunctions = new HookableSymbolList(hookables)
					{
						ExplicitEndOfFLASH = evaluated.DynamicAnalysisSettings.InstrumentedFunctions?.ExplicitEndOfFLASH ?? 0,
						ExplicitEndOfRAM = evaluated.DynamicAnalysisSettings.InstrumentedFunctions?.ExplicitEndOfRAM ?? 0,
						InstrumentSelectedFunctionsOnly = evaluated.DynamicAnalysisSettings.InstrumentedFunctions?.InstrumentSelectedFunctionsOnly ?? false
					};
				}
			}
			catch (Exception ex)
			{
				_Page.HookableFunctionError = ex.Message;
			}

			// A failed search is only logged, and StackReportFilesMissing keeps its previous
			// value.
			try
			{
				var files = _ProjectContext.FindStackUsageFiles();
				Logger.Instance.Info("Stack usage database: " + files.StackUsageDirectoryPath);
				_Page.StackReportFilesMissing = files.Missing;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "failed to search for stack usage files");
			}
			// These lines run even when the RTOS, hookable or stack sections failed; missing
			// sections are replaced by new default objects so the page always has a settings
			// object to edit.
			_Page.StackVerifierSettings = evaluated.DynamicAnalysisSettings.StackVerifier ?? new StackVerifierSettings();
			_Page.RealTimeWatchSettings = evaluated.DynamicAnalysisSettings.RealTimeWatch ?? new RealTimeWatchSettings();
		}

		/// <summary>
		/// Only stores the context, which LoadSettings needs before it does anything; ctx2 is not
		/// kept, and the method always returns true.
		/// </summary>
		public bool AttachToProject(ProjectContext newProjectContext, IVCConfiguration2 ctx2)
		{
			_ProjectContext = newProjectContext;
			return true;
		}
	}
}
