/*
 * Defines Visual Studio menu commands for the package. `SettingsMenuCommand` derives its visible
 * or enabled state from two flags and re-raises execution as `Invoked`. `SelectionMenuCommand`
 * reads the current selection's automation object during status queries and on execution, and
 * leaves the decisions to subclasses. `PairedMenuCommands` joins two `OleMenuCommand`s in the
 * pattern where one command gets or sets a current string through `InValue`/`OutValue` and the
 * other returns the list of choices. `RecentItemsCommand` keeps that list as a most-recent-first
 * history capped at `maxItems`. `CommandGroup` registers a selected-item pair together with a
 * toggle command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

internal class SettingsMenuCommand : MenuCommand, IEnableable
{
    ObraVik.VSPackage.ObraVikPackageCommon mPackage;
    public bool isVisibleOnly;
    public bool useEnabledState;

    bool mAvailable = true;
    /// <summary>
    /// The shown state is `mAvailable &amp;&amp; mConfigEnabled`, e.g. Available true with
    /// ConfigEnabled false gives false. It goes to `Enabled` when `useEnabledState` is set,
    /// otherwise to `Visible`.
    /// </summary>
    public virtual bool Available { get => mAvailable; set { mAvailable = value; if (useEnabledState) Enabled = mAvailable && mConfigEnabled; else Visible = mAvailable && mConfigEnabled; } }

    bool mConfigEnabled = true;
    public virtual bool ConfigEnabled { get => mConfigEnabled; set { mConfigEnabled = value; if (useEnabledState) Enabled = mAvailable && mConfigEnabled; else Visible = mAvailable && mConfigEnabled; } }

    public override bool Enabled { get => base.Enabled; set => base.Enabled = value; }

    /// <summary>
    /// Empty when no command set string is given; otherwise parsed by `new Guid`, which throws on a
    /// malformed string.
    /// </summary>
    public readonly Guid CommandGuid;

    internal event EventHandler Invoked;
    /// <summary>
    /// The command ID pairs the package's command set GUID with the numeric value of `command`.
    /// </summary>
    public SettingsMenuCommand(ObraVik.VSPackage.ObraVikPackageCommon package, WindowEvent command, string menuCommand)
        : base(new EventHandler(ExecuteEvent), new CommandID(PackageGuids.DebugEngineGuidValue, (int)command))
    {
        mPackage = package;
        if (menuCommand == null)
            CommandGuid = Guid.Empty;
        else
            CommandGuid = new Guid(menuCommand);
    }

    /// <summary>
    /// `MenuCommand` passes itself as the sender, so the cast reaches the instance whose `Invoked`
    /// must fire.
    /// </summary>
    private static void ExecuteEvent(object sender, EventArgs e)
    {
        ((SettingsMenuCommand)sender).RaiseInvoked();
    }


    public virtual void RaiseInvoked()
    {
        // Subscribers receive null for both sender and arguments.
        Invoked?.Invoke(null, null);
    }
    public override string ToString()
    {
        string ret = GetType().FullName;
        if (!Enabled) ret += " [disabled]";
        if (!Visible) ret += " [hidden]";
        return ret;
    }
}

internal class SelectionMenuCommand : OleMenuCommand, IEnableable
{
    public readonly Guid CommandGuid;
    protected ObraVik.VSPackage.ObraVikPackageCommon package;
    protected WindowMessage commandIndex;

    bool mAvailable = true;
    /// <summary>
    /// Unlike `SettingsMenuCommand`, only this one flag controls the state.
    /// </summary>
    public bool Available2 { get => mAvailable; set { mAvailable = value; if (usesEnabledState) Enabled = mAvailable; else Visible = mAvailable; } }

    protected bool usesEnabledState = true;
    public SelectionMenuCommand(ObraVik.VSPackage.ObraVikPackageCommon package, WindowMessage command)
        : base(new EventHandler(ExecuteEvent), new CommandID(PackageGuids.DebugEngineGuidValue, (int)command))
    {
        this.package = package;
        commandIndex = command;
        base.BeforeQueryStatus += ObraVik_BeforeQueryStatus;
    }

    public SelectionMenuCommand(ObraVik.VSPackage.ObraVikPackageCommon package, WindowMessage command, string menuCommand)
        : this(package, command)
    {
        if (menuCommand == null)
            CommandGuid = Guid.Empty;
        else
            CommandGuid = new Guid(menuCommand);
    }

    private void ObraVik_BeforeQueryStatus(object sender, EventArgs e)
    {
        // The current `Enabled` goes in by reference so `ComputeVisibility` can change it, and its
        // return value sets `Visible`.
        bool enabled = Enabled;
        object selectedNode = GetCurrentSelection();

        Visible = ComputeVisibility(selectedNode, ref enabled);
        Enabled = enabled;
    }

    /// <summary>
    /// Turns the selection's hierarchy pointer into `IVsHierarchy` and reads `VSHPROPID_ExtObject`,
    /// the automation object for the selected item. No hierarchy, or any exception, gives null.
    /// </summary>
    private object GetCurrentSelection()
    {
        try
        {
            object node = null;
            IntPtr hierarchyPointer, selectionContainer;
            uint itemid;
            Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect multiItemSelect;

            package._SelectionMonitor.GetCurrentSelection(out hierarchyPointer, out itemid, out multiItemSelect, out selectionContainer);
            if (hierarchyPointer != IntPtr.Zero)
            {
                Microsoft.VisualStudio.Shell.Interop.IVsHierarchy selectedHierarchy = Marshal.GetTypedObjectForIUnknown(hierarchyPointer, typeof(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy)) as Microsoft.VisualStudio.Shell.Interop.IVsHierarchy;
                if (selectedHierarchy != null)
                {
                    selectedHierarchy.GetProperty(itemid, (int)Microsoft.VisualStudio.Shell.Interop.__VSHPROPID.VSHPROPID_ExtObject, out node);
                }
            }
            return node;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Exceptions from subclass handlers are logged and not passed back to the shell.
    /// </summary>
    private static void ExecuteEvent(object sender, EventArgs e)
    {
        try
        {
            SelectionMenuCommand cmd = (SelectionMenuCommand)sender;
            cmd.OnSelectedItemChanged(cmd.GetCurrentSelection());
        }
        catch(Exception exc)
        {
            ErrorReporter.LogException(exc);
        }

    }

    public virtual void OnSelectedItemChanged(object node) { }
    public WindowMessage CommandId => commandIndex;
    /// <summary>
    /// By default the command is hidden; subclasses override this to show it.
    /// </summary>
    protected virtual bool ComputeVisibility(object selectedNode, ref bool enabled)
    {
        return false;
    }
}

internal abstract class PairedMenuCommands
{
    protected abstract void OnPrimaryInvoked(object sender, EventArgs e);
    protected abstract void OnSecondaryInvoked(object sender, EventArgs e);
    internal string selectedValue;
    protected ObraVik.VSPackage.ObraVikPackageCommon package;
    protected OleMenuCommand primaryCommand;
    protected OleMenuCommand secondaryCommand;
    public string SelectedValue => selectedValue;
    /// <summary>
    /// Setting this changes both commands together, so the pair never ends up half enabled.
    /// </summary>
    public bool CommandsEnabled { set { primaryCommand.Enabled = value; secondaryCommand.Enabled = value; } }
    /// <summary>
    /// Holds the choices returned by the secondary command, in display order.
    /// </summary>
    internal List<string> history = new List<string>();
    public PairedMenuCommands(ObraVik.VSPackage.ObraVikPackageCommon package, InputCode listmenucommand, InputCode contextmenucommand)
    {
        this.package = package;
        primaryCommand = new OleMenuCommand(new EventHandler(ExecuteRecentCaller), new CommandID(PackageGuids.DebugEngineGuidValue, (int)listmenucommand));
        // The `$` parameter description lets the shell pass a free-form string argument to the
        // primary command.
        primaryCommand.ParametersDescription = "$";
        secondaryCommand = new OleMenuCommand(new EventHandler(ContextMenuCallCaller), new CommandID(PackageGuids.DebugEngineGuidValue, (int)contextmenucommand));
    }

    private void ExecuteRecentCaller(object sender, EventArgs e)
    {
        OnPrimaryInvoked(sender, e);
    }

    private void ContextMenuCallCaller(object sender, EventArgs e)
    {
        OnSecondaryInvoked(sender, e);
    }

    internal void RegisterCommands(OleMenuCommandService menuService)
    {
        menuService.AddCommand(primaryCommand);
        menuService.AddCommand(secondaryCommand);
    }
}

class SelectedItemCommand : PairedMenuCommands
{
    internal event EventHandler Selected;
    internal int selectedIndex = -1;
    public SelectedItemCommand(ObraVik.VSPackage.ObraVikPackageCommon package, InputCode listmenucommand, InputCode contextcommand)
        : base(package, listmenucommand, contextcommand) { }

    /// <summary>
    /// A non-null `InValue` sets the selection and finds its position in the history (-1 if
    /// absent). Otherwise a non-zero `OutValue` asks for the current value, and `Selected` fires
    /// first so handlers can update it before it is marshalled.
    /// </summary>
    protected override void OnPrimaryInvoked(object sender, EventArgs e)
    {
        OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;
        if (eventArgs != null)
        {
            IntPtr vOut = eventArgs.OutValue;
            object vIn = eventArgs.InValue;
            if (vIn != null)
            {
                string newValue = vIn.ToString();
                selectedValue = newValue;
                selectedIndex = history.FindIndex(new Predicate<string>(IsFileCurrent));
            }
            else if (vOut != IntPtr.Zero)
            {
                if (Selected != null) Selected(sender, e);
                Marshal.GetNativeVariantForObject(SelectedValue, vOut);
            }
        }
    }

    protected override void OnSecondaryInvoked(object sender, EventArgs e)
    {
        OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;
        if (eventArgs != null)
        {
            IntPtr vOut = eventArgs.OutValue;

            if (vOut != IntPtr.Zero)
            {
                // The history goes out as a single variant array of strings.
                Marshal.GetNativeVariantForObject(history.ToArray(), vOut);
            }
        }
    }

    bool IsFileCurrent(string filename)
    {
        return selectedValue == filename;
    }
}

class RecentItemsCommand : PairedMenuCommands
{
    public int maxItems = 16;
    public RecentItemsCommand(ObraVik.VSPackage.ObraVikPackageCommon package, InputCode listmenucommand, InputCode contextmenucommand)
        : base(package, listmenucommand, contextmenucommand) { }

    /// <summary>
    /// Selecting a value moves it to the front, e.g. `[a,b,c]` with `c` gives `[c,a,b]`. The list
    /// is then trimmed to `maxItems`, and `OnRecentChanged` runs only when the value actually
    /// changed.
    /// </summary>
    protected override void OnPrimaryInvoked(object sender, EventArgs e)
    {
        OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;
        if (eventArgs != null)
        {
            IntPtr vOut = eventArgs.OutValue;
            object vIn = eventArgs.InValue;
            if (vIn != null)
            {
                string newValue = vIn.ToString();
                bool isCurrentChanged = selectedValue != newValue;
                selectedValue = newValue;
                if (history.Contains(SelectedValue)) history.RemoveAll(IsFileCurrent);
                history.Insert(0, SelectedValue);
                if (history.Count > maxItems) history.RemoveRange(maxItems, history.Count - maxItems);
                if (isCurrentChanged) OnRecentChanged();
            }
            else if (vOut != IntPtr.Zero)
            {
                Marshal.GetNativeVariantForObject(SelectedValue, vOut);
            }
        }
    }

    protected override void OnSecondaryInvoked(object sender, EventArgs e)
    {
        OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;
        if (eventArgs != null)
        {
            IntPtr vOut = eventArgs.OutValue;

            if (vOut != IntPtr.Zero)
            {
                Marshal.GetNativeVariantForObject(history.ToArray(), vOut);
            }
        }
    }

    internal void AddItems(string[] newlist)
    {
        // Walking backwards puts `newlist[0]` at the front. For example, history `[x]` plus
        // `[a,b]` becomes `[b,x]`, then `[a,b,x]`, and any earlier copies of these entries are
        // removed first.
        for(int i = newlist.Length-1;i>=0;i--)
        {
            if (history.Contains(newlist[i])) history.RemoveAll(s => newlist[i] == s);
            history.Insert(0, newlist[i]);
        }

        if (history.Count > maxItems) history.RemoveRange(maxItems, history.Count - maxItems);

        // The newest entry becomes the selection; an empty history leaves the selection as it was.
        if (history.Count > 0)
        {
            var isCurrentChanged = selectedValue != history[0];
            selectedValue = history[0];
            if (isCurrentChanged) OnRecentChanged();
        }
    }

    /// <summary>
    /// Empty hook for subclasses, called only when the selected value changes.
    /// </summary>
    protected virtual void OnRecentChanged()
    {

    }

    bool IsFileCurrent(string filename)
    {
        return filename == SelectedValue;
    }
}
/// <summary>
/// Registers three commands together: the list and context pair of a `SelectedItemCommand`, plus a
/// `SettingsMenuCommand` toggle.
/// </summary>
class CommandGroup
{
    protected SelectedItemCommand listCommand;
    protected SettingsMenuCommand toggleCommand;
    public CommandGroup(ObraVik.VSPackage.ObraVikPackageCommon package, InputCode listmenucommand, InputCode contextcommand, WindowEvent menuitem, string commandset)
    {
        listCommand = new SelectedItemCommand(package, listmenucommand, contextcommand);
        toggleCommand = new SettingsMenuCommand(package, menuitem, commandset);
    }

    internal void RegisterCommands(OleMenuCommandService menuService)
    {
        listCommand.RegisterCommands(menuService);
        menuService.AddCommand(toggleCommand);
    }
}
