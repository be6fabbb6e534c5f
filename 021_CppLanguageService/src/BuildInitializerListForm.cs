/*
 * Shows a dialog that routes each constructor parameter of a class to a target: an entry of
 * source.e (Assign), an argument of the chosen overload of an inherited constructor (Pass), a
 * newly created field, or nothing. The constructor builds one radio-button group per entry of
 * source.c and one table row per entry of source.Fields, then RefreshTargets fills every row's
 * combo box. Radio changes rerun RefreshTargets, and combo changes rerun BuildLayout, which flags
 * rows routed to the same target with a warning icon. On OK the naming options are saved, and a
 * successful BuildLayout becomes Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

internal class BuildInitializerListForm: DialogFormBase
{
	/// <summary>
	/// Chosen overload index for each entry of source.c, written by CheckedRouteSetter. It stays
	/// null when source.c is null or empty. Entries for constructors without overloads stay 0, and
	/// the range checks in RefreshTargets and BuildLayout skip them.
	/// </summary>
	public int[] SelectedIndexes;
	/// <summary>
	/// nameBoxes, targetBoxes and statusIcons are parallel arrays indexed by table row.
	/// </summary>
	private TextBox[] nameBoxes;
	private ComboBox[] targetBoxes;
	private PictureBox[] statusIcons;
	private InitializerSource source;
	private ParseContext context;
	/// <summary>
	/// Stays null until OK produces a layout without a conflict.
	/// </summary>
	private FunctionWriter.Layout result;
	private IContainer components;
	private GroupBox grpBaseClasses;
	private GroupBox groupBox1;
	private TableLayoutPanel tableLayoutPanel1;
	private GroupBox groupBox2;
	private CheckBox cbStripPrefix;
	private ComboBox cbFirstLetter;
	private TextBox txtPrefix;
	private Label label2;
	private Label label1;

	public BuildInitializerListForm(InitializerSource source, ParseContext context, string[] parameterNames)
	{
		this.InitializeComponent();
		ImageList images = context.FileManager.Images;
		this.context = context;
		this.source = source;
		this.txtPrefix.Text = context.Engine.Settings.Refactoring.FieldPrefix;
		this.cbFirstLetter.SelectedIndex = (int)context.Engine.Settings.Refactoring.FieldCase;
		this.cbStripPrefix.Checked = context.Engine.Settings.Refactoring.StripPrefixes;

		SuspendLayout();
		// Counts only constructors that have at least one overload; if it stays 0, the group box
		// is hidden below.
		int constructorCount = 0;
		if (source.c != null && source.c.Length != 0)
		{
			Size iconSize = new Size((int) (16f * CompletionWindowBase.GetDeviceDpi().Width), (int) (16f * CompletionWindowBase.GetDeviceDpi().Height));
			grpBaseClasses.Visible = true;
			SelectedIndexes = new int[source.c.Length];
			// Constructors and overloads are walked backwards because controls docked Top that are
			// added later sit above earlier ones, so index 0 ends up on top.
			for (int constructorIndex = source.c.Length - 1; constructorIndex >= 0; constructorIndex--)
			{
				InitializerSource.InheritedConstructor inherited = source.c[constructorIndex];
				if (inherited.b != null && inherited.b.Length != 0)
				{
					// Preselects the overload with the fewest entries in a; ties go to the higher
					// index. For lengths [2,0,1], index 2 is checked first (1), then index 1 (0),
					// and index 0 is skipped.
					int shortestLength = int.MaxValue;
					Label label = new Label
					{
						Text = inherited.a,
						Dock = DockStyle.Fill,
					};

					// The left padding of two icon widths indents the overload list under the
					// constructor's icon and name.
					var panel = new Panel
					{
						Dock = DockStyle.Top,
						AutoSize = true,
						Padding = new Padding(iconSize.Width*2, 0, 0, 0),
						AutoSizeMode = AutoSizeMode.GrowAndShrink
					};

					for (int overloadIndex = inherited.b.Length - 1; overloadIndex >= 0; overloadIndex--)
					{
						// Doubling & keeps WinForms from reading it as a mnemonic marker, so the
						// text shows it literally.
						var radioButton = new uu
						{
							Text = inherited.b[overloadIndex].b.Replace("&", "&&"),
							Dock = DockStyle.Top
						};

						radioButton.h(images.Images[72]);
						radioButton.Height = label.Height;
						// This handler is attached before OnBaseConstructorChanged, so
						// SelectedIndexes already holds the new overload when the targets are
						// rebuilt.
						radioButton.CheckedChanged += new CheckedRouteSetter(constructorIndex, overloadIndex, this).HandleChecked;
						radioButton.CheckedChanged += OnBaseConstructorChanged;
						panel.Controls.Add(radioButton);
						int length = inherited.b[overloadIndex].a.Length;
						if (length < shortestLength)
						{
							// Checking here raises CheckedChanged during construction; targetBoxes
							// is still null then, so RefreshTargets stops before touching any
							// combo box.
							radioButton.Checked = true;
							shortestLength = length;
						}
					}

					constructorCount++;
					this.grpBaseClasses.Controls.Add(panel);
					// The header panel with the icon and name is added after the overload panel,
					// so with Dock Top it is shown above its overloads.
					panel = new Panel
					{
						Dock = DockStyle.Top,
						Padding = default(Padding),
						Height = iconSize.Height,
					};

					panel.Controls.Add(label);
					panel.Controls.Add(new PictureBox
					{
						Size = iconSize,
						Text = inherited.a,
						Dock = DockStyle.Left,
						Image = images.Images[0]
					});

					this.grpBaseClasses.Controls.Add(panel);
				}
			}
		}
		
		if (constructorCount == 0)
		{
			this.grpBaseClasses.Visible = false;
		}
		
		this.nameBoxes = new TextBox[source.Fields.Length];
		this.targetBoxes = new ComboBox[source.Fields.Length];
		this.statusIcons = new PictureBox[source.Fields.Length];
		for (int row = 0; row < source.Fields.Length; row++)
		{
			// The designer creates only one row style; each extra row copies row 0's absolute
			// height.
			if (tableLayoutPanel1.RowStyles.Count <= row)
				tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, (float)tableLayoutPanel1.RowStyles[0].Height));

			tableLayoutPanel1.Controls.Add(new System.Windows.Forms.PictureBox
			{
				Image = images.Images[138],
			}, 0, row);

			// parameterNames must hold at least source.Fields.Length entries.
			tableLayoutPanel1.Controls.Add(this.nameBoxes[row] = new TextBox
			{
				Dock = System.Windows.Forms.DockStyle.Fill,
				Text = parameterNames[row],
			}, 1, row);

			tableLayoutPanel1.Controls.Add(this.statusIcons[row] = new PictureBox
			{
				Image = CppLanguageService.Properties.Resources.green_right_long_16,
			}, 2, row);

			tableLayoutPanel1.Controls.Add(this.targetBoxes[row] = new System.Windows.Forms.ComboBox
			{
				Dock = System.Windows.Forms.DockStyle.Fill,
				DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
			},  3, row);
			 
			// RefreshTargets sets SelectedIndex repeatedly, and each change runs this handler, so
			// the icons stay current while the boxes fill.
			this.targetBoxes[row].SelectedIndexChanged += new EventHandler(OnTargetChanged);
		}

		this.RefreshTargets();

		ResumeLayout();
		
		tableLayoutPanel1.Focus();
		// Taken after layout resumes, so the dialog cannot be shrunk below its populated size.
		MinimumSize = Size;
	}

	/// <summary>
	/// Rebuilds every row's choices. Assign items for each source.e entry come first, then Pass
	/// items for each argument of each constructor's selected overload, followed by "(create new
	/// field)" and "(ignore)". A row keeps its previous choice when an item with the same text
	/// still exists; otherwise it matches by name, and failing that it gets a new field.
	/// </summary>
	private void RefreshTargets()
	{
		var list = new List<object>();
		if (this.source.e != null)
		{
			for (int i = 0; i < this.source.e.Length; i++)
			{
				list.Add(new AssignItem(this.source.e[i], i));
			}
		}
		
		if (this.source.c != null)
		{
			for (int j = 0; j < this.source.c.Length; j++)
			{
				int selected = this.SelectedIndexes[j];
				if (selected >= 0 && this.source.c[j].b != null && selected < this.source.c[j].b.Length)
				{
					InitializerSource.InheritedConstructor.ConstructorOverload overload = this.source.c[j].b[selected];
					if (overload.a != null)
					{
						for (int k = 0; k < overload.a.Length; k++)
						{
							list.Add(new PassItem(this.source.c[j].a, overload.a[k], j, k));
						}
					}
				}
			}
		}
		
		// The candidate list is built first, but combo boxes exist only after the constructor's
		// row loop, so calls made while radios are first checked end here.
		if (this.targetBoxes == null)
		{
			return;
		}
		
		// Marks list items already claimed by an earlier row's name match in this pass, so two
		// rows with equal names do not match the same item; restored selections do not set it.
		var used = new bool[list.Count];
		for (int row = 0; row < this.targetBoxes.Length; row++)
		{
			string previous = (this.targetBoxes[row].SelectedItem == null) ? null : this.targetBoxes[row].SelectedItem.ToString();
			bool found = false;
			this.targetBoxes[row].Items.Clear();
			
			foreach (var item in list)
			{
				this.targetBoxes[row].Items.Add(item);
				// Matching is by display text, so if several items share the text, the last one
				// wins.
				if (item.ToString() == previous && !(item is CreateNewFieldItem))
				{
					this.targetBoxes[row].SelectedIndex = this.targetBoxes[row].Items.Count - 1;
					found = true;
				}
			}
			
			// A row that showed "(create new field)" or "(ignore)" is matched again by name,
			// because neither item is among those compared.
			if (!found)
			{
				// Combo indexes equal list indexes here, because the two fixed items are appended
				// only after the list.
				for (int index = 0; index < list.Count; index++)
				{
					InitializerSource.ConstructorParameter parameter;
					if (list[index] is AssignItem)
					{
						parameter = (list[index] as AssignItem).Parameter;
					}
					else
					{
						if (!(list[index] is PassItem))
						{
							continue;
						}
						parameter = (list[index] as PassItem).Argument;
					}
					
					if (!used[index] && IdentifierNames.NamesEqual(parameter.b, this.nameBoxes[row].Text))
					{
						this.targetBoxes[row].SelectedIndex = index;
						used[index] = true;
						found = true;
						break;
					}
				}
			}
			this.targetBoxes[row].Items.Add(new CreateNewFieldItem());
			
			if (!found)
			{
				this.targetBoxes[row].SelectedIndex = this.targetBoxes[row].Items.Count - 1;
			}
			
			this.targetBoxes[row].Items.Add(new IgnoreItem());
		}
		try
		{
			// This call only refreshes the status icons, so a conflict error is dropped here;
			// OnOkClicked repeats the build and reports it.
			BuildLayout(false);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Null unless OK succeeded.
	/// </summary>
	public FunctionWriter.Layout Result
	{
		get
		{
			return this.result;
		}
	}

	protected override void OnOkClicked(object sender, EventArgs e)
	{
		this.context.Engine.Settings.Refactoring.FieldPrefix = this.txtPrefix.Text;
		// The cast relies on the three combo items lining up with the enum values 0, 1 and 2.
		this.context.Engine.Settings.Refactoring.FieldCase = (CppLanguageService.CppLanguageServiceSettings.IdentifierCase) this.cbFirstLetter.SelectedIndex;
		this.context.Engine.Settings.Refactoring.StripPrefixes = this.cbStripPrefix.Checked;
		// Settings are saved before the layout is built, so they persist even when a conflict
		// keeps the dialog open.
		this.context.Engine.Settings.Save();
		try
		{
			this.result = this.BuildLayout(true);
		}
		catch (Exception ex)
		{
			CppEngine2.ReportException(ex, false);
			// Resetting DialogResult to None keeps a modal dialog from closing, and returning
			// skips the base handler.
			base.DialogResult = DialogResult.None;
			return;
		}
		base.OnOkClicked(sender, e);
	}

	private string FormatFieldName(string name)
	{
		return IdentifierNames.FormatIdentifier(name, this.txtPrefix.Text, (CppLanguageService.CppLanguageServiceSettings.IdentifierCase) this.cbFirstLetter.SelectedIndex, this.cbStripPrefix.Checked);
	}

	/// <summary>
	/// Turns the rows' choices into a layout. Each Assign or Pass choice becomes a key; if two rows
	/// share a key, both get a warning icon and an exception is thrown once all rows are processed.
	/// The message names the last pair found. New-field rows get a formatted name, and ignored rows
	/// produce nothing.
	/// </summary>
	private FunctionWriter.Layout BuildLayout(bool commit)
	{
		if (this.targetBoxes == null)
			return null;

		// Maps each claimed target to the first row that chose it.
		var usedTargets = new Dictionary<MappingKey, int>();
		Exception ex = null;
		var names = FunctionalHelpers.ConvertAll<TextBox, string>(this.nameBoxes, (TextBox box) => box.Text);
		var newFields = new List<FunctionWriter.Layout.ArgumentSlot>();
		var assignedFields = new List<KeyValuePair<int, FunctionWriter.Layout.ArgumentSlot>>();

		for (int row = 0; row < this.targetBoxes.Length; row++)
		{
			object selectedItem = this.targetBoxes[row].SelectedItem;

			MappingKey key;
			
			if (selectedItem is AssignItem)
			{
				// ParameterIndex -1 keeps Assign keys apart from Pass keys, whose constructor
				// index is never negative. The struct's default field-wise equality makes it
				// usable as a dictionary key.
				key = new MappingKey
				{
					ParameterIndex = -1,
					ArgumentIndex = (selectedItem as AssignItem).Index
				};
				
				assignedFields.Add(new KeyValuePair<int, FunctionWriter.Layout.ArgumentSlot>((selectedItem as AssignItem).Index, new FunctionWriter.Layout.ArgumentSlot
				{
					Text = (selectedItem as AssignItem).ParameterName,
					Index = row
				}));
			}
			else
			{
				if (selectedItem is PassItem)
				{
					key = new MappingKey
					{
						ParameterIndex = (selectedItem as PassItem).ParameterIndex,
						ArgumentIndex = (selectedItem as PassItem).ArgumentIndex
					};
				}
				else
				{
					// "(ignore)" and an empty selection fall through here and leave the row's icon
					// unchanged.
					if (!(selectedItem is CreateNewFieldItem))
					{
						continue;
					}
					newFields.Add(new FunctionWriter.Layout.ArgumentSlot
					{
						Text = this.FormatFieldName(names[row]),
						Index = row
					});
					
					continue;
				}
			}
			
			int index;
			if (usedTargets.TryGetValue(key, out index))
			{
				this.statusIcons[index].Image = CppLanguageService.Properties.Resources.warn16;
				this.statusIcons[row].Image = CppLanguageService.Properties.Resources.warn16;
				ex = new Exception(string.Format("{0} and {1} cannot be both mapped to {2}", this.nameBoxes[index].Text, this.nameBoxes[row].Text, selectedItem.ToString()));
			}
			else
			{
				usedTargets[key] = row;
				this.statusIcons[row].Image = CppLanguageService.Properties.Resources.green_right_long_16;
			}
		}
		
		if (ex != null)
		{
			throw ex;
		}
		
		// Orders field initializers by source.e index rather than by row. If row 0 assigns e[2]
		// and row 1 assigns e[0], row 1 comes first. Keys are distinct because any duplicate threw
		// above.
		assignedFields.Sort(delegate(KeyValuePair<int, FunctionWriter.Layout.ArgumentSlot> left, KeyValuePair<int, FunctionWriter.Layout.ArgumentSlot> right)
		{
			return left.Key.CompareTo(right.Key);
		});

		var baseInitializers = new List<FunctionWriter.Layout.BaseInitializer>();
		if (this.source.c != null)
		{
			for (int i = 0; i < this.source.c.Length; i++)
			{
				int selected = this.SelectedIndexes[i];
				if (selected >= 0 && this.source.c[i].b != null && selected < this.source.c[i].b.Length)
				{
					InitializerSource.InheritedConstructor.ConstructorOverload overload = this.source.c[i].b[selected];
					// An overload without an a array is treated as taking no arguments.
					if (overload.a == null)
					{
						overload.a = new InitializerSource.ConstructorParameter[0];
					}
					
					FunctionWriter.Layout.BaseInitializer initializer = new FunctionWriter.Layout.BaseInitializer
					{
						TypeName = this.source.c[i].a,
						Arguments = new FunctionWriter.Layout.ArgumentSlot[overload.a.Length]
					};

					for (int j = 0; j < overload.a.Length; j++)
					{
						MappingKey argumentKey = new MappingKey
						{
							ParameterIndex = i,
							ArgumentIndex = j
						};

						int value;
						// Index -1 marks an argument of the selected overload that no row routes
						// to; its Text still carries the argument's own name.
						if (!usedTargets.TryGetValue(argumentKey, out value))
						{
							value = -1;
						}
						initializer.Arguments[j] = new FunctionWriter.Layout.ArgumentSlot
						{
							Text = overload.a[j].b,
							Index = value
						};
					}
					baseInitializers.Add(initializer);
				}
			}
		}

		return new FunctionWriter.Layout
		{
			ParameterNames = names,
			FieldInitializers = FunctionalHelpers.ConvertAll<KeyValuePair<int, FunctionWriter.Layout.ArgumentSlot>, FunctionWriter.Layout.ArgumentSlot>(assignedFields.ToArray(), (KeyValuePair<int, FunctionWriter.Layout.ArgumentSlot> pair) => pair.Value),
			Assignments = newFields.ToArray(),
			BaseInitializers = baseInitializers.ToArray()
		};
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.grpBaseClasses = new GroupBox();
		this.groupBox1 = new GroupBox();
		this.tableLayoutPanel1 = new TableLayoutPanel();
		this.groupBox2 = new GroupBox();
		this.cbStripPrefix = new CheckBox();
		this.cbFirstLetter = new ComboBox();
		this.txtPrefix = new TextBox();
		this.label2 = new Label();
		this.label1 = new Label();
		this.groupBox1.SuspendLayout();
		this.groupBox2.SuspendLayout();
		base.SuspendLayout();
		this.grpBaseClasses.AutoSize = true;
		this.grpBaseClasses.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		this.grpBaseClasses.Dock = DockStyle.Top;
		this.grpBaseClasses.Location = new Point(0, 0);
		this.grpBaseClasses.Name = "grpBaseClasses";
		this.grpBaseClasses.Padding = new Padding(15, 3, 3, 3);
		this.grpBaseClasses.Size = new Size(560, 5);
		this.grpBaseClasses.TabIndex = 101;
		this.grpBaseClasses.TabStop = false;
		this.grpBaseClasses.Text = "Inherited constructors";
		this.groupBox1.AutoSize = true;
		this.groupBox1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		this.groupBox1.Controls.Add(this.tableLayoutPanel1);
		this.groupBox1.Dock = DockStyle.Top;
		this.groupBox1.Location = new Point(0, 5);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Padding = new Padding(15, 3, 3, 10);
		this.groupBox1.Size = new Size(560, 57);
		this.groupBox1.TabIndex = 102;
		this.groupBox1.TabStop = false;
		this.groupBox1.Text = "Rename and route arguments";
		this.tableLayoutPanel1.AutoSize = true;
		this.tableLayoutPanel1.ColumnCount = 4;
		this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22f));
		this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
		this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22f));
		this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
		this.tableLayoutPanel1.Dock = DockStyle.Top;
		this.tableLayoutPanel1.Font = new Font("Courier New", 9.75f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, 0);
		this.tableLayoutPanel1.Location = new Point(15, 16);
		this.tableLayoutPanel1.Name = "tableLayoutPanel1";
		this.tableLayoutPanel1.Padding = new Padding(0, 0, 0, 5);
		this.tableLayoutPanel1.RowCount = 1;
		this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 26f));
		this.tableLayoutPanel1.Size = new Size(542, 31);
		this.tableLayoutPanel1.TabIndex = 0;
		this.groupBox2.Controls.Add(this.cbStripPrefix);
		this.groupBox2.Controls.Add(this.cbFirstLetter);
		this.groupBox2.Controls.Add(this.txtPrefix);
		this.groupBox2.Controls.Add(this.label2);
		this.groupBox2.Controls.Add(this.label1);
		this.groupBox2.Dock = DockStyle.Top;
		this.groupBox2.Location = new Point(0, 62);
		this.groupBox2.Name = "groupBox2";
		this.groupBox2.Size = new Size(560, 72);
		this.groupBox2.TabIndex = 103;
		this.groupBox2.TabStop = false;
		this.groupBox2.Text = "New field syntax";
		this.cbStripPrefix.AutoSize = true;
		this.cbStripPrefix.Location = new Point(15, 46);
		this.cbStripPrefix.Name = "cbStripPrefix";
		this.cbStripPrefix.Size = new Size(281, 17);
		this.cbStripPrefix.TabIndex = 105;
		this.cbStripPrefix.Text = "Remove _ and other prefixes before adding new prefix";
		this.cbStripPrefix.UseVisualStyleBackColor = true;
		this.cbFirstLetter.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
		this.cbFirstLetter.DropDownStyle = ComboBoxStyle.DropDownList;
		this.cbFirstLetter.FormattingEnabled = true;
		this.cbFirstLetter.Items.AddRange(new object[]
		{
			"Do not change",
			"Convert to uppercase",
			"Convert to lowercase"
		});
		this.cbFirstLetter.Location = new Point(425, 20);
		this.cbFirstLetter.Name = "cbFirstLetter";
		this.cbFirstLetter.Size = new Size(129, 21);
		this.cbFirstLetter.TabIndex = 104;
		this.txtPrefix.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
		this.txtPrefix.Location = new Point(78, 20);
		this.txtPrefix.Name = "txtPrefix";
		this.txtPrefix.Size = new Size(280, 20);
		this.txtPrefix.TabIndex = 1;
		this.label2.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
		this.label2.AutoSize = true;
		this.label2.Location = new Point(364, 23);
		this.label2.Name = "label2";
		this.label2.Size = new Size(55, 13);
		this.label2.TabIndex = 0;
		this.label2.Text = "First letter:";
		this.label1.AutoSize = true;
		this.label1.Location = new Point(12, 23);
		this.label1.Name = "label1";
		this.label1.Size = new Size(60, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "Field prefix:";
		this.AutoSize = true;
		base.ClientSize = new Size(560, 188);
		base.Controls.Add(this.groupBox2);
		base.Controls.Add(this.groupBox1);
		base.Controls.Add(this.grpBaseClasses);
		base.Name = "BuildInitializerListForm";
		this.Text = "Build initializer list";
		base.Controls.SetChildIndex(this.grpBaseClasses, 0);
		base.Controls.SetChildIndex(this.groupBox1, 0);
		base.Controls.SetChildIndex(this.groupBox2, 0);
		this.groupBox1.ResumeLayout(false);
		this.groupBox1.PerformLayout();
		this.groupBox2.ResumeLayout(false);
		this.groupBox2.PerformLayout();
		base.ResumeLayout(false);
		base.PerformLayout();
	}

	/// <summary>
	/// Any radio change rebuilds the targets, because the set of Pass items depends on the selected
	/// overloads.
	/// </summary>
	private void OnBaseConstructorChanged(object sender, EventArgs e)
	{
		this.RefreshTargets();
	}

	/// <summary>
	/// Only refreshes the icons; the conflict error is shown when OK is clicked.
	/// </summary>
	private void OnTargetChanged(object sender, EventArgs e)
	{
		try
		{
			this.BuildLayout(false);
		}
		catch (Exception)
		{
		}
	}

	private struct MappingKey
	{
		public int ParameterIndex;
		public int ArgumentIndex;
	}

	/// <summary>
	/// Binds one radio button to its constructor and overload so that one shared handler shape can
	/// record the choice; the catch swallows any failure, such as a sender that is not a
	/// RadioButton.
	/// </summary>
	private class CheckedRouteSetter
	{
		public CheckedRouteSetter(int constructorIndex, int overloadIndex, BuildInitializerListForm form)
		{
			this.constructorIndex = constructorIndex;
			this.overloadIndex = overloadIndex;
			this.form = form;
		}

		internal void HandleChecked(object sender, EventArgs e)
		{
			try
			{
				if ((sender as RadioButton).Checked)
				{
					this.form.SelectedIndexes[this.constructorIndex] = this.overloadIndex;
				}
			}
			catch (Exception)
			{
			}
		}
		
		private int constructorIndex;
		private int overloadIndex;
		private BuildInitializerListForm form;
	}

	private class AssignItem
	{
		public AssignItem(InitializerSource.ConstructorParameter parameter, int index)
		{
			this.Parameter = parameter;
			this.Index = index;
		}

		/// <summary>
		/// This text is both what the combo box shows and what RefreshTargets compares to restore a
		/// row's choice.
		/// </summary>
		public override string ToString()
		{
			return "Assign " + this.Parameter.b;
		}

		public readonly InitializerSource.ConstructorParameter Parameter;
		public readonly int Index;

		public string ParameterName
		{
			get
			{
				return this.Parameter.b;
			}
		}
	}

	/// <summary>
	/// Carries the constructor index and argument index that become BuildLayout's MappingKey.
	/// </summary>
	private class PassItem
	{
		public PassItem(string constructorName, InitializerSource.ConstructorParameter argument, int parameterIndex, int argumentIndex)
		{
			this.constructorName = constructorName;
			this.ArgumentName = argument.b;
			this.Argument = argument;
			this.ParameterIndex = parameterIndex;
			this.ArgumentIndex = argumentIndex;
		}

		public override string ToString()
		{
			return "Pass to " + constructorName + "." + this.ArgumentName;
		}

		public readonly InitializerSource.ConstructorParameter Argument;
		private string constructorName;
		public readonly string ArgumentName;
		public readonly int ParameterIndex;
		public readonly int ArgumentIndex;
	}

	/// <summary>
	/// Appended after the list in every row; it is selected when neither a restore nor a name match
	/// succeeds.
	/// </summary>
	private class CreateNewFieldItem
	{
		public override string ToString()
		{
			return "(create new field)";
		}
	}

	private class IgnoreItem
	{
		public override string ToString()
		{
			return "(ignore)";
		}
	}
}
