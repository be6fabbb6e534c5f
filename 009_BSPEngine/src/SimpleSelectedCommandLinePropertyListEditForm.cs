/*
 * Keeps a checkbox tree of boolean properties and a space-separated command line in step with each
 * other. Filling the tree records the node for each boolean entry's true value. Checking nodes
 * rewrites the text, and editing the text re-checks the nodes. Two flags mark changes made from
 * code, so each handler ignores the echo of the other's update instead of looping. Tokens that
 * match no boolean entry are kept as typed.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Linq;

#endregion

namespace BSPEngine
{
	public partial class SimpleSelectedCommandLinePropertyListEditForm : Form
	{
		/// <summary>
		/// Maps each true-value string to its node; when entries share a value, only the first one
		/// met is recorded, so only that node is checked from the text.
		/// </summary>
		protected Dictionary<string, TreeNode> _AllValues = new Dictionary<string, TreeNode>();
		protected const string _Separator = " ";
		protected PropertyList _AllProperties;
		private bool _TextIsBeingChangedFromCode;
		private bool _NodesAreBeingCheckedFromCode;

		[Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ) ]
		public PropertyList AllProperties
		{
			set
			{
				_AllProperties = value;
				// The tree is checked from the text already in the box, so a command line set
				// earlier shows at once.
				PopulateList();
				CheckNodesBasedOnCommandLine();
			}
		}

		[Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ) ]
		public string CommandLine
		{
			get
			{
				return txtCommandLine.Text;
			}
			set
			{
				txtCommandLine.Text = value;
			}
		}

		public SimpleSelectedCommandLinePropertyListEditForm()
		{
			InitializeComponent();
		}

		protected void PopulateList()
		{
			tvProperties.Nodes.Clear();
			_AllValues.Clear();

		    if (_AllProperties == null)
		    {
		        return;
		    }

		    foreach (PropertyGroup group in _AllProperties.PropertyGroups)
			{
				TreeNode groupNode = tvProperties.Nodes.Add(group.Name);
				foreach (PropertyEntry entry in group.Properties)
				{
					PropertyEntry.Boolean boolEntry = entry as PropertyEntry.Boolean;
					if (boolEntry != null)
					{
						TreeNode node = new TreeNode(boolEntry.Name) {Tag = boolEntry};
					    groupNode.Nodes.Add(node);

			            if (!_AllValues.ContainsKey(boolEntry.ValueForTrue))
			            {
			                _AllValues.Add(boolEntry.ValueForTrue, node);
			            }
					}
				}
			}

			tvProperties.ExpandAll();
		}

		protected void MakeCommandLineFromCheckedNodes()
		{
			_TextIsBeingChangedFromCode = true;

			string oldCommandLine = txtCommandLine.Text;
			string automaticCommandLine = MakeCommandLineFromCheckedNodes(tvProperties.Nodes);

			List<string> oldCommands = new List<string>(oldCommandLine.Split(new string[] {_Separator}, StringSplitOptions.RemoveEmptyEntries));
			List<string> automaticCommands = new List<string>(automaticCommandLine.Split(new string[] {_Separator}, StringSplitOptions.RemoveEmptyEntries));

			// Unknown tokens and still-checked known ones keep their old order, known tokens no
			// longer checked are dropped along with all their duplicates, and newly checked ones
			// are appended. With old text "-a -x" where -x is unknown, unchecking -a and checking
			// -b gives "-x -b".
			List<string> newCommands = new List<string>(oldCommands);

			foreach (string str in oldCommands)
			{
			    if (!_AllValues.ContainsKey(str) || automaticCommands.Contains(str))
			    {
			        continue;
			    }

			    string strCaptured = str;
			    newCommands.RemoveAll(v => v == strCaptured);
			}

			foreach (string str in automaticCommands)
			{
				if (!newCommands.Contains(str))
				{
					newCommands.Add(str);
				}
			}

			txtCommandLine.Text = string.Join(_Separator, newCommands.ToArray());
			_TextIsBeingChangedFromCode = false;
		}

		protected string MakeCommandLineFromCheckedNodes(TreeNodeCollection nodes)
		{
		    string result = "";

			foreach (TreeNode node in nodes)
			{
				if (node.Checked && node.Tag is PropertyEntry.Boolean)
				{
					PropertyEntry.Boolean entry = node.Tag as PropertyEntry.Boolean;
					// Each match adds a trailing separator, which the caller's split with
					// RemoveEmptyEntries discards; the recursion reaches nodes at any depth, and
					// group nodes add nothing because their Tag is empty.
					result += entry.ValueForTrue + _Separator;
				}

				result += MakeCommandLineFromCheckedNodes(node.Nodes);
			}

			return result;
		}

		protected void CheckNodesBasedOnCommandLine()
		{
			_NodesAreBeingCheckedFromCode = true;

			List<string> commands = new List<string>(txtCommandLine.Text.Split(new string[] { _Separator }, StringSplitOptions.RemoveEmptyEntries));

			foreach (TreeNode node in tvProperties.Nodes)
			{
				// Clearing every check first makes tokens removed from the text uncheck their
				// nodes.
				node.Checked = false;
				foreach (TreeNode childNode in node.Nodes)
				{
					childNode.Checked = false;
				}
			}

			TreeNode childNode0;
			foreach (string command in commands)
			{
			    if (_AllValues.TryGetValue(command, out childNode0))
			    {
			        childNode0.Checked = true;
			    }
			}

			foreach (TreeNode node in tvProperties.Nodes)
			{
				// A group ends checked only if all its children are; a group with no children
				// stays checked because the loop never clears the flag.
				bool allChecked = true;
				foreach (TreeNode childNode in node.Nodes)
				{
					allChecked &= childNode.Checked;
					if (!allChecked)
					{
						break;
					}
				}

				if (node.Checked != allChecked)
				{
					node.Checked = allChecked;
				}
			}

			_NodesAreBeingCheckedFromCode = false;
		}

		private void txtCommandLine_TextChanged(object sender, EventArgs e)
		{
			if (_TextIsBeingChangedFromCode)
			{
				return;
			}

			CheckNodesBasedOnCommandLine();
		}

		private void tvProperties_AfterCheck(object sender, TreeViewEventArgs e)
		{
			if (_NodesAreBeingCheckedFromCode)
			{
				return;
			}

		    if (e.Node == null)
		    {
		        return;
		    }

		    _NodesAreBeingCheckedFromCode = true;
			// User checks cascade: children follow the node, an unchecked child unchecks its
			// parent, and a checked child checks the parent only once all siblings are checked.
			// The flag keeps these checks made from code from re-entering this handler.
			foreach (TreeNode childNode in e.Node.Nodes)
			{
				childNode.Checked = e.Node.Checked;
			}

			if (e.Node.Parent != null)
			{
			    if (e.Node.Parent.Checked && !e.Node.Checked)
			    {
			        e.Node.Parent.Checked = false;
			    }
			    else if (e.Node.Checked && !e.Node.Parent.Checked)
			    {
			        bool allChecked = true;
			        foreach (TreeNode childNode in e.Node.Parent.Nodes)
			        {
			            allChecked &= childNode.Checked;
			            if (!allChecked)
			            {
			                break;
			            }
			        }

			        if (e.Node.Parent.Checked != allChecked)
			        {
			            e.Node.Parent.Checked = allChecked;
			        }
			    }
			}

			_NodesAreBeingCheckedFromCode = false;
			// Runs after the flag is cleared, and it sets its own text flag so the text update
			// does not re-check nodes.
			MakeCommandLineFromCheckedNodes();
		}

		private void tvProperties_MouseMove(object sender, MouseEventArgs e)
		{
			TreeNode node = tvProperties.GetNodeAt(e.X, e.Y);
			if (node != null && node.Tag != null)
			{
                PropertyEntry prop = node.Tag as PropertyEntry;
                if (prop != null)
                {
                    // The tip is reassigned only when the description differs, so moving over the
                    // same node does not reset it each time.
                    if (prop.Description != toolTips.GetToolTip(tvProperties))
                    {
                        toolTips.SetToolTip(tvProperties, prop.Description);
                    }
                }
                else
                {
			        toolTips.SetToolTip(tvProperties, "");
                }
            }
			else
			{
				toolTips.SetToolTip(tvProperties, "");
			}
		}
	}
}
