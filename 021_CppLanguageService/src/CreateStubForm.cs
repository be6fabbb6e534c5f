/*
 * A dialog for placing and shaping a generated C++ code stub: it shows the target file in an
 * editable preview, lets the user move between enclosing scopes and the insertion boundaries
 * inside each scope, and writes the result into files on OK. The constructor builds the scope
 * chain and binds option panels to the engine's refactoring settings. Setting InsertionPoint
 * resets InsertionIndex, whose setter loads the file into the preview, finds the insertion line
 * and then calls UpdatePreview and UpdateModifierStates. The setter stores lastInsertedRange and
 * headerFile, which UpdatePreview and OnOkClicked later read. Function keys toggle or cycle
 * options through keysHandled, and Alt+arrows move between scopes and boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CppLanguageService;

internal class CreateStubForm : DialogFormBase
{
	ImageList images;
	/// <summary>
	/// The scope now shown. initialInsertionPoint keeps the first one so UpdateModifierStates can
	/// tell when the user has moved away from it.
	/// </summary>
	ScopeChain currentInsertionPoint;
	ScopeChain initialInsertionPoint;
	/// <summary>
	/// Index into the current scope's boundary list, clamped by the InsertionIndex setter.
	/// </summary>
	int currentInsertionIndex;
	ParseContext globalSettings;
	/// <summary>
	/// Passed to GetBoundaries on every scope or boundary change, so boundaries are always computed
	/// against the same starting line.
	/// </summary>
	int initialLine;
	/// <summary>
	/// The line FindLineAt picked. Its LineIndex is where lines are inserted and the preview is
	/// loaded, and its Text is passed to BuildResult and SplitQualifiedName.
	/// </summary>
	CodePreviewEditor.LineQueryResult lastInsertedRange;
	/// <summary>
	/// The file of the current scope. It stays null until an InsertionIndex update gets past
	/// FindLineAt, and while it is null OnOkClicked inserts nothing.
	/// </summary>
	string headerFile;
	/// <summary>
	/// Maps a key either to a CheckBox, which is toggled, or to a Panel, whose radio selection is
	/// cycled. F5-F8 are added in the constructor and F2-F4 by BindRadioPanel.
	/// </summary>
	Dictionary<Keys, Control> keysHandled = new Dictionary<Keys, Control>();
	ICodeMapSource refact;

	public CreateStubForm(ICodeMapSource refactoring, ParseContext context, int line)
	{
		InitializeComponent();
		// Synchronises the engine settings before any refactoring option below is read into the
		// controls.
		context.Engine.Settings.SynchronizeWithVsSettings();
		globalSettings = context;
		refact = refactoring;
		initialLine = line;
		images = context.FileManager.Images;
		CommitWithEnter = context.Engine.Settings.Refactoring.CommitWithEnter;
		codePreviewEditor1.SetTokenizer(new CompletionMode(context.Engine.FetchListText()));
		CodePreviewEditor.ApplyVisualSettings(codePreviewEditor1, context.Engine.HostServices.GetCodeVisualSettings(), new Control[0]);

		// The chained assignment stores initialInsertionPoint first and then runs the
		// InsertionPoint setter. The first preview is therefore built while both fields hold the
		// same chain, so UpdateModifierStates does not force static.
		InsertionPoint = initialInsertionPoint = ScopeChain.Build(refactoring.TokenSpans, refactoring.HasErrors, context.FileName);
		if (InsertionPoint == null)
			throw new Exception("Cannot build a list of insertion points for the stub.");

		var args = refactoring.ChildSpans;
		int argCount = args == null ? 0 : args.Length;

		// The line-mode panel needs two or more arguments, while the type and argument panels need
		// at least one. For example, with one argument only pnlMultiline is hidden.
		if (argCount > 1)
			BindRadioPanel(pnlMultiline, context.Engine.Settings.Refactoring.OneLinePerArgument ? 1 : 0, v => context.Engine.Settings.Refactoring.OneLinePerArgument = v != 0, Keys.F2);
		else
			pnlMultiline.Visible = false;

		if (argCount != 0)
		{
			BindRadioPanel(pnlTypes, (int)context.Engine.Settings.Refactoring.TypePolicy, v => context.Engine.Settings.Refactoring.TypePolicy = (CppLanguageServiceSettings.TypeSelectionPolicy)v, Keys.F3);
			BindRadioPanel(pnlArgMode, (int)context.Engine.Settings.Refactoring.ArgMode, v => context.Engine.Settings.Refactoring.ArgMode = (CppLanguageServiceSettings.ArgumentMode)v, Keys.F4);
		}
		else
			pnlTypes.Visible = pnlArgMode.Visible = false;

		keysHandled[Keys.F5] = cbStatic;
		keysHandled[Keys.F6] = cbConst;
		keysHandled[Keys.F7] = cbVirtual;
		keysHandled[Keys.F8] = pnlImplementation;

		// Context holds the allowed StubModifiers flags. Zero hides the modifier panel and clears
		// all three boxes.
		if (refactoring.Context == 0)
		{
			pnlModifiers.Visible = false;
			cbStatic.Checked = cbVirtual.Checked = cbConst.Checked = false;
		}

		// If an image lookup fails, the exception is swallowed and the picture stays empty.
		try
		{
			picType.Image = images.Images[120];
			picArgMode.Image = images.Images[42];
			picImpl.Image = images.Images[90];
			picModifiers.Image = images.Images[72];
		}
		catch
		{
		}
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		codePreviewEditor1.Focus();
	}

	/// <summary>
	/// Radios are tagged 0, 1, 2… in the panel's Controls order. The preset selection is made
	/// before handlers are attached, so it writes no setting and rebuilds no preview. The handler
	/// runs for both the unchecked and the newly checked button, but only the checked one acts,
	/// writing its Tag as the setting value.
	/// </summary>
	void BindRadioPanel(Panel panel, int selectedIndex, Action<int> onChanged, Keys key)
	{
		int index = 0;
		EventHandler handler = (sender, e) =>
		{
			RadioButton button = sender as RadioButton;
			if (button.Checked)
			{
				onChanged((int)button.Tag);
				UpdatePreview();
			}
		};

		foreach (object control in panel.Controls)
		{
			RadioButton radio = control as RadioButton;
			if (radio != null)
			{
				if (index == selectedIndex)
					radio.Checked = true;
				radio.Tag = index;
				index++;
				radio.CheckedChanged += handler;
			}
		}

		keysHandled[key] = panel;
	}

	/// <summary>
	/// Index 0 is "Enter" and index 1 is "Ctrl-Enter", as added to cbCommitMode in
	/// InitializeComponent.
	/// </summary>
	bool CommitWithEnter
	{
		get
		{
			return cbCommitMode.SelectedIndex == 0;
		}
		set
		{
			cbCommitMode.SelectedIndex = value ? 0 : 1;
		}
	}

	protected override bool ProcessDialogKey(Keys keyData)
	{
		// In Ctrl-Enter mode, a plain Return while the editor is active is refused as a dialog key
		// so the editor receives it. Ctrl+Return is handed to the base class as a plain Return.
		if (!CommitWithEnter)
		{
			if (keyData == Keys.Return && ActiveControl == codePreviewEditor1)
				return false;
			if (keyData == (Keys.Return | Keys.Control))
				keyData = Keys.Return;
		}

		Control control;
		// Hidden or disabled options ignore their key. Either way, the key still reaches the base
		// class.
		if (keysHandled.TryGetValue(keyData, out control) && control.Enabled && control.Visible)
		{
			if (control is CheckBox)
			{
				CheckBox checkBox = control as CheckBox;
				checkBox.Checked = !checkBox.Checked;
			}
			else if (control is Panel)
			{
				// Moves the selection to the next radio, wrapping around. With three buttons and
				// index 2 checked, index 0 becomes checked. If none is checked nothing changes.
				// Checking a radio fires its BindRadioPanel handler, which updates the setting and
				// the preview.
				RadioButton[] buttons = (control as Panel).Controls.OfType<RadioButton>().ToArray();
				for (int i = 0; i < buttons.Length; i++)
				{
					if (buttons[i].Checked)
					{
						buttons[(i + 1) % buttons.Length].Checked = true;
						break;
					}
				}
			}
		}

		return base.ProcessDialogKey(keyData);
	}

	protected override void OnOkClicked(object sender, EventArgs e)
	{
		// The commit mode is saved before generation, so it persists even if insertion fails.
		globalSettings.Engine.Settings.Refactoring.CommitWithEnter = CommitWithEnter;
		globalSettings.Engine.Settings.Save();

		try
		{
			if (rbSourceFile.Checked && cbFileName.SelectedItem == null)
				throw new Exception("Source file not selected");

			if (headerFile != null)
			{
				string[] lines = codePreviewEditor1.GetPreviewLines();
				// Inline mode inserts every preview line at the found line of the header.
				if (rbInline.Checked)
					EditApplier.InsertLines(globalSettings.Engine, headerFile, lastInsertedRange.LineIndex, lines, 0);
				else
				{
					// Truncates the scope name at its first '=', so "A=B" becomes "A", before
					// splitting the preview into declaration and definition.
					string scopeName = currentInsertionPoint.Source.Name;
					if (!string.IsNullOrEmpty(scopeName))
					{
						int idx = scopeName.IndexOf('=');
						if (idx != -1)
							scopeName = scopeName.Substring(0, idx);
					}

					// Key is inserted into the header at the found line. Value goes with line
					// index -1 to the selected source file or to the header.
					KeyValuePair<string[], string[]> parts = refact.SplitQualifiedName(lines, scopeName, lastInsertedRange.Text);
					EditApplier.InsertLines(globalSettings.Engine, headerFile, lastInsertedRange.LineIndex, parts.Key, 0);

					if (rbSourceFile.Checked)
						EditApplier.InsertLines(globalSettings.Engine, (cbFileName.SelectedItem as SourceFileItem).Path, -1, parts.Value, 0);
					else if (rbHeaderFile.Checked)
						EditApplier.InsertLines(globalSettings.Engine, headerFile, -1, parts.Value, 0);
				}
			}
		}
		catch (Exception ex)
		{
			globalSettings.FileManager.CodeGenerationComponent.LogException(ex, "while trying to generate declaration/definition");
			CppEngine2.ReportException(ex, false);
			// DialogResult.None together with the early return skips base.OnOkClicked, so the
			// dialog stays open after a logged failure.
			DialogResult = DialogResult.None;
			return;
		}

		base.OnOkClicked(sender, e);
	}

	ScopeChain InsertionPoint
	{
		get
		{
			return currentInsertionPoint;
		}
		set
		{
			currentInsertionPoint = value;
			if (value == null)
				return;

			// Left steps to Next and Right to Previous. Each button is disabled at the matching
			// end of the chain.
			btnLeft.Enabled = currentInsertionPoint.Next != null;
			btnRight.Enabled = currentInsertionPoint.Previous != null;

			var bounds = value.GetBoundaries(globalSettings, initialLine);
			// A new scope always starts at its last boundary.
			InsertionIndex = bounds.Key.Count - 1;

			if (value.Source.Name == null)
				label4.Text = "(global scope)";
			else
				label4.Text = EntityInfo.Entity.FormatName(value.Source.Name, null);

			// The glyph index is range-checked against the image list, and an out-of-range value
			// clears the picture.
			int imageIndex = (int)CppCompletionSet.MapGlyphKind(value.Source.Kind) * 6;
			if (imageIndex >= 0 && imageIndex < images.Images.Count)
			{
				pictureBox1.Image = images.Images[imageIndex];
				return;
			}
			pictureBox1.Image = null;
		}
	}

	int InsertionIndex
	{
		get
		{
			return currentInsertionIndex;
		}
		set
		{
			var bounds = currentInsertionPoint.GetBoundaries(globalSettings, initialLine);
			List<ScopeChain.ScopeBoundary> boundaries = bounds.Key;
			// Clamps the value into range. With 3 boundaries, 5 becomes 2 and -1 becomes 0.
			if (currentInsertionPoint != null && value >= boundaries.Count)
				value = boundaries.Count - 1;
			if (value < 0)
				value = 0;

			btnUp.Enabled = value > 0;
			btnDown.Enabled = currentInsertionPoint != null && value < boundaries.Count - 1;
			currentInsertionIndex = value;

			try
			{
				SourceFileManager.SourceBuffer buffer = globalSettings.FileManager.GetFileContent(currentInsertionPoint.Source.File);
				// The range runs from the chosen boundary to the scope end. An end before the
				// start becomes int.MaxValue. Both entries are converted against the file's UTF-8
				// bytes before the editor uses them.
				int[] range = new int[] { boundaries[currentInsertionIndex].Offset, bounds.Value.End };
				if (range[1] < range[0])
					range[1] = int.MaxValue;

				Utf8OffsetConverter.ConvertByteOffsets(buffer.Utf8Bytes, range);

				bool indentContents;
				// The global scope never indents its contents. Other scopes indent only when block
				// contents are indented and braces are not.
				if (currentInsertionPoint.Source.Name == null)
					indentContents = false;
				else
					indentContents = globalSettings.Engine.Settings.Formatting.Indentation.IndentBlockContents && !globalSettings.Engine.Settings.Formatting.Indentation.IndentBraces;

				codePreviewEditor1.SetText(buffer.Text);
				lastInsertedRange = codePreviewEditor1.FindLineAt(range[0], !boundaries[currentInsertionIndex].IsStart, range[1], indentContents, globalSettings.IndentSize, globalSettings.UseTabs);
				headerFile = currentInsertionPoint.Source.File;

				// Any extension beginning with ".c" forces inline mode and hides the
				// implementation choices.
				if (Path.GetExtension(currentInsertionPoint.Source.File).ToLower().StartsWith(".c"))
				{
					rbInline.Checked = true;
					pnlImplementation.Visible = false;
				}
				else
				{
					rbHeaderFile.Text = "In " + Path.GetFileName(currentInsertionPoint.Source.File);
					pnlImplementation.Visible = true;

					// The project's source file list is filled only once, on the first header
					// scope.
					if (cbFileName.Items.Count == 0)
					{
						CppEngine2 engine = globalSettings.Engine;
						foreach (string file in globalSettings.FileManager.GetProjectFileNames())
						{
							if (engine.IsSourceExtension(Path.GetExtension(file)))
								cbFileName.Items.Add(new SourceFileItem(file));
						}
					}

					// Selects the first file, then prefers one whose lowercased base name matches
					// the header's. For Foo.h, foo.cpp would win.
					string baseName = Path.GetFileNameWithoutExtension(currentInsertionPoint.Source.File).ToLower();
					if (cbFileName.Items.Count > 0)
						cbFileName.SelectedIndex = 0;
					for (int i = 0; i < cbFileName.Items.Count; i++)
					{
						if ((cbFileName.Items[i] as SourceFileItem).FileNameKey == baseName)
						{
							cbFileName.SelectedIndex = i;
							break;
						}
					}
				}

				UpdatePreview();
				UpdateModifierStates();
			}
			catch (Exception ex)
			{
				globalSettings.FileManager.CodeGenerationComponent.LogException(ex, null);
				CppEngine2.ReportException(ex, false);
			}
		}
	}

	void UpdatePreview()
	{
		string indent;
		// The indent is one tab, or IndentSize spaces; a size of 4 gives four spaces.
		if (globalSettings.UseTabs)
			indent = "\t";
		else
			indent = new string(' ', globalSettings.IndentSize);

		StubModifiers modifiers = StubModifiers.Default;
		if (cbStatic.Checked)
			modifiers |= StubModifiers.Static;
		if (cbConst.Checked)
			modifiers |= StubModifiers.Const;
		if (cbVirtual.Checked)
			modifiers |= StubModifiers.Virtual;

		bool isInline = rbInline.Checked;
		codePreviewEditor1.LoadPreview(refact.BuildResult(modifiers, isInline, indent, lastInsertedRange.Text), lastInsertedRange.LineIndex);
		codePreviewEditor1.Focus();
	}

	private void btnLeft_Click(object sender, EventArgs e)
	{
		if (InsertionPoint.Next != null)
			InsertionPoint = InsertionPoint.Next;
	}

	private void btnRight_Click(object sender, EventArgs e)
	{
		if (InsertionPoint.Previous != null)
			InsertionPoint = InsertionPoint.Previous;
	}

	/// <summary>
	/// No range check here: the InsertionIndex setter clamps the value.
	/// </summary>
	private void btnUp_Click(object sender, EventArgs e)
	{
		InsertionIndex--;
	}

	private void btnDown_Click(object sender, EventArgs e)
	{
		InsertionIndex++;
	}

	/// <summary>
	/// A checkbox changed by UpdateModifierStates raises CheckedChanged and re-enters this method.
	/// This stops once a pass changes no checkbox state.
	/// </summary>
	private void OnOptionChanged(object sender, EventArgs e)
	{
		UpdatePreview();
		UpdateModifierStates();
	}

	void UpdateModifierStates()
	{
		StubModifiers allowed = refact.Context;
		bool isClassScope = currentInsertionPoint.Source.Kind == SymbolKind.Class || currentInsertionPoint.Source.Kind == SymbolKind.Struct;

		if ((allowed & StubModifiers.Static) != 0)
		{
			// In a class or struct scope, static is forced on and locked when the scope differs
			// from the initial one or ForceStatic is set.
			if (isClassScope && (currentInsertionPoint != initialInsertionPoint || (allowed & StubModifiers.ForceStatic) != 0))
			{
				cbStatic.Checked = true;
				cbStatic.Enabled = false;
			}
			else
				cbStatic.Enabled = true;
		}
		else
			cbStatic.Checked = cbStatic.Enabled = false;

		// Const and virtual are cleared and disabled when static is checked, the scope is not a
		// class or struct, or the allowed-flag test on that line fails.
		if (cbStatic.Checked || !isClassScope || (allowed & StubModifiers.Static) != StubModifiers.Static)
			cbConst.Enabled = cbConst.Checked = false;
		else
			cbConst.Enabled = true;

		if (cbStatic.Checked || !isClassScope || (allowed & StubModifiers.Virtual) != StubModifiers.Virtual)
		{
			cbVirtual.Enabled = cbVirtual.Checked = false;
			return;
		}
		cbVirtual.Enabled = true;
	}

	private void rbSourceFile_CheckedChanged(object sender, EventArgs e)
	{
		OnOptionChanged(sender, e);
		// The file list is usable only while the source-file option is checked.
		cbFileName.Enabled = rbSourceFile.Checked;
	}

	protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
	{
		base.OnPreviewKeyDown(e);
	}

	protected override bool IsInputChar(char charCode)
	{
		return base.IsInputChar(charCode);
	}

	protected override bool IsInputKey(Keys keyData)
	{
		return base.IsInputKey(keyData);
	}

	private void OnEditorKeyDown(KeyEventArgs e, ref bool handled)
	{
		// Only Alt+arrow keys are handled here. Setting handled stops the editor from also
		// processing them.
		if (!e.Alt)
			return;

		switch (e.KeyCode)
		{
			case Keys.Up:
				btnUp_Click(null, null);
				handled = true;
				break;
			case Keys.Down:
				btnDown_Click(null, null);
				handled = true;
				break;
			case Keys.Left:
				btnLeft_Click(null, null);
				handled = true;
				break;
			case Keys.Right:
				btnRight_Click(null, null);
				handled = true;
				break;
		}
	}

	/// <summary>
	/// A combo entry: ToString shows the file name, and FileNameKey is the lowercased base name
	/// used to match a header.
	/// </summary>
	class SourceFileItem
	{
		public readonly string Path;
		public readonly string FileNameKey;

		public SourceFileItem(string path)
		{
			Path = path;
			FileNameKey = System.IO.Path.GetFileNameWithoutExtension(path).ToLower();
		}

		public override string ToString()
		{
			return System.IO.Path.GetFileName(Path);
		}
	}

	#region Designer
	private System.ComponentModel.IContainer components = null;

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// Controls.Add order fixes the radio Tags in BindRadioPanel. In pnlTypes, "Shortest alias"
	/// gets 0, "Prefer typedefs" 1 and "Resolve typedefs" 2. In pnlMultiline, "One argument per
	/// line" gets 1, matching OneLinePerArgument.
	/// </summary>
	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateStubForm));
		ControlLayout controlLayout1 = new ControlLayout();
		this.label1 = new System.Windows.Forms.Label();
		this.pictureBox1 = new System.Windows.Forms.PictureBox();
		this.label4 = new System.Windows.Forms.Label();
		this.btnUp = new System.Windows.Forms.Button();
		this.btnDown = new System.Windows.Forms.Button();
		this.btnLeft = new System.Windows.Forms.Button();
		this.btnRight = new System.Windows.Forms.Button();
		this.panel2 = new System.Windows.Forms.Panel();
		this.label8 = new System.Windows.Forms.Label();
		this.pnlImplementation = new System.Windows.Forms.Panel();
		this.cbFileName = new System.Windows.Forms.ComboBox();
		this.label10 = new System.Windows.Forms.Label();
		this.picImpl = new System.Windows.Forms.PictureBox();
		this.rbInline = new System.Windows.Forms.RadioButton();
		this.rbHeaderFile = new System.Windows.Forms.RadioButton();
		this.rbSourceFile = new System.Windows.Forms.RadioButton();
		this.lblBottomHint = new System.Windows.Forms.Label();
		this.pnlModifiers = new System.Windows.Forms.Panel();
		this.cbVirtual = new System.Windows.Forms.CheckBox();
		this.cbConst = new System.Windows.Forms.CheckBox();
		this.cbStatic = new System.Windows.Forms.CheckBox();
		this.label7 = new System.Windows.Forms.Label();
		this.picModifiers = new System.Windows.Forms.PictureBox();
		this.pnlArgMode = new System.Windows.Forms.Panel();
		this.label6 = new System.Windows.Forms.Label();
		this.picArgMode = new System.Windows.Forms.PictureBox();
		this.radioButton5 = new System.Windows.Forms.RadioButton();
		this.radioButton7 = new System.Windows.Forms.RadioButton();
		this.radioButton6 = new System.Windows.Forms.RadioButton();
		this.pnlTypes = new System.Windows.Forms.Panel();
		this.label5 = new System.Windows.Forms.Label();
		this.picType = new System.Windows.Forms.PictureBox();
		this.radioButton4 = new System.Windows.Forms.RadioButton();
		this.radioButton3 = new System.Windows.Forms.RadioButton();
		this.radioButton11 = new System.Windows.Forms.RadioButton();
		this.pnlMultiline = new System.Windows.Forms.Panel();
		this.radioButton1 = new System.Windows.Forms.RadioButton();
		this.radioButton2 = new System.Windows.Forms.RadioButton();
		this.label2 = new System.Windows.Forms.Label();
		this.pbLineMode = new System.Windows.Forms.PictureBox();
		this.groupBox1 = new System.Windows.Forms.GroupBox();
		this.panel3 = new System.Windows.Forms.Panel();
		this.codePreviewEditor1 = new CodePreviewEditor();
		this.panel4 = new System.Windows.Forms.Panel();
		this.label3 = new System.Windows.Forms.Label();
		this.cbCommitMode = new System.Windows.Forms.ComboBox();
		((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
		this.panel2.SuspendLayout();
		this.pnlImplementation.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.picImpl)).BeginInit();
		this.pnlModifiers.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.picModifiers)).BeginInit();
		this.pnlArgMode.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.picArgMode)).BeginInit();
		this.pnlTypes.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.picType)).BeginInit();
		this.pnlMultiline.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.pbLineMode)).BeginInit();
		this.groupBox1.SuspendLayout();
		this.panel3.SuspendLayout();
		this.panel4.SuspendLayout();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 12);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(41, 13);
		this.label1.TabIndex = 101;
		this.label1.Text = "Scope:";
		// 
		// pictureBox1
		// 
		this.pictureBox1.Location = new System.Drawing.Point(59, 11);
		this.pictureBox1.Name = "pictureBox1";
		this.pictureBox1.Size = new System.Drawing.Size(16, 16);
		this.pictureBox1.TabIndex = 105;
		this.pictureBox1.TabStop = false;
		// 
		// label4
		// 
		this.label4.AutoSize = true;
		this.label4.Location = new System.Drawing.Point(81, 12);
		this.label4.Name = "label4";
		this.label4.Size = new System.Drawing.Size(73, 13);
		this.label4.TabIndex = 101;
		this.label4.Text = "(global scope)";
		// 
		// btnUp
		// 
		this.btnUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnUp.Image = ((System.Drawing.Image)(resources.GetObject("btnUp.Image")));
		this.btnUp.Location = new System.Drawing.Point(756, 8);
		this.btnUp.Name = "btnUp";
		this.btnUp.Size = new System.Drawing.Size(24, 24);
		this.btnUp.TabIndex = 106;
		this.btnUp.UseVisualStyleBackColor = true;
		this.btnUp.Click += new System.EventHandler(this.btnUp_Click);
		// 
		// btnDown
		// 
		this.btnDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnDown.Image = ((System.Drawing.Image)(resources.GetObject("btnDown.Image")));
		this.btnDown.Location = new System.Drawing.Point(786, 8);
		this.btnDown.Name = "btnDown";
		this.btnDown.Size = new System.Drawing.Size(24, 24);
		this.btnDown.TabIndex = 106;
		this.btnDown.UseVisualStyleBackColor = true;
		this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
		// 
		// btnLeft
		// 
		this.btnLeft.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnLeft.Image = ((System.Drawing.Image)(resources.GetObject("btnLeft.Image")));
		this.btnLeft.Location = new System.Drawing.Point(696, 8);
		this.btnLeft.Name = "btnLeft";
		this.btnLeft.Size = new System.Drawing.Size(24, 24);
		this.btnLeft.TabIndex = 106;
		this.btnLeft.UseVisualStyleBackColor = true;
		this.btnLeft.Click += new System.EventHandler(this.btnLeft_Click);
		// 
		// btnRight
		// 
		this.btnRight.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnRight.Image = ((System.Drawing.Image)(resources.GetObject("btnRight.Image")));
		this.btnRight.Location = new System.Drawing.Point(726, 8);
		this.btnRight.Name = "btnRight";
		this.btnRight.Size = new System.Drawing.Size(24, 24);
		this.btnRight.TabIndex = 106;
		this.btnRight.UseVisualStyleBackColor = true;
		this.btnRight.Click += new System.EventHandler(this.btnRight_Click);
		// 
		// panel2
		// 
		this.panel2.Controls.Add(this.label8);
		this.panel2.Controls.Add(this.pnlImplementation);
		this.panel2.Controls.Add(this.lblBottomHint);
		this.panel2.Controls.Add(this.pnlModifiers);
		this.panel2.Controls.Add(this.pnlArgMode);
		this.panel2.Controls.Add(this.pnlTypes);
		this.panel2.Controls.Add(this.pnlMultiline);
		this.panel2.Controls.Add(this.panel4);
		this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
		this.panel2.Location = new System.Drawing.Point(3, 16);
		this.panel2.Margin = new System.Windows.Forms.Padding(0);
		this.panel2.Name = "panel2";
		this.panel2.Size = new System.Drawing.Size(194, 478);
		this.panel2.TabIndex = 107;
		// 
		// label8
		// 
		this.label8.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.label8.Location = new System.Drawing.Point(0, 423);
		this.label8.Name = "label8";
		this.label8.Size = new System.Drawing.Size(194, 17);
		this.label8.TabIndex = 4;
		this.label8.Text = "TAB - jump between arguments";
		// 
		// pnlImplementation
		// 
		this.pnlImplementation.Controls.Add(this.cbFileName);
		this.pnlImplementation.Controls.Add(this.label10);
		this.pnlImplementation.Controls.Add(this.picImpl);
		this.pnlImplementation.Controls.Add(this.rbInline);
		this.pnlImplementation.Controls.Add(this.rbHeaderFile);
		this.pnlImplementation.Controls.Add(this.rbSourceFile);
		this.pnlImplementation.Dock = System.Windows.Forms.DockStyle.Top;
		this.pnlImplementation.Location = new System.Drawing.Point(0, 312);
		this.pnlImplementation.Name = "pnlImplementation";
		this.pnlImplementation.Size = new System.Drawing.Size(194, 106);
		this.pnlImplementation.TabIndex = 5;
		// 
		// cbFileName
		// 
		this.cbFileName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.cbFileName.Enabled = false;
		this.cbFileName.FormattingEnabled = true;
		this.cbFileName.Location = new System.Drawing.Point(55, 82);
		this.cbFileName.Name = "cbFileName";
		this.cbFileName.Size = new System.Drawing.Size(136, 21);
		this.cbFileName.TabIndex = 112;
		// 
		// label10
		// 
		this.label10.AutoSize = true;
		this.label10.Location = new System.Drawing.Point(22, 3);
		this.label10.Name = "label10";
		this.label10.Size = new System.Drawing.Size(102, 13);
		this.label10.TabIndex = 107;
		this.label10.Text = "Implementation (F8):";
		// 
		// picImpl
		// 
		this.picImpl.Location = new System.Drawing.Point(0, 2);
		this.picImpl.Name = "picImpl";
		this.picImpl.Size = new System.Drawing.Size(16, 16);
		this.picImpl.TabIndex = 106;
		this.picImpl.TabStop = false;
		// 
		// rbInline
		// 
		this.rbInline.AutoSize = true;
		this.rbInline.Checked = true;
		this.rbInline.Location = new System.Drawing.Point(33, 20);
		this.rbInline.Name = "rbInline";
		this.rbInline.Size = new System.Drawing.Size(50, 17);
		this.rbInline.TabIndex = 111;
		this.rbInline.TabStop = true;
		this.rbInline.Text = "Inline";
		this.rbInline.UseVisualStyleBackColor = true;
		this.rbInline.CheckedChanged += new System.EventHandler(this.OnOptionChanged);
		// 
		// rbHeaderFile
		// 
		this.rbHeaderFile.AutoSize = true;
		this.rbHeaderFile.Location = new System.Drawing.Point(33, 39);
		this.rbHeaderFile.Name = "rbHeaderFile";
		this.rbHeaderFile.Size = new System.Drawing.Size(86, 17);
		this.rbHeaderFile.TabIndex = 110;
		this.rbHeaderFile.Text = "In header file";
		this.rbHeaderFile.UseVisualStyleBackColor = true;
		this.rbHeaderFile.CheckedChanged += new System.EventHandler(this.OnOptionChanged);
		// 
		// rbSourceFile
		// 
		this.rbSourceFile.AutoSize = true;
		this.rbSourceFile.Location = new System.Drawing.Point(33, 59);
		this.rbSourceFile.Name = "rbSourceFile";
		this.rbSourceFile.Size = new System.Drawing.Size(88, 17);
		this.rbSourceFile.TabIndex = 109;
		this.rbSourceFile.Text = "In source file:";
		this.rbSourceFile.UseVisualStyleBackColor = true;
		this.rbSourceFile.CheckedChanged += new System.EventHandler(this.rbSourceFile_CheckedChanged);
		// 
		// lblBottomHint
		// 
		this.lblBottomHint.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.lblBottomHint.Location = new System.Drawing.Point(0, 440);
		this.lblBottomHint.Margin = new System.Windows.Forms.Padding(3);
		this.lblBottomHint.Name = "lblBottomHint";
		this.lblBottomHint.Size = new System.Drawing.Size(194, 17);
		this.lblBottomHint.TabIndex = 4;
		this.lblBottomHint.Text = "Alt+Arrows - change scope";
		// 
		// pnlModifiers
		// 
		this.pnlModifiers.Controls.Add(this.cbVirtual);
		this.pnlModifiers.Controls.Add(this.cbConst);
		this.pnlModifiers.Controls.Add(this.cbStatic);
		this.pnlModifiers.Controls.Add(this.label7);
		this.pnlModifiers.Controls.Add(this.picModifiers);
		this.pnlModifiers.Dock = System.Windows.Forms.DockStyle.Top;
		this.pnlModifiers.Location = new System.Drawing.Point(0, 227);
		this.pnlModifiers.Name = "pnlModifiers";
		this.pnlModifiers.Size = new System.Drawing.Size(194, 85);
		this.pnlModifiers.TabIndex = 3;
		// 
		// cbVirtual
		// 
		this.cbVirtual.AutoSize = true;
		this.cbVirtual.Location = new System.Drawing.Point(38, 62);
		this.cbVirtual.Name = "cbVirtual";
		this.cbVirtual.Size = new System.Drawing.Size(76, 17);
		this.cbVirtual.TabIndex = 109;
		this.cbVirtual.Text = "Virtual (F7)";
		this.cbVirtual.UseVisualStyleBackColor = true;
		this.cbVirtual.CheckedChanged += new System.EventHandler(this.OnOptionChanged);
		// 
		// cbConst
		// 
		this.cbConst.AutoSize = true;
		this.cbConst.Location = new System.Drawing.Point(38, 40);
		this.cbConst.Name = "cbConst";
		this.cbConst.Size = new System.Drawing.Size(74, 17);
		this.cbConst.TabIndex = 108;
		this.cbConst.Text = "Const (F6)";
		this.cbConst.UseVisualStyleBackColor = true;
		this.cbConst.CheckedChanged += new System.EventHandler(this.OnOptionChanged);
		// 
		// cbStatic
		// 
		this.cbStatic.AutoSize = true;
		this.cbStatic.Location = new System.Drawing.Point(38, 19);
		this.cbStatic.Name = "cbStatic";
		this.cbStatic.Size = new System.Drawing.Size(74, 17);
		this.cbStatic.TabIndex = 108;
		this.cbStatic.Text = "Static (F5)";
		this.cbStatic.UseVisualStyleBackColor = true;
		this.cbStatic.CheckedChanged += new System.EventHandler(this.OnOptionChanged);
		// 
		// label7
		// 
		this.label7.AutoSize = true;
		this.label7.Location = new System.Drawing.Point(22, 3);
		this.label7.Name = "label7";
		this.label7.Size = new System.Drawing.Size(52, 13);
		this.label7.TabIndex = 107;
		this.label7.Text = "Modifiers:";
		// 
		// picModifiers
		// 
		this.picModifiers.Location = new System.Drawing.Point(0, 2);
		this.picModifiers.Name = "picModifiers";
		this.picModifiers.Size = new System.Drawing.Size(16, 16);
		this.picModifiers.TabIndex = 106;
		this.picModifiers.TabStop = false;
		// 
		// pnlArgMode
		// 
		this.pnlArgMode.Controls.Add(this.label6);
		this.pnlArgMode.Controls.Add(this.picArgMode);
		this.pnlArgMode.Controls.Add(this.radioButton5);
		this.pnlArgMode.Controls.Add(this.radioButton7);
		this.pnlArgMode.Controls.Add(this.radioButton6);
		this.pnlArgMode.Dock = System.Windows.Forms.DockStyle.Top;
		this.pnlArgMode.Location = new System.Drawing.Point(0, 142);
		this.pnlArgMode.Name = "pnlArgMode";
		this.pnlArgMode.Size = new System.Drawing.Size(194, 85);
		this.pnlArgMode.TabIndex = 2;
		// 
		// label6
		// 
		this.label6.AutoSize = true;
		this.label6.Location = new System.Drawing.Point(22, 3);
		this.label6.Name = "label6";
		this.label6.Size = new System.Drawing.Size(154, 13);
		this.label6.TabIndex = 107;
		this.label6.Text = "Pass non-trivial arguments (F4):";
		// 
		// picArgMode
		// 
		this.picArgMode.Location = new System.Drawing.Point(0, 2);
		this.picArgMode.Name = "picArgMode";
		this.picArgMode.Size = new System.Drawing.Size(16, 16);
		this.picArgMode.TabIndex = 106;
		this.picArgMode.TabStop = false;
		// 
		// radioButton5
		// 
		this.radioButton5.AutoSize = true;
		this.radioButton5.Location = new System.Drawing.Point(38, 19);
		this.radioButton5.Name = "radioButton5";
		this.radioButton5.Size = new System.Drawing.Size(85, 17);
		this.radioButton5.TabIndex = 108;
		this.radioButton5.TabStop = true;
		this.radioButton5.Text = "By reference";
		this.radioButton5.UseVisualStyleBackColor = true;
		// 
		// radioButton7
		// 
		this.radioButton7.AutoSize = true;
		this.radioButton7.Location = new System.Drawing.Point(38, 39);
		this.radioButton7.Name = "radioButton7";
		this.radioButton7.Size = new System.Drawing.Size(114, 17);
		this.radioButton7.TabIndex = 108;
		this.radioButton7.TabStop = true;
		this.radioButton7.Text = "By const reference";
		this.radioButton7.UseVisualStyleBackColor = true;
		// 
		// radioButton6
		// 
		this.radioButton6.AutoSize = true;
		this.radioButton6.Location = new System.Drawing.Point(38, 60);
		this.radioButton6.Name = "radioButton6";
		this.radioButton6.Size = new System.Drawing.Size(66, 17);
		this.radioButton6.TabIndex = 108;
		this.radioButton6.TabStop = true;
		this.radioButton6.Text = "By value";
		this.radioButton6.UseVisualStyleBackColor = true;
		// 
		// pnlTypes
		// 
		this.pnlTypes.Controls.Add(this.label5);
		this.pnlTypes.Controls.Add(this.picType);
		this.pnlTypes.Controls.Add(this.radioButton4);
		this.pnlTypes.Controls.Add(this.radioButton3);
		this.pnlTypes.Controls.Add(this.radioButton11);
		this.pnlTypes.Dock = System.Windows.Forms.DockStyle.Top;
		this.pnlTypes.Location = new System.Drawing.Point(0, 63);
		this.pnlTypes.Name = "pnlTypes";
		this.pnlTypes.Size = new System.Drawing.Size(194, 79);
		this.pnlTypes.TabIndex = 1;
		// 
		// label5
		// 
		this.label5.AutoSize = true;
		this.label5.Location = new System.Drawing.Point(22, 3);
		this.label5.Name = "label5";
		this.label5.Size = new System.Drawing.Size(88, 13);
		this.label5.TabIndex = 107;
		this.label5.Text = "Type syntax (F3):";
		// 
		// picType
		// 
		this.picType.Location = new System.Drawing.Point(0, 2);
		this.picType.Name = "picType";
		this.picType.Size = new System.Drawing.Size(16, 16);
		this.picType.TabIndex = 106;
		this.picType.TabStop = false;
		// 
		// radioButton4
		// 
		this.radioButton4.AutoSize = true;
		this.radioButton4.Location = new System.Drawing.Point(38, 19);
		this.radioButton4.Name = "radioButton4";
		this.radioButton4.Size = new System.Drawing.Size(88, 17);
		this.radioButton4.TabIndex = 108;
		this.radioButton4.TabStop = true;
		this.radioButton4.Text = "Shortest alias";
		this.radioButton4.UseVisualStyleBackColor = true;
		// 
		// radioButton3
		// 
		this.radioButton3.AutoSize = true;
		this.radioButton3.Location = new System.Drawing.Point(38, 38);
		this.radioButton3.Name = "radioButton3";
		this.radioButton3.Size = new System.Drawing.Size(96, 17);
		this.radioButton3.TabIndex = 108;
		this.radioButton3.TabStop = true;
		this.radioButton3.Text = "Prefer typedefs";
		this.radioButton3.UseVisualStyleBackColor = true;
		// 
		// radioButton11
		// 
		this.radioButton11.AutoSize = true;
		this.radioButton11.Location = new System.Drawing.Point(38, 57);
		this.radioButton11.Name = "radioButton11";
		this.radioButton11.Size = new System.Drawing.Size(107, 17);
		this.radioButton11.TabIndex = 108;
		this.radioButton11.TabStop = true;
		this.radioButton11.Text = "Resolve typedefs";
		this.radioButton11.UseVisualStyleBackColor = true;
		// 
		// pnlMultiline
		// 
		this.pnlMultiline.Controls.Add(this.radioButton1);
		this.pnlMultiline.Controls.Add(this.radioButton2);
		this.pnlMultiline.Controls.Add(this.label2);
		this.pnlMultiline.Controls.Add(this.pbLineMode);
		this.pnlMultiline.Dock = System.Windows.Forms.DockStyle.Top;
		this.pnlMultiline.Location = new System.Drawing.Point(0, 0);
		this.pnlMultiline.Name = "pnlMultiline";
		this.pnlMultiline.Size = new System.Drawing.Size(194, 63);
		this.pnlMultiline.TabIndex = 0;
		// 
		// radioButton1
		// 
		this.radioButton1.AutoSize = true;
		this.radioButton1.Location = new System.Drawing.Point(38, 19);
		this.radioButton1.Name = "radioButton1";
		this.radioButton1.Size = new System.Drawing.Size(130, 17);
		this.radioButton1.TabIndex = 108;
		this.radioButton1.TabStop = true;
		this.radioButton1.Text = "All arguments together";
		this.radioButton1.UseVisualStyleBackColor = true;
		// 
		// radioButton2
		// 
		this.radioButton2.AutoSize = true;
		this.radioButton2.Location = new System.Drawing.Point(38, 38);
		this.radioButton2.Name = "radioButton2";
		this.radioButton2.Size = new System.Drawing.Size(129, 17);
		this.radioButton2.TabIndex = 108;
		this.radioButton2.TabStop = true;
		this.radioButton2.Text = "One argument per line";
		this.radioButton2.UseVisualStyleBackColor = true;
		// 
		// label2
		// 
		this.label2.AutoSize = true;
		this.label2.Location = new System.Drawing.Point(22, 3);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(101, 13);
		this.label2.TabIndex = 107;
		this.label2.Text = "Multi-line mode (F2):";
		// 
		// pbLineMode
		// 
		this.pbLineMode.Image = ((System.Drawing.Image)(resources.GetObject("pbLineMode.Image")));
		this.pbLineMode.Location = new System.Drawing.Point(0, 2);
		this.pbLineMode.Name = "pbLineMode";
		this.pbLineMode.Size = new System.Drawing.Size(16, 16);
		this.pbLineMode.TabIndex = 106;
		this.pbLineMode.TabStop = false;
		// 
		// groupBox1
		// 
		this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
		this.groupBox1.Controls.Add(this.panel2);
		this.groupBox1.Location = new System.Drawing.Point(598, 3);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Size = new System.Drawing.Size(200, 497);
		this.groupBox1.TabIndex = 108;
		this.groupBox1.TabStop = false;
		this.groupBox1.Text = "Advanced";
		// 
		// panel3
		// 
		this.panel3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
		this.panel3.Controls.Add(this.codePreviewEditor1);
		this.panel3.Controls.Add(this.groupBox1);
		this.panel3.Location = new System.Drawing.Point(5, 40);
		this.panel3.Name = "panel3";
		this.panel3.Size = new System.Drawing.Size(805, 507);
		this.panel3.TabIndex = 109;
		// 
		// codePreviewEditor1
		// 
		this.codePreviewEditor1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		this.codePreviewEditor1.AutoScroll = true;
		this.codePreviewEditor1.BackColor = System.Drawing.SystemColors.Window;
		this.codePreviewEditor1.TextPadding = new System.Drawing.Rectangle(0, 0, 0, 0);
		this.codePreviewEditor1.ShowLineNumbers = false;
		this.codePreviewEditor1.WordWrap = false;
		this.codePreviewEditor1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
		this.codePreviewEditor1.HighlightCurrentLine = false;
		this.codePreviewEditor1.ReadOnlyMode = false;
		this.codePreviewEditor1.AllowEditing = true;
		this.codePreviewEditor1.ShowCaret = true;
		this.codePreviewEditor1.AutoScrollToCaret = true;
		this.codePreviewEditor1.MaxLines = 0;
		this.codePreviewEditor1.Location = new System.Drawing.Point(2, 0);
		this.codePreviewEditor1.EditorLayout = controlLayout1;
		this.codePreviewEditor1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
		this.codePreviewEditor1.Name = "codePreviewEditor1";
		this.codePreviewEditor1.ShowToolbar = false;
		((ILogBoxSettings)this.codePreviewEditor1).ShowTimestamps = false;
		this.codePreviewEditor1.ShowStatusBar = false;
		this.codePreviewEditor1.Size = new System.Drawing.Size(594, 499);
		((ILogBoxBehavior)this.codePreviewEditor1).AutoClear = false;
		this.codePreviewEditor1.TabIndex = 104;
		((ILogBoxSettings)this.codePreviewEditor1).ShowSourceNames = false;
		this.codePreviewEditor1.EnableSyntaxHighlighting = true;
		this.codePreviewEditor1.PreviewKeyDown += new CodePreviewEditor.PreviewKeyDownHandler(this.OnEditorKeyDown);
		// 
		// panel4
		// 
		this.panel4.AutoSize = true;
		this.panel4.Controls.Add(this.cbCommitMode);
		this.panel4.Controls.Add(this.label3);
		this.panel4.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.panel4.Location = new System.Drawing.Point(0, 457);
		this.panel4.Name = "panel4";
		this.panel4.Size = new System.Drawing.Size(194, 21);
		this.panel4.TabIndex = 6;
		// 
		// label3
		// 
		this.label3.Dock = System.Windows.Forms.DockStyle.Left;
		this.label3.Location = new System.Drawing.Point(0, 0);
		this.label3.Margin = new System.Windows.Forms.Padding(3);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(71, 21);
		this.label3.TabIndex = 5;
		this.label3.Text = "Commit with:";
		this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		// 
		// cbCommitMode
		// 
		this.cbCommitMode.Dock = System.Windows.Forms.DockStyle.Top;
		this.cbCommitMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.cbCommitMode.FormattingEnabled = true;
		this.cbCommitMode.Items.AddRange(new object[] {
		"Enter",
		"Ctrl-Enter"});
		this.cbCommitMode.Location = new System.Drawing.Point(71, 0);
		this.cbCommitMode.Name = "cbCommitMode";
		this.cbCommitMode.Size = new System.Drawing.Size(123, 21);
		this.cbCommitMode.TabIndex = 6;
		// 
		// CreateStubForm
		// 
		this.ClientSize = new System.Drawing.Size(822, 588);
		this.Controls.Add(this.panel3);
		this.Controls.Add(this.btnRight);
		this.Controls.Add(this.btnDown);
		this.Controls.Add(this.btnLeft);
		this.Controls.Add(this.btnUp);
		this.Controls.Add(this.pictureBox1);
		this.Controls.Add(this.label4);
		this.Controls.Add(this.label1);
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.KeyPreview = true;
		this.MinimumSize = new System.Drawing.Size(838, 626);
		this.Name = "CreateMethodStubForm";
		this.ShowIcon = true;
		this.Text = "Create code stub";
		this.Controls.SetChildIndex(this.label1, 0);
		this.Controls.SetChildIndex(this.label4, 0);
		this.Controls.SetChildIndex(this.pictureBox1, 0);
		this.Controls.SetChildIndex(this.btnUp, 0);
		this.Controls.SetChildIndex(this.btnLeft, 0);
		this.Controls.SetChildIndex(this.btnDown, 0);
		this.Controls.SetChildIndex(this.btnRight, 0);
		this.Controls.SetChildIndex(this.panel3, 0);
		((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
		this.panel2.ResumeLayout(false);
		this.panel2.PerformLayout();
		this.pnlImplementation.ResumeLayout(false);
		this.pnlImplementation.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.picImpl)).EndInit();
		this.pnlModifiers.ResumeLayout(false);
		this.pnlModifiers.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.picModifiers)).EndInit();
		this.pnlArgMode.ResumeLayout(false);
		this.pnlArgMode.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.picArgMode)).EndInit();
		this.pnlTypes.ResumeLayout(false);
		this.pnlTypes.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.picType)).EndInit();
		this.pnlMultiline.ResumeLayout(false);
		this.pnlMultiline.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.pbLineMode)).EndInit();
		this.groupBox1.ResumeLayout(false);
		this.panel3.ResumeLayout(false);
		this.panel4.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	private System.Windows.Forms.Label label1;
	private Label label4;
	private System.Windows.Forms.Button btnUp;
	private System.Windows.Forms.Button btnDown;
	private System.Windows.Forms.Button btnLeft;
	private System.Windows.Forms.Button btnRight;
	private Panel panel2;
	private Label label7;
	private Panel pnlModifiers;
	private CheckBox cbVirtual;
	private CheckBox cbConst;
	private CheckBox cbStatic;
	private Label label8;
	private PictureBox picModifiers;
	private PictureBox pictureBox1;
	private Panel pnlArgMode;
	private Label label6;
	private PictureBox picArgMode;
	private RadioButton radioButton5;
	private Label lblBottomHint;
	private Panel pnlTypes;
	private Label label5;
	private PictureBox picType;
	private RadioButton radioButton4;
	private RadioButton radioButton3;
	private Panel pnlMultiline;
	private Label label2;
	private PictureBox pbLineMode;
	private RadioButton radioButton1;
	private RadioButton radioButton2;
	private RadioButton radioButton11;
	private RadioButton rbInline;
	private Panel pnlImplementation;
	private Label label10;
	private PictureBox picImpl;
	private RadioButton rbHeaderFile;
	private RadioButton rbSourceFile;
	/// <summary>
	/// Holds SourceFileItem entries only, which OnOkClicked and the InsertionIndex setter cast
	/// back.
	/// </summary>
	private ComboBox cbFileName;
	private Label label3;
	private RadioButton radioButton6;
	private RadioButton radioButton7;
	private GroupBox groupBox1;
	private Panel panel3;
	private CodePreviewEditor codePreviewEditor1;
	private Panel panel4;
	/// <summary>
	/// Its selected index is the CommitWithEnter value that ProcessDialogKey checks.
	/// </summary>
	private ComboBox cbCommitMode;
	#endregion
}
