/*
 * Holds the C++ language service's user-tunable options as public fields of nested structs, and
 * the field initializers act as the defaults because GetDefaultSettings returns a freshly built
 * instance. Options are grouped by feature: completion, typing, bracket highlighting, indexing,
 * argument hints, error reporting, refactoring, formatting, code map and other options.
 * SettingDescription attributes supply a display title and help text for many fields. Save writes
 * the whole object under HKEY_CURRENT_USER through RegistrySerializer. SynchronizeWithVsSettings
 * and ShouldSkipReflectingField only involve a SettingsSynchronizer after AttachToVsProperties has
 * been called. Fields the initializers leave out keep their type defaults: false, zero, null or
 * the first enum member.
 */
using System.Linq;
using CppEngine.Statements;
using Microsoft.Win32;
using GalleRio.Settings;

namespace CppLanguageService
{
	/// <summary>
	/// Implements IReflectableSettings. Every group is a struct field, so reading a group such as
	/// Indexing into a local variable yields a copy, and changes made to that copy do not reach
	/// this object unless it is assigned back.
	/// </summary>
	public class CppLanguageServiceSettings : IReflectableSettings
	{
		/// <summary>
		/// SuggestNamesWhileTyping is not listed here and starts false. Preferences.DefaultTypeMask
		/// is not set either and starts at 0.
		/// </summary>
		public CodeCompletionSettings CodeCompletion = new CodeCompletionSettings
		   {
			   EnableDeclarationTips = true,
			   ShowInheritedMembersBelow = true,
			   MaxHintLineLength = -1,
			   MaxPrecedingCommentLines = -1,
			   MaxFollowingCommentLines = -1,
			   MaxDeclarationLines = -1,
			   EnableUnderscoreFiltering = true,
			   EnableSmartSuggestionUI = true,
			   InsertBracketsAfterFunctionCalls = true,
			   InsertSpacesAfterFunctionCalls = false,
			   ShowTypeMatchingIcons = true,
			   AutoInsertTemplateBrackets = true,
			   EnableCodeSnippets = true,
			   RequireExtraTabForSnippets = false,
			   Preferences = new CodeCompletionPreferences
			                 {
				                 FilterByName = true,
				                 PrioritizeNonInherited = true,
				                 PrioritizeTypeMatch = true,
				                 HideInaccessibleEntries = true,
			                 },
		   };

		/// <summary>
		/// CommentingStyle.StartOfLine is also the enum's first member, so this default matches
		/// what an unset CommentingStyle field would hold anyway.
		/// </summary>
		public TypingAssistSettings TypingAssist = new TypingAssistSettings
		                                           {
			                                           InsertMatchingBrackets = true,
			                                           InsertBracesAroundSelection = true,
			                                           TrackClipboardHistory = true,
			                                           ClipboardHistorySize = 100,
			                                           MaxClipboardHistoryLines = 10,
			                                           CommentingStyle = CommentingStyle.StartOfLine,
		                                           };

		/// <summary>
		/// ShowAllRelevantLoopStatements is not set and starts false. Per its description,
		/// ReferenceHighlightDelay is the interval after an edit during which reference
		/// highlighting is not performed.
		/// </summary>
		public BracketHighlightSettings BracketHighlight = new BracketHighlightSettings
		                                                   {
			                                                   HighlightLoops = true,
			                                                   HighlightConditionals = true,
			                                                   HighlightPreprocessorDirectives = true,
			                                                   HighlightSwitches = true,
			                                                   MaxUpwardScanDistance = 1000,
			                                                   HighlightSameVariableReferences = true,
			                                                   OutlineCurlyBrackets = true,
			                                                   ReferenceHighlightDelay = 2000,
		                                                   };

		/// <summary>
		/// PreambleThresholdInSeconds is written as 3600*24, which is 86,400 seconds or one day, so
		/// per its description the headers of files modified within the last day are cached. The
		/// GlobalCache numeric and threading values come from SettingsDefaults.DefaultValues, so
		/// changing them there changes these defaults too. All seven Index* flags are switched on
		/// here. Search.TreeBrowserLocalOnlyMode and Other.PreprocessorMacrosHideExpandedSymbols
		/// are omitted and start false.
		/// </summary>
		public IndexingSettings Indexing = new IndexingSettings
		                                   {
			                                   PrecompiledHeaders = new IndexingSettings.PrecompiledHeaderSettings
			                                                        {
				                                                        MaxPrecompiledHeadersPerFile = 3,
				                                                        PrecompiledHeaderRefThreshold = 10,
				                                                        PreambleThresholdInSeconds = 3600*24,
			                                                        },

			                                   Search = new IndexingSettings.SearchSettings
			                                            {
				                                            GoToDefinitionTimeout = 500,
				                                            FindDefinitionScope = ProjectSearchMode.EntireSolution,
				                                            FindReferencesScope = ProjectSearchMode.EntireSolution,
				                                            SearchForDefinitionInMatchingFilesFirst = true,
			                                            },
			                                   GlobalCache = new IndexingSettings.GlobalCacheSettings
			                                                 {
				                                                 MinValidFileFractionPerChunk = SettingsDefaults.DefaultValues.MinValidFileFractionPerChunk,
				                                                 MinCoverageForFirstChunk = SettingsDefaults.DefaultValues.MinCoverageForFirstChunk,
				                                                 MinFilesInLinkedChunk = SettingsDefaults.DefaultValues.MinFilesInLinkedChunk,
				                                                 DefinitionLinkerMemorySoftLimitMB = SettingsDefaults.DefaultValues.DefinitionLinkerMemorySoftLimitMB,
				                                                 EnableMultithreadedParsing = SettingsDefaults.DefaultValues.EnableMultithreadedParsing,
				                                                 MaxParseThreads = SettingsDefaults.DefaultValues.MaxParseThreads,

				                                                 IndexSymbolDefinitions = true,
				                                                 IndexSymbolReferences = true,
				                                                 IndexMacroReferences = true,
				                                                 IndexInheritanceTree = true,
				                                                 IndexCallTree = true,
				                                                 IndexOverrideTree = true,
				                                                 IndexDataUses = true,
			                                                 },

			                                   Other = new IndexingSettings.OtherSettings
			                                           {
				                                           CodeDBFolderName = "CodeDB",
				                                           EnableHeaderFileOptimization = true,
				                                           MaximumLoadedFiles = 10,
			                                           },
		                                   };
		
		/// <summary>
		/// CommentVerbosityLevel.Extended is the third of the enum's four levels, one below Full.
		/// </summary>
		public ArgumentHintSettings ArgumentHints = new ArgumentHintSettings()
		                                            {
			                                            ResolveTemplateTypes = false,
			                                            QualifyTypedefs = true,
			                                            CommentVerbosityLevel = CommentVerbosityLevel.Extended,
		                                            };

		/// <summary>
		/// List-valued options are single strings separated by ';'. For example,
		/// RelevantCFLAGSWithArg names five flags (-I, -include, -D, -U, -isystem) that take an
		/// extra argument. ForceCStandard and ForceCPPStandard are not set and start false, so by
		/// default -std= arguments found in a Makefile are not overridden by the standards given
		/// here.
		/// </summary>
		public ErrorReportingSettings ErrorReporting = new ErrorReportingSettings
		                                               {
			                                               MaxErrorCount = 100,
			                                               IgnoredWarningGroups = "",
			                                               DefaultCStandard = "gnu11",
			                                               DefaultCXXStandard = "gnu++1y",
			                                               RelevantCFLAGSWithArg = "-I;-include;-D;-U;-isystem",
			                                               RelevantCFLAGPrefixes = "-I;-D;-U;-W;-std=;-fms-compatibility;-fno-ms-compatibility;--target=;-mfloat-abi=",
			                                               RelevantCFLAGS = "",
		                                               };

		/// <summary>
		/// TypePolicy and ArgMode are not set, so they start as the first members of their enums,
		/// Shortest and ByReference. CommitWithEnter starts false.
		/// </summary>
		public RefactoringSettings Refactoring = new RefactoringSettings
		                                         {
			                                         OneLinePerArgument = true,
			                                         FieldPrefix = "m_",
			                                         FieldCase = IdentifierCase.Unchanged,
			                                         StripPrefixes = false,
		                                         };

		/// <summary>
		/// Takes StatementFormattingSettings.Default instead of an inline initializer, so the
		/// formatting defaults are defined with that type rather than in this class.
		/// </summary>
		public StatementFormattingSettings Formatting = StatementFormattingSettings.Default;

		/// <summary>
		/// This uses the class-level OtherSettings struct, not IndexingSettings.OtherSettings under
		/// Indexing. DiagnoseTULookup and DisableOutlining are not set and start false.
		/// </summary>
		public OtherSettings Other = new OtherSettings
		                             {
			                             MaxChangeDrivenTags = 3,
			                             ShowSmartNavigationBar = true,
			                             EnableHeaderDiscovery = true,
			                             SuggestUploadingCrashDumps = true,
		                             };

		/// <summary>
		/// AlwaysShowBackupCommand is not set and starts false.
		/// </summary>
		public CodeMapSettings CodeMap = new CodeMapSettings
		                                 {
			                                 StripScopeFromNodeNames = true,
			                                 FetchConnectionsToExistingNodes = true,
			                                 TooManyNodesWarningThreshold = 100,
		                                 };

		#region Member category definitions

		public enum CommentingStyle
		{
			StartOfLine,
			StartOfText,
		}

		/// <summary>
		/// Used by RefactoringSettings.ArgMode. ByReference is member zero, so it is the value an
		/// unset ArgMode holds.
		/// </summary>
		public enum ArgumentMode
		{
			ByReference,
			ByConstReference,
			ByValue
		}

		/// <summary>
		/// Used by RefactoringSettings.FieldCase. Unchanged is member zero, which is also what the
		/// class defaults select.
		/// </summary>
		public enum IdentifierCase
		{
			Unchanged,
			Uppercase,
			Lowercase
		}

		/// <summary>
		/// Used by ArgumentHintSettings. None is member zero, so it is what an unset level would
		/// hold.
		/// </summary>
		public enum CommentVerbosityLevel
		{
			None,
			Brief,
			Extended,
			Full
		}

#pragma warning disable 649
		/// <summary>
		/// This and the following structs sit between the disable and restore of warning 649,
		/// because several of their fields are never assigned in code and keep their default
		/// values.
		/// </summary>
		public struct CodeCompletionPreferences
		{
			public bool PrioritizeNonInherited;
			public bool PrioritizeTypeMatch;
			public bool HideInaccessibleEntries;
			public bool FilterByName;
			public int DefaultTypeMask;
		}

		/// <summary>
		/// Used by RefactoringSettings.TypePolicy. Shortest is member zero and is therefore the
		/// value of the unset TypePolicy.
		/// </summary>
		public enum TypeSelectionPolicy
		{
			Shortest,
			AsWritten,
			Resolved
		}

		/// <summary>
		/// SettingDescription takes a title and optional help text. Several fields pass null as the
		/// title and give only help text, and fields without the attribute carry neither.
		/// </summary>
		public struct CodeCompletionSettings
		{
			[SettingDescription("Enable tooltips for IntelliSense suggestions", "If enabled, the comments around the declaration will be shown as tooltips for IntelliSense suggestions.")]
			public bool EnableDeclarationTips;
			[SettingDescription(null, "Specifies whether non-inherited members should be shown on top of the suggestion lists.")]
			public bool ShowInheritedMembersBelow;
			public int MaxHintLineLength;
			[SettingDescription(null, "Specifies the maximum amount of comment lines before the declaration that will be shown in the data tip.")]
			public int MaxPrecedingCommentLines;
			[SettingDescription(null, "Specifies the maximum amount of comment lines after the declaration that will be shown in the data tip.")]
			public int MaxFollowingCommentLines;
			public int MaxDeclarationLines;
			[SettingDescription("Auto-filter names starting with '_'")]
			public bool EnableUnderscoreFiltering;
			[SettingDescription("Enable Smart Suggestion Lists","Specifies whether to replace Visual Studio suggestion list GUI with advanced lists supporting dynamic filtering.")]
			public bool EnableSmartSuggestionUI;
			[SettingDescription("Insert '(' after function calls")]
			public bool InsertBracketsAfterFunctionCalls;
			[SettingDescription("Insert spaces after function calls")]
			public bool InsertSpacesAfterFunctionCalls;		   
			public bool ShowTypeMatchingIcons;
			[SettingDescription(null,"If enabled, suggestion lists will be shown each time an identifier is typed in.")]
			public bool SuggestNamesWhileTyping;
			public CodeCompletionPreferences Preferences;
			[SettingDescription("Insert '<' after template names")]
			public bool AutoInsertTemplateBrackets;
			public bool EnableCodeSnippets;
			[SettingDescription("Insert snippets after an extra 'TAB'","If enabled, C++ Code Snippets will be inserted selecting the snippet and pressing TAB twice.")]
			public bool RequireExtraTabForSnippets;
		}

		public struct TypingAssistSettings
		{
			[SettingDescription("Auto-match brackets", "Specifies whether to insert a closing bracket when an opening bracket is typed.")]
			public bool InsertMatchingBrackets;
			[SettingDescription(null, "If enabled, typing '(', '[' or '{' when a block of text is selected will enclose this text in brackets.")]
			public bool InsertBracesAroundSelection;
			public bool TrackClipboardHistory;
			public int ClipboardHistorySize;
			[SettingDescription("Max. Clipboard History Lines")]
			public int MaxClipboardHistoryLines;
			public CommentingStyle CommentingStyle;
		}

		public struct ArgumentHintSettings
		{
			public bool ResolveTemplateTypes;
			public bool QualifyTypedefs;
			public CommentVerbosityLevel CommentVerbosityLevel;
		}

		/// <summary>
		/// Of the nine fields, only ShowAllRelevantLoopStatements is left unset by the class
		/// defaults.
		/// </summary>
		public struct BracketHighlightSettings
		{
			[SettingDescription("Highlight matching 'break'/'continue'")]
			public bool HighlightLoops;
			[SettingDescription("Highlight matching 'if'/'else'")]
			public bool HighlightConditionals;
			[SettingDescription("Highlight matching preprocessor directives")]
			public bool HighlightPreprocessorDirectives;
			[SettingDescription("Highlight matching 'switch'/'case'")]
			public bool HighlightSwitches;
			public int MaxUpwardScanDistance;
			public bool ShowAllRelevantLoopStatements;
			public bool HighlightSameVariableReferences;
			[SettingDescription(null, "Specifies whether matching '{' and '}' as collapsible blocks.")]
			public bool OutlineCurlyBrackets;
			[SettingDescription(null, "Reference highlighting won't be performed if the source code has been modified recently (within the interval specified here).")]
			public int ReferenceHighlightDelay;
		}

		/// <summary>
		/// Used for both FindDefinitionScope and FindReferencesScope. The class defaults pick
		/// EntireSolution for each rather than the zero member CurrentProject.
		/// </summary>
		public enum ProjectSearchMode
		{
			CurrentProject,
			ReferencedProjects,
			EntireSolution,
		}

		/// <summary>
		/// Groups four nested structs. Inside this struct the name OtherSettings resolves to the
		/// nested IndexingSettings.OtherSettings, which hides the class-level struct of the same
		/// name.
		/// </summary>
		public struct IndexingSettings
		{
			[SettingDescription("Automatic Header Precompilation")]
			public PrecompiledHeaderSettings PrecompiledHeaders;

			[SettingDescription("Search Settings")]
			public SearchSettings Search;

			[SettingDescription("Global Cache Settings")]
			public GlobalCacheSettings GlobalCache;
			

			/// <summary>
			/// GoToDefinitionTimeout is in milliseconds per its description. With the default of
			/// 500, a go-to-definition taking longer than half a second continues in the
			/// background.
			/// </summary>
			public struct SearchSettings
			{
				[SettingDescription("Go-to-definition timeout", "If a go-to-definition operation is not complete within the timeout specified here (msec), it will be performed in background.")]
				public int GoToDefinitionTimeout;
				public ProjectSearchMode FindDefinitionScope;
				public ProjectSearchMode FindReferencesScope;
				[SettingDescription("Restrict tree browser to file scope", "Allows restricting tree browser (e.g. class inheritance) to entities defined within the current translation unit.")]
				public bool TreeBrowserLocalOnlyMode;
				[SettingDescription("Smart go-to-definition", "If enabled, will first search for definitions in source files with matching names.")]
				public bool SearchForDefinitionInMatchingFilesFirst;
			}

			/// <summary>
			/// Per their titles, two fields are percentages, one is a file count and one is a
			/// memory amount in MB. All four take their defaults from
			/// SettingsDefaults.DefaultValues, as do the two threading fields.
			/// </summary>
			public struct GlobalCacheSettings
			{
				[SettingDescription("Chunk rebuilding threshold (%)", "Specifies the amount of outdated files in a global cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
				public int MinValidFileFractionPerChunk;
				[SettingDescription("Min. coverage for first chunk (%)", "Specifies the amount of outdated or missing files in the first cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
				public int MinCoverageForFirstChunk;
				[SettingDescription("Chunk creation threshold (files)", "Specifies the minimum amount of source files not covered by cache chunks that results in creation of a new chunk.")]
				public int MinFilesInLinkedChunk;
				[SettingDescription("Recommended RAM usage (MB)", "Specifies the amount of RAM that will be used during building of cache chunks. Larger values will increase the cache search performance.")]
				public int DefinitionLinkerMemorySoftLimitMB;
				[SettingDescription("Enable multi-threaded cache updating", "If enabled, the cache will be updated using all available CPU cores.")]
				public bool EnableMultithreadedParsing;
				[SettingDescription("Maximum parse threads", "Limits the maximum amount of source cache updating threads. Use this if the engine frequently runs out of memory.")]
				public int MaxParseThreads;
				/// <summary>
				/// Seven independent indexing switches declared on one line. The class defaults
				/// turn every one of them on.
				/// </summary>
				public bool IndexSymbolDefinitions, IndexSymbolReferences, IndexMacroReferences, IndexInheritanceTree, IndexCallTree, IndexOverrideTree, IndexDataUses;
			}

			/// <summary>
			/// With the defaults, a header must be referenced by 10 source files before it is
			/// selected for automatic precompilation, and up to 3 sequential headers per file may
			/// be converted.
			/// </summary>
			public struct PrecompiledHeaderSettings
			{
				[SettingDescription("Max. precompiled headers per file", "Specifies the amount of sequential headers that can be auto-converted to PCHs.")]
				public int MaxPrecompiledHeadersPerFile;
				[SettingDescription("Min. references for auto-precompilation", "Specifies the amount source files that should reference a header in order to select it for automatic precompilation.")]
				public int PrecompiledHeaderRefThreshold;
				[SettingDescription("Preamble creation threshold (sec.)", "All headers of recently modified files (within the amount of seconds specified here) will be cached to improve performance.")]
				public int PreambleThresholdInSeconds;
			}
			
			[SettingDescription("Other Settings")]
			public OtherSettings Other;

			/// <summary>
			/// Per its description, CodeDBFolderName names a folder inside the project folder; it
			/// defaults to CodeDB. Reducing MaximumLoadedFiles from its default of 10 lowers memory
			/// use, per that field's description.
			/// </summary>
			public struct OtherSettings
			{
				[SettingDescription("Code Database folder name", "Specifies the folder name inside the project folder that will store various cached data related to code completion and navigation.")]
				public string CodeDBFolderName;
				[SettingDescription("Prioritize preprocessor macros", "If enabled, go-to-definition on a preprocessor macro will show the macro definition and ignore any entities referenced by the macro.")]
				public bool PreprocessorMacrosHideExpandedSymbols;
				public bool EnableHeaderFileOptimization;
				[SettingDescription("Max. simultaneously loaded files", "Specifies the maximum amount of the files that can have navigation information loaded at the same time. Reduce this to reduce memory usage.")]
				public int MaximumLoadedFiles;
			}
		}

		/// <summary>
		/// Distinct from IndexingSettings.OtherSettings despite the shared name.
		/// </summary>
		public struct OtherSettings
		{
			[SettingDescription("Max. change-driven tags", "Specifies the maximum amount of change-driven tags active at once (e.g. renaming)")]
			public int MaxChangeDrivenTags;
			public bool ShowSmartNavigationBar;
			[SettingDescription("Automatically search for missing headers", "Allows searching source directories & project directories for missing headers")]
			public bool EnableHeaderDiscovery;
			[SettingDescription("Enable crash analysis","When Clang IntelliSense crashes, show a window with crash details and an option to submit the dump")]
			public bool SuggestUploadingCrashDumps;
			[SettingDescription("Diagnose TU Lookup", "Show verbose diagnostic messages about locating translation units for headers")]
			public bool DiagnoseTULookup;
			[SettingDescription("Disable Outlining")]
			public bool DisableOutlining;
		}

		/// <summary>
		/// DefaultCStandard and DefaultCXXStandard hold only the text after -std=, so the default
		/// gnu11 stands for -std=gnu11.
		/// </summary>
		public struct ErrorReportingSettings
		{
			[SettingDescription("Max. error count")]
			public int MaxErrorCount;
			[SettingDescription(null,"Specifies ignored Clang warning groups (e.g. variadic-macros) separated by ';'")]
			public string IgnoredWarningGroups;
			[SettingDescription("Default C standard","Specifies the -std= argument value for C files")]
			public string DefaultCStandard;
			[SettingDescription("Default C++ standard","Specifies the -std= argument value for C++ files")]
			public string DefaultCXXStandard;
			[SettingDescription("Force C standard","Ignore any -std= arguments found in Makefile and always use the value specified here")]
			public bool ForceCStandard;
			[SettingDescription("Force C++ standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
			public bool ForceCPPStandard;
			[SettingDescription("Relevant CFLAGS", "Specifies project CFLAGS/CXXFLAGS (separated by ';') that will be passed to Clang IntelliSense engine")]
			public string RelevantCFLAGS;
			[SettingDescription("Relevant CFLAGS with arg", "Specifies project CFLAGS/CXXFLAGS (separated by ';') with an extra argument that will be passed to Clang IntelliSense engine")]
			public string RelevantCFLAGSWithArg;
			[SettingDescription("Relevant CFLAGS prefixes", "Specifies project CFLAGS/CXXFLAGS prefixes (separated by ';') that will be passed to Clang IntelliSense engine")]
			public string RelevantCFLAGPrefixes;
		}

		public struct RefactoringSettings
		{
			public bool OneLinePerArgument;
			public TypeSelectionPolicy TypePolicy;
			[SettingDescription("Non-trivial argument mode")]
			public ArgumentMode ArgMode;
			[SettingDescription("Field name prefix")]
			public string FieldPrefix;
			public bool StripPrefixes;
			[SettingDescription("Field name case")]
			public IdentifierCase FieldCase;
			public bool CommitWithEnter;
		}

		public struct CodeMapSettings
		{
			public bool StripScopeFromNodeNames;
			[SettingDescription(null,"When enabled, adding new nodes to CodeMap will result in checking their connections to all previously added nodes")]
			public bool FetchConnectionsToExistingNodes;
			[SettingDescription("'Too many nodes' warning threshold")]
			public int TooManyNodesWarningThreshold;
			[SettingDescription("Additional 'Show on Code Map' command")]
			public bool AlwaysShowBackupCommand;
		}
#pragma warning restore 649
		#endregion

		/// <summary>
		/// Null until AttachToVsProperties runs. Both methods that use it treat null as not
		/// attached: they do nothing and skip no field.
		/// </summary>
		private SettingsSynchronizer _Synchronizer;

		/// <summary>
		/// Builds a new synchronizer from the registry key path, this object and the format flag.
		/// Calling it again replaces the previous synchronizer instead of adding a second one.
		/// </summary>
		internal void AttachToVsProperties(string regKeyPath, bool newFormat)
		{
			_Synchronizer=new SettingsSynchronizer(regKeyPath, this, newFormat);
		}

		/// <summary>
		/// Pushes the current field values out through the synchronizer. Before
		/// AttachToVsProperties has run, it returns without doing anything.
		/// </summary>
		public void SynchronizeWithVsSettings()
		{
			if (_Synchronizer != null)
				_Synchronizer.SaveVsPropertiesData(this);
		}

		/// <summary>
		/// Part of IReflectableSettings. A field is skipped only when a synchronizer is attached
		/// and it asks to skip that field, so an unattached instance reflects every field.
		/// </summary>
		public bool ShouldSkipReflectingField(System.Reflection.FieldInfo fld)
		{
			return _Synchronizer != null && _Synchronizer.ShouldSkipField(fld);
		}

		/// <summary>
		/// Writes every setting to a fixed key under HKEY_CURRENT_USER, which CreateSubKey opens or
		/// creates. The assembly defining StatementFormattingSettings is passed to the serializer.
		/// Any exception is caught and dropped, so the caller gets no signal when the write fails.
		/// </summary>
		public void Save()
		{
			try
			{
				RegistrySerializer.SaveToRegistry(this, Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\ObraVik\Settings\CppEngine"), typeof(StatementFormattingSettings).Assembly);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Part of IReflectableSettings. The defaults are just a new instance, so the field
		/// initializers above are the only source of default values, and anything they omit is
		/// false, zero or null.
		/// </summary>
		public object GetDefaultSettings()
		{
			return new CppLanguageServiceSettings();
		}
	}
}
