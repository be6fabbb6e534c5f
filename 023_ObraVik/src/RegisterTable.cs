using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using BSPEngine;

/// <summary>
/// The table of the Embedded Registers window: one row per peripheral (register set), expanded to
/// its registers and they to their fields. Column 1 holds the row's path ("GPIOA", "GPIOA.ODR",
/// "GPIOA.ODR.PIN0"), column 2 the value in hex as wide as the register, shown in red when it
/// changed since the last refresh.
/// </summary>
public class RegisterTable : DataGridView
{
    internal class Node
    {
        public string Path, Address;
        public HardwareRegister Register;
        public HardwareSubRegister Field;
        public int Depth;
        public bool Expanded;
        public List<Node> Children = new List<Node>();
        public ulong? Value, PreviousValue;
    }

    readonly List<Node> _Roots = new List<Node>();
    readonly List<Node> _Rows = new List<Node>();

    public RegisterTable()
    {
        AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false;
        ReadOnly = true;
        RowHeadersVisible = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Columns.Add("Expand", "");
        Columns.Add("Name", "Name");
        Columns.Add("Value", "Value");
        Columns.Add("Address", "Address");
        Columns[0].Width = 20;
        Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        CellClick += (s, e) =>
        {
            if (e.ColumnIndex == 0 && e.RowIndex >= 0)
                ToggleRow(e.RowIndex);
        };
        CellDoubleClick += (s, e) =>
        {
            if (e.RowIndex >= 0)
                ToggleRow(e.RowIndex);
        };
    }

    public void ShowDefinition(MCUDefinition definition)
    {
        _Roots.Clear();
        int index = 0;
        foreach (var set in definition?.RegisterSets ?? new HardwareRegisterSet[0])
        {
            var root = new Node { Path = set.UserFriendlyName ?? ("Registers " + ++index) };
            foreach (var register in set.Registers ?? new HardwareRegister[0])
            {
                var node = new Node { Path = root.Path + "." + register.Name, Register = register, Address = register.Address, Depth = 1 };
                foreach (var field in register.SubRegisters ?? new HardwareSubRegister[0])
                    node.Children.Add(new Node { Path = node.Path + "." + field.Name, Register = register, Field = field, Depth = 2 });
                root.Children.Add(node);
            }
            _Roots.Add(root);
        }
        RebuildRows();
    }

    /// <summary>
    /// A value as the table shows it: hex with as many digits as the register has nibbles.
    /// </summary>
    public static string FormatValue(ulong? value, int sizeInBits)
    {
        if (!value.HasValue)
            return "?";
        return "0x" + value.Value.ToString("X" + Math.Max(1, (sizeInBits + 3) / 4), CultureInfo.InvariantCulture);
    }

    static ulong? FieldValue(ulong? registerValue, HardwareSubRegister field)
    {
        if (!registerValue.HasValue || field.SizeInBits <= 0)
            return null;
        ulong mask = field.SizeInBits >= 64 ? ulong.MaxValue : (1UL << field.SizeInBits) - 1;
        return (registerValue.Value >> field.FirstBit) & mask;
    }

    public bool IsRowExpanded(int row)
    {
        return row >= 0 && row < _Rows.Count && _Rows[row].Expanded;
    }

    public void ToggleRow(int row)
    {
        if (row < 0 || row >= _Rows.Count || _Rows[row].Children.Count == 0)
            return;
        _Rows[row].Expanded = !_Rows[row].Expanded;
        RebuildRows();
        if (_Rows[row].Expanded)
            RowExpanded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when a row is expanded, so the newly shown registers can be read.
    /// </summary>
    public event EventHandler RowExpanded;

    /// <summary>
    /// The registers whose rows are shown (their values are worth reading).
    /// </summary>
    public IEnumerable<HardwareRegister> VisibleRegisters
    {
        get
        {
            foreach (var node in _Rows)
                if (node.Register != null && node.Field == null)
                    yield return node.Register;
        }
    }

    /// <summary>
    /// Takes new values (null: unreadable); a register whose value differs from the last one is shown
    /// in red, with its fields.
    /// </summary>
    public void SetValues(Func<HardwareRegister, ulong?> read)
    {
        foreach (var root in _Roots)
            foreach (var node in root.Children)
            {
                if (!IsShown(node))
                    continue;
                node.PreviousValue = node.Value;
                node.Value = read(node.Register);
            }
        RebuildRows();
    }

    bool IsShown(Node node)
    {
        return _Rows.Contains(node);
    }

    void RebuildRows()
    {
        _Rows.Clear();
        foreach (var root in _Roots)
        {
            _Rows.Add(root);
            if (!root.Expanded)
                continue;
            foreach (var node in root.Children)
            {
                _Rows.Add(node);
                if (node.Expanded)
                    _Rows.AddRange(node.Children);
            }
        }

        Rows.Clear();
        foreach (var node in _Rows)
        {
            var register = node.Field == null ? node : FindRegisterNode(node);
            string value = "";
            bool changed = false;
            if (node.Register != null)
            {
                ulong? current = node.Field == null ? register.Value : FieldValue(register.Value, node.Field);
                ulong? previous = node.Field == null ? register.PreviousValue : FieldValue(register.PreviousValue, node.Field);
                value = register.Value.HasValue || register.PreviousValue.HasValue ? FormatValue(current, node.Field == null ? node.Register.SizeInBits : node.Field.SizeInBits) : "";
                changed = register.PreviousValue.HasValue && current != previous;
            }
            string glyph = node.Children.Count == 0 ? "" : (node.Expanded ? "-" : "+");
            int row = Rows.Add(glyph, node.Path, value, node.Address ?? "");
            Rows[row].Cells[1].Style.Padding = new Padding(node.Depth * 12, 0, 0, 0);
            Rows[row].Cells[2].Style.ForeColor = changed ? Color.Red : ForeColor;
        }
    }

    Node FindRegisterNode(Node field)
    {
        foreach (var root in _Roots)
            foreach (var node in root.Children)
                if (node.Children.Contains(field))
                    return node;
        return field;
    }
}
