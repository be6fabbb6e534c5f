/*
 * Holds the options that drive C++ statement formatting, in four groups: auto-format triggers,
 * newline placement, indentation and spacing. Default builds a fully filled-in instance.
 * Attributes on the fields tie each one to a user-facing label and, where present, to a Visual
 * Studio setting name. Because this and its nested groups are structs, a value created with new or
 * default has every bool false and every enum at its first member. That differs from Default in
 * many places, so callers wanting the standard layout must start from Default.
 */
namespace CppEngine.Statements
{
	public struct StatementFormattingSettings
	{
		/// <summary>
		/// Chooses which typed characters or editor actions start an automatic reformat; see
		/// AutoFormatSettings for the individual triggers.
		/// </summary>
		[UserFriendlyName("Automatic Formatting")]
		public AutoFormatSettings AutoFormat;

		[UserFriendlyName("Newline Insertion")]
		public NewlineSettings NewLines;

		public IndentationSettings Indentation;
		public SpacingSettings Spacing;

		/// <summary>
		/// Three-way choice used by the operator spacing fields: leave the existing whitespace as
		/// it is, strip it, or add it.
		/// </summary>
		public enum SpacingMode
		{
			KeepSpaces,
			RemoveSpaces,
			InsertSpaces
		}

		/// <summary>
		/// Type of IndentationSettings.IndentLabels. Default picks Leftmost, but a zero-initialized
		/// struct gets LessOneIndent, since that is the first member.
		/// </summary>
		public enum LabelIndentation
		{
			LessOneIndent,
			Leftmost,
			None
		}

		/// <summary>
		/// Used by both SpacingSettings.EnumValueAlignment and BraceInitializerAlignment, so it is
		/// not limited to enums. Default uses AssignmentToLongestName for the first and
		/// NewlinesOnly for the second.
		/// </summary>
		public enum AdvancedEnumAlignment
		{
			None,
			NewlinesOnly,
			AssignmentToLongestName,
			ValueToLongestName
		}

		/// <summary>
		/// Each read of this property builds a new value, so a caller that edits the result does
		/// not change what later reads return.
		/// </summary>
		public static StatementFormattingSettings Default
		{
			get
			{
				// Fields not named in these initializers keep their zero value. Examples are
				// NewLines.BraceInitializers, which stays Keep, and Spacing.WithinCCast,
				// AfterCCast, BeforeCommas, BeforeConstructorColon and the lambda-capture options,
				// which all stay false.
				return new StatementFormattingSettings
				{
					Indentation = new IndentationSettings
					{
						IndentBraces = false,
						IndentCaseContents = true,
						IndentAccessSpecifiers = false,
						IndentCaseBraces = false,
						IndentCaseLabels = false,
						IndentBlockContents = true,
						IndentNamespaceContents = true,
						IndentLabels = LabelIndentation.Leftmost,
						EnableParenthesisBasedIndentation = true,
						KeepExistingParameterIndentation = true,
						ResetPreprocessorDirectivesIndent = true
					},
					Spacing = new SpacingSettings
					{
						AfterControlBlockKeyword = true,
						WithinControlBlock = false,
						BetweenEmptyBraces = false,
						EnumValueAlignment = AdvancedEnumAlignment.AssignmentToLongestName,
						BraceInitializerAlignment = AdvancedEnumAlignment.NewlinesOnly,
						AfterFunctionNames = false,
						BetweenEmptyFunctionParentheses = false,
						WithinFunctionParentheses = false,
						BeforeSquareBrackets = false,
						WithinSquareBrackets = false,
						BeforeEmptySquareBrackets = true,
						WithinEmptySquareBrackets = false,
						GroupSquareBrackets = true,
						AfterCommas = true,
						BeforeInheritanceColon = true,
						RemoveBeforeSemicolons = true,
						AfterSemicolons = false,
						RemoveSpacesAroundUnaryOperators = true,
						BinaryOperators = SpacingMode.InsertSpaces,
						AssignmentOperator = SpacingMode.InsertSpaces,
						ConditionalOperator = SpacingMode.InsertSpaces,
						BeforeLambdaArgs = false,
						BeforePointerSign = true,
						AfterPointerSign = false
					},
					NewLines = new NewlineSettings
					{
						ControlBlocks = NewLineMode.Keep,
						NewControlBlocks = NewLineMode.Add,

						Types = NewLineMode.Keep,
						NewTypes = NewLineMode.Add,

						Namespaces = NewLineMode.Keep,
						NewNamespaces = NewLineMode.Add,

						Functions = NewLineMode.Keep,
						NewFunctions = NewLineMode.Add,

						Else = true,
						Catch = true,
						While = false,

						MemberInitializers = MemberInitializerLayout.StartLinesWithCommas,
						Lambdas = NewLineMode.Keep,

						AfterOpeningBrace = true,
						BeforeEmptyStatements = true,
						MultilineExpressions = false,
						MultilineFunctionCallArguments = true,
						MultilineInheritanceLists = true,
						ControlBlocksExtraNewline = true,
						TypesExtraNewline = true
					},
					AutoFormat = new AutoFormatSettings
					{
						Semicolon = true,
						ClosingBrace = true,
						BraceCompletion = true,
						Pasting = true,
						ElseKeyword = true,
						AddSemicolonToTypeBodies = true
					}
				};
			}
		}

		#region Indentation Settings
		/// <summary>
		/// Controls how far braces, block bodies, case sections, access specifiers, namespace
		/// bodies, labels and parenthesized argument lists are indented.
		/// </summary>
		public struct IndentationSettings
		{
			[VisualStudioSettingName("IndentBraces")]
			public bool IndentBraces;

			[VisualStudioSettingName("IndentCaseContents")]
			public bool IndentCaseContents;

			[VisualStudioSettingName("IndentCaseLabels")]
			public bool IndentCaseLabels;

			[VisualStudioSettingName("IndentCaseBraces")]
			public bool IndentCaseBraces;

			[VisualStudioSettingName("IndentAccessSpecifiers")]
			public bool IndentAccessSpecifiers;

			[VisualStudioSettingName("IndentBlockContents")]
			public bool IndentBlockContents;

			[VisualStudioSettingName("IndentNamespaceContents")]
			public bool IndentNamespaceContents;

			/// <summary>
			/// Unlike its neighbours this is a three-way LabelIndentation rather than a bool, even
			/// though it carries a Visual Studio setting name.
			/// </summary>
			[VisualStudioSettingName("IndentGotoLabels")]
			public LabelIndentation IndentLabels;

			[VisualStudioSettingName("AlignParameters")]
			[UserFriendlyName("Indent Parenthesis Contents", "Specifies whether to align text within parentheses (e.g. function arguments) to the location of the opening parenthesis.")]
			public bool EnableParenthesisBasedIndentation;

			/// <summary>
			/// The friendly name is passed as null and only a description is given. That
			/// description refers to EnableParenthesisBasedIndentation just above, so keep these
			/// two fields together if fields are reordered.
			/// </summary>
			[VisualStudioSettingName("PreserveParameterIndentation")]
			[UserFriendlyName(null, "Specifies whether the indentation of existing function parameters will be preserved or replaced using the setting above.")]
			public bool KeepExistingParameterIndentation;

			[UserFriendlyName("Un-indent Preprocessor Directives", "Specifies whether to remove indentation for preprocessor directives.")]
			public bool ResetPreprocessorDirectivesIndent;
		}

		/// <summary>
		/// Three-way choice for whether a line break before a brace or construct is kept as typed,
		/// removed, or inserted.
		/// </summary>
		public enum NewLineMode
		{
			Keep,
			Remove,
			Add
		}

		/// <summary>
		/// Layout for constructor member-initializer lists. Default uses StartLinesWithCommas,
		/// while a zeroed struct gets Unmodified.
		/// </summary>
		public enum MemberInitializerLayout
		{
			Unmodified,
			NormalizeSpaces,
			StartLinesWithCommas,
			EndLinesWithCommas
		}

		/// <summary>
		/// Brace placement comes in pairs: a plain field, such as ControlBlocks or Types, carries
		/// the Visual Studio name, and a New-prefixed field sits beside it. Default sets every
		/// plain field to Keep and every New-prefixed field to Add.
		/// </summary>
		public struct NewlineSettings
		{
			[VisualStudioSettingName("NewlineControlBlockBrace")]
			public NewLineMode ControlBlocks;
			public NewLineMode NewControlBlocks;

			[VisualStudioSettingName("NewlineTypeBrace")]
			public NewLineMode Types;
			public NewLineMode NewTypes;

			[VisualStudioSettingName("NewlineNamespaceBrace")]
			public NewLineMode Namespaces;
			public NewLineMode NewNamespaces;

			[VisualStudioSettingName("NewlineFunctionBrace")]
			public NewLineMode Functions;
			public NewLineMode NewFunctions;
			
			[UserFriendlyName("Before 'else' keyword")]
			[VisualStudioSettingName("NewlineKeywordElse")]
			public bool Else;


			[UserFriendlyName("Before 'while' keyword")]
			[VisualStudioSettingName("NewlineKeywordWhile")]
			public bool While;
			[UserFriendlyName("Before 'catch' keyword")]
			[VisualStudioSettingName("NewlineKeywordCatch")]
			public bool Catch;

			public MemberInitializerLayout MemberInitializers;

			[VisualStudioSettingName("NewlineLambdaBrace")]
			public NewLineMode Lambdas;

			public bool AfterOpeningBrace;
			public bool BeforeEmptyStatements;
			/// <summary>
			/// Not assigned in Default, so it stays at NewLineMode.Keep.
			/// </summary>
			public NewLineMode BraceInitializers;
			public bool MultilineFunctionCallArguments;
			public bool MultilineExpressions;
			public bool MultilineInheritanceLists;

			/// <summary>
			/// Works together with AutoFormatSettings.BraceCompletion, since both descriptions
			/// concern typing '{'.
			/// </summary>
			[UserFriendlyName("Extra new line for new control blocks", "Allows inserting an extra newline when a new control block is created by typing '{'")]
			public bool ControlBlocksExtraNewline;

			[UserFriendlyName("Extra new line for new types", "Allows inserting an extra newline when a new type body is defined by typing '{'")]
			public bool TypesExtraNewline;
		}



		/// <summary>
		/// Each flag enables reformatting for one trigger; Default turns every one of them on.
		/// </summary>
		public struct AutoFormatSettings
		{
			[UserFriendlyName("Auto-format when ';' is typed")]
			[VisualStudioSettingName("AutoFormatOnSemicolon")]
			public bool Semicolon;

			[UserFriendlyName("Auto-format when '}' is typed")]
			[VisualStudioSettingName("AutoFormatOnClosingBrace")]
			public bool ClosingBrace;

			[UserFriendlyName("Auto-format when '{' is typed")]
			[VisualStudioSettingName("AutoFormatOnBraceCompletion")]
			public bool BraceCompletion;

			[UserFriendlyName("Auto-format when pasting text")]
			[VisualStudioSettingName("AutoFormatOnPaste")]
			public bool Pasting;
			
			[UserFriendlyName("Auto-format when 'else' is typed")]
			public bool ElseKeyword;	//The auto-formatting is triggered automatically when typing 'if'

			[VisualStudioSettingName("AddSemicolonForClassTypes")]
			public bool AddSemicolonToTypeBodies;
		}
		#endregion

		#region Line Spacing Settings
		/// <summary>
		/// Whitespace rules around keywords, parentheses, brackets, casts, commas, colons,
		/// semicolons, operators, lambdas and pointer signs.
		/// </summary>
		public struct SpacingSettings
		{
			[VisualStudioSettingName("SpaceBeforeControlBlockParenthesis")]
			public bool AfterControlBlockKeyword;

			[VisualStudioSettingName("SpaceWithinControlBlockParentheses")]
			public bool WithinControlBlock;

			[VisualStudioSettingName("SpaceBetweenEmptyBraces")]
			public bool BetweenEmptyBraces;
			public AdvancedEnumAlignment EnumValueAlignment;
			public AdvancedEnumAlignment BraceInitializerAlignment;

			[VisualStudioSettingName("SpaceBeforeFunctionParenthesis")]
			public bool AfterFunctionNames;

			[VisualStudioSettingName("SpaceWithinFunctionParentheses")]
			public bool WithinFunctionParentheses;

			[VisualStudioSettingName("SpaceBetweenEmptyFunctionParentheses")]
			public bool BetweenEmptyFunctionParentheses;

			[VisualStudioSettingName("SpaceBeforeBracket")]
			public bool BeforeSquareBrackets;

			[VisualStudioSettingName("SpaceBeforeEmptyBracket")]
			public bool BeforeEmptySquareBrackets;

			[VisualStudioSettingName("SpaceBetweenEmptyBrackets")]
			public bool WithinEmptySquareBrackets;

			[VisualStudioSettingName("SpaceWithinBrackets")]
			public bool WithinSquareBrackets;

			[VisualStudioSettingName("GroupBrackets")]
			public bool GroupSquareBrackets;

			/// <summary>
			/// This field and the ones below it up to BeforeConstructorColon are not set in
			/// Default, except AfterCommas, BeforeInheritanceColon, RemoveBeforeSemicolons and
			/// AfterSemicolons, so the rest stay false.
			/// </summary>
			[VisualStudioSettingName("SpaceWithinCastParentheses")]
			[UserFriendlyName("Within C-Style Cast")]
			public bool WithinCCast;

			[VisualStudioSettingName("SpaceAfterCastParenthesis")]
			[UserFriendlyName("After C-Style Cast")]
			public bool AfterCCast;

			[VisualStudioSettingName("SpaceWithinExpressionParentheses")]
			public bool WithinParenthesizedExpression;

			[VisualStudioSettingName("SpaceBeforeInitListBrace")]
			public bool BeforeBraceInitializer;

			[VisualStudioSettingName("SpaceWithinInitListBraces")]
			public bool WithinBraceInitializer;

			[VisualStudioSettingName("SpaceBeforeComma")]
			public bool BeforeCommas;

			[VisualStudioSettingName("SpaceAfterComma")]
			public bool AfterCommas;

			[VisualStudioSettingName("TrimSpaceAroundScope")]
			public bool RemoveSpacesAroundScopeOperators;

			[VisualStudioSettingName("SpaceBeforeInheritanceColon")]
			public bool BeforeInheritanceColon;

			[VisualStudioSettingName("RemoveSpaceBeforeSemicolon")]
			public bool RemoveBeforeSemicolons;

			[VisualStudioSettingName("SpaceAfterSemicolon")]
			public bool AfterSemicolons;

			[VisualStudioSettingName("SpaceBeforeConstructorColon")]
			public bool BeforeConstructorColon;

			[VisualStudioSettingName("TrimSpaceUnaryOperator")]
			public bool RemoveSpacesAroundUnaryOperators;

			/// <summary>
			/// The three operator fields take a SpacingMode rather than a bool, so they can also
			/// leave existing spacing untouched; Default uses InsertSpaces for all three.
			/// </summary>
			[VisualStudioSettingName("SpaceAroundBinaryOperator")]
			public SpacingMode BinaryOperators;
			
			[VisualStudioSettingName("SpaceAroundAssignmentOperator")]
			public SpacingMode AssignmentOperator;

			[VisualStudioSettingName("SpaceAroundConditionalOperator")]
			public SpacingMode ConditionalOperator;

			[VisualStudioSettingName("SpaceBeforeLambdaParenthesis")]
			public bool BeforeLambdaArgs;

			[VisualStudioSettingName("SpaceWithinLambdaBrackets")]
			public bool WithinLambdaCaptures;

			[VisualStudioSettingName("SpaceBetweenEmptyLambdaBrackets")]
			public bool WithinEmptyLambdaCaptures;

			[UserFriendlyName("Before Pointer/Reference Specifier")]
			public bool BeforePointerSign;

			[UserFriendlyName("After Pointer/Reference Specifier")]
			public bool AfterPointerSign;
		}
		#endregion
	}
}
