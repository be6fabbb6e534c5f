/*
 * Keeps a list of scalar variables at fixed target addresses and shows their values by reading
 * target memory through the debug session's gdb controller. Variables enter through
 * ActivateVariable, either directly or through AddNewVariableFromExpression, which first asks gdb
 * for an expression's address and size. Each list item carries a Variable in its Tag.
 * AttachSession stores the session and starts a half-second timer whose ticks call Refresh, and
 * Refresh re-reads every row through ReadValue, which uses SizeOf for the read length and
 * FormatValue for the text. OnWindowDisablingFromArbitraryThread drops the session and stops the
 * timer on the window's thread.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using GalleRio.GUI;
using ObraVik.Backend.Subsystems.Debugging;

/// <summary>
/// The Live Variables window: variables of known address and scalar type whose values are read from
/// the target's memory, periodically and on Refresh, shown in the type's form (unsigned, signed,
/// hex, floating point). Reads that fail keep the last value.
/// </summary>
public class LiveVariablesControl : IRefreshable
{
    /// <summary>
    /// The data behind one row, kept in the item's Tag. Rows are matched by Address and Type
    /// together, not by name.
    /// </summary>
    internal class Variable
    {
        /// <summary>
        /// MangledName is null for variables added from an expression.
        /// </summary>
        public string Name, MangledName;
        public ulong Address;
        public ScalarVariableType Type;
    }

    /// <summary>
    /// ReadValue writes the value into sub-item 3, so the Value column must stay fourth among the
    /// columns added in the constructor.
    /// </summary>
    internal readonly ListView Variables = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    /// <summary>
    /// Polls every 500 ms. Only AttachSession enables it, and only with a non-null session.
    /// </summary>
    readonly Timer _Timer = new Timer { Interval = 500 };
    DebugSession _Session;
    string _Configuration;

    public LiveVariablesControl()
    {
        q(ToolWindowIcon.Timer);
        Text = "Live Variables";
        Variables.Columns.Add("Name", 160);
        Variables.Columns.Add("Address", 110);
        Variables.Columns.Add("Type", 80);
        Variables.Columns.Add("Value", 160);
        Variables.KeyDown += (s, e) =>
        {
            // Only the Delete key is handled; other keys are left to the list view.
            if (e.KeyCode != Keys.Delete)
                return;
            foreach (ListViewItem item in Variables.SelectedItems)
                Variables.Items.Remove(item);
        };
        // Each tick re-reads all listed variables through Refresh.
        _Timer.Tick += (s, e) => Refresh();
        Controls.Add(Variables);
    }

    public void AttachSession(DebugSession session, string configuration)
    {
        _Session = session;
        _Configuration = configuration;
        // A null session stops polling. Refresh still runs, but ReadValue returns early without a
        // controller, so the last shown values stay.
        _Timer.Enabled = session != null;
        Refresh();
    }

    /// <summary>
    /// Gives the read length for a scalar type. Any other type gives 0, which makes ReadValue skip
    /// the variable.
    /// </summary>
    internal static int SizeOf(ScalarVariableType type)
    {
        switch (type)
        {
            case ScalarVariableType.UInt8: case ScalarVariableType.SInt8: case ScalarVariableType.HexInt8: return 1;
            case ScalarVariableType.UInt16: case ScalarVariableType.SInt16: case ScalarVariableType.HexInt16: return 2;
            case ScalarVariableType.UInt32: case ScalarVariableType.SInt32: case ScalarVariableType.HexInt32: case ScalarVariableType.Float32: return 4;
            case ScalarVariableType.UInt64: case ScalarVariableType.SInt64: case ScalarVariableType.HexInt64: case ScalarVariableType.Float64: return 8;
            default: return 0;
        }
    }

    /// <summary>
    /// A value read from memory (little-endian) in the form its type shows it.
    /// </summary>
    internal static string FormatValue(byte[] data, ScalarVariableType type)
    {
        // data must hold at least SizeOf(type) bytes. BitConverter uses the host's byte order. Hex
        // forms pad to two digits per byte, e.g. bytes {0x2A, 0x00} as HexInt16 give "0x002a".
        switch (type)
        {
            case ScalarVariableType.UInt8: return data[0].ToString(CultureInfo.InvariantCulture);
            // The cast reinterprets the byte as signed, so 0xFF prints as -1.
            case ScalarVariableType.SInt8: return ((sbyte)data[0]).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.HexInt8: return "0x" + data[0].ToString("x2");
            case ScalarVariableType.UInt16: return BitConverter.ToUInt16(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.SInt16: return BitConverter.ToInt16(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.HexInt16: return "0x" + BitConverter.ToUInt16(data, 0).ToString("x4");
            case ScalarVariableType.UInt32: return BitConverter.ToUInt32(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.SInt32: return BitConverter.ToInt32(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.HexInt32: return "0x" + BitConverter.ToUInt32(data, 0).ToString("x8");
            case ScalarVariableType.UInt64: return BitConverter.ToUInt64(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.SInt64: return BitConverter.ToInt64(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.HexInt64: return "0x" + BitConverter.ToUInt64(data, 0).ToString("x16");
            case ScalarVariableType.Float32: return BitConverter.ToSingle(data, 0).ToString(CultureInfo.InvariantCulture);
            case ScalarVariableType.Float64: return BitConverter.ToDouble(data, 0).ToString(CultureInfo.InvariantCulture);
            default: return "";
        }
    }

    /// <summary>
    /// Shows the variable (adding it when it is not listed yet) and selects it.
    /// </summary>
    public void ActivateVariable(string name, string mangledName, ulong address, ScalarVariableType scType)
    {
        ListViewItem item = null;
        // Scans every row; if several match, the last one wins. The same address with a different
        // type gets its own row.
        foreach (ListViewItem existing in Variables.Items)
            if (((Variable)existing.Tag).Address == address && ((Variable)existing.Tag).Type == scType)
                item = existing;

        if (item == null)
        {
            var variable = new Variable { Name = name, MangledName = mangledName, Address = address, Type = scType };
            // The "x8" format pads to at least eight hex digits; a 64-bit address prints longer.
            // The Type column shows the enum member's name.
            item = new ListViewItem(new[] { name, "0x" + address.ToString("x8"), scType.ToString(), "" }) { Tag = variable };
            Variables.Items.Add(item);
            // Reads once right away, so the new row has a value before the next tick.
            ReadValue(item);
        }

        // Clearing first leaves only this row selected, even when it was already listed.
        Variables.SelectedItems.Clear();
        item.Selected = true;
        item.EnsureVisible();
    }

    /// <summary>
    /// Adds a variable named by an expression: gdb gives its address and size (an integer of that size
    /// is shown unsigned).
    /// </summary>
    public void AddNewVariableFromExpression(string expression)
    {
        // Throws instead of returning when there is no session or controller, so callers must
        // catch.
        var gdb = _Session?.GetController();
        if (gdb == null)
            throw new InvalidOperationException("Live variables can be added while a debug session runs");

        // Wrapping the expression in parentheses keeps its operators grouped under & and sizeof.
        string address = gdb.EvaluateExpression("&(" + expression + ")", -1, -1, true);
        string size = gdb.EvaluateExpression("sizeof(" + expression + ")", -1, -1, true);
        int bytes;
        if (address == null || size == null || !int.TryParse(size, out bytes))
            throw new Exception("Cannot find the address of " + expression);

        ScalarVariableType type;
        // Only sizes 1, 2, 4 and 8 are accepted, and they always map to unsigned types. For
        // example, a 4-byte float added this way shows as UInt32.
        switch (bytes)
        {
            case 1: type = ScalarVariableType.UInt8; break;
            case 2: type = ScalarVariableType.UInt16; break;
            case 4: type = ScalarVariableType.UInt32; break;
            case 8: type = ScalarVariableType.UInt64; break;
            default: throw new Exception(expression + " is no scalar variable");
        }

        // gdb prints a pointer as "(int *) 0x601040 <counter>"
        string text = address;
        // Skips everything before the first "0x", then takes hex digits up to the first other
        // character. For example, "(int *) 0x601040 <counter>" yields "601040", which is parsed as
        // 0x601040.
        int hex = text.IndexOf("0x", StringComparison.Ordinal);
        if (hex < 0)
            throw new Exception("Cannot find the address of " + expression);
        text = text.Substring(hex + 2);
        int end = 0;
        while (end < text.Length && Uri.IsHexDigit(text[end]))
            end++;
        // The expression itself becomes the shown name, and no mangled name is known here.
        ActivateVariable(expression, null, ulong.Parse(text.Substring(0, end), NumberStyles.HexNumber), type);
    }

    void ReadValue(ListViewItem item)
    {
        var gdb = _Session?.GetController();
        var variable = (Variable)item.Tag;
        int size = SizeOf(variable.Type);
        // Keeps the old value when there is no controller or the type has no size. It also does so
        // when ReadMemory returns null; status is not checked.
        if (gdb == null || size == 0)
            return;
        uint status;
        var data = gdb.ReadMemory(variable.Address, size, out status);
        if (data != null)
            item.SubItems[3].Text = FormatValue(data, variable.Type);
    }

    public override void Refresh()
    {
        base.Refresh();
        // Reads every row on each call, whether it comes from the timer or from an explicit
        // refresh.
        foreach (ListViewItem item in Variables.Items)
            ReadValue(item);
    }

    public override void OnWindowDisablingFromArbitraryThread()
    {
        // Runs on any thread. The session is cleared directly, while the timer is stopped through
        // BeginInvoke, which needs a created handle.
        _Session = null;
        if (IsHandleCreated)
            BeginInvoke(new MethodInvoker(() => _Timer.Enabled = false));
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed only when managed resources are being released.
        if (disposing)
            _Timer.Dispose();
        base.Dispose(disposing);
    }
}
