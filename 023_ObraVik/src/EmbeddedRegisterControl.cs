using System;
using System.Globalization;
using System.Windows.Forms;
using BSPEngine;
using GalleRio.GUI;
using ObraVik.Add_In;

/// <summary>
/// The Embedded Registers window: the peripheral registers of the session's device (its MCU
/// definition file) with their values, read through gdb when the target stops, on Refresh and, with
/// auto refresh, every second.
/// </summary>
public class EmbeddedRegisterControl : IRefreshable
{
    readonly RegisterTable _Table = new RegisterTable { Dock = DockStyle.Fill };
    readonly Label _Status = new Label { Dock = DockStyle.Top, Text = "No debug session", AutoSize = true };
    readonly Timer _AutoRefresh = new Timer { Interval = 1000 };
    Func<string, string> _Evaluate;
    DebugSession _Session;

    public EmbeddedRegisterControl()
    {
        q(ToolWindowIcon.Embedded);
        Text = "Hardware Registers";
        _Table.RowExpanded += (s, e) => Refresh();
        _AutoRefresh.Tick += (s, e) => Refresh();
        Controls.Add(_Table);
        Controls.Add(_Status);
    }

    public RegisterTable Table => _Table;

    public bool IsRowExpanded(int row) => _Table.IsRowExpanded(row);

    public bool AutoRefreshValues
    {
        get { return _AutoRefresh.Enabled; }
        set { _AutoRefresh.Enabled = value; }
    }

    /// <summary>
    /// Shows the registers of the device the session debugs (the MCU definition of its embedded
    /// settings).
    /// </summary>
    public void AttachSession(DebugSession session)
    {
        _Session = session;
        string file = (session?.GetLaunchOptions()?.QuickDebugPreset?.Settings as EmbeddedQuickDebugSettings)?.MCUDefinitionFile;
        var gdb = session?.GetController();
        if (gdb == null || string.IsNullOrEmpty(file))
        {
            _Status.Text = "The session names no device register definition";
            ShowRegisters(null, null);
            return;
        }

        var types = new LoadedMCUDefinition.TypeSizeHelper();
        types.RememberType("unsigned short", 2);
        types.RememberType("unsigned int", 4);
        types.RememberType("unsigned long long", 8);
        ShowRegisters(new LoadedMCUDefinition(file, types).MCU, expression => gdb.EvaluateExpression(expression, -1, -1, true));
        gdb.AddStopHandler((process, args) => BeginInvoke(new MethodInvoker(() =>
        {
            if (_Session == session)
                Refresh();
        })));
        _Status.Text = file;
    }

    /// <summary>
    /// Shows a register definition whose values come from evaluating each register's GDB expression.
    /// </summary>
    internal void ShowRegisters(MCUDefinition definition, Func<string, string> evaluate)
    {
        _Evaluate = evaluate;
        _Table.ShowDefinition(definition);
        Refresh();
    }

    /// <summary>
    /// gdb prints numbers in decimal or hex, chars with their character after them ("5 '\005'").
    /// </summary>
    internal static ulong? ParseValue(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        string number = text.Split(' ')[0];
        ulong value;
        if (number.StartsWith("0x") && ulong.TryParse(number.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            return value;
        if (ulong.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return value;
        long signed;
        if (long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out signed))
            return (ulong)signed;
        return null;
    }

    public override void Refresh()
    {
        base.Refresh();
        var evaluate = _Evaluate;
        if (evaluate != null)
            _Table.SetValues(register => ParseValue(evaluate(register.GDBExpression)));
    }

    public override void OnWindowDisablingFromArbitraryThread()
    {
        _Session = null;
        _Evaluate = null;
        if (IsHandleCreated)
            BeginInvoke(new MethodInvoker(() => _AutoRefresh.Enabled = false));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _AutoRefresh.Dispose();
        base.Dispose(disposing);
    }
}
