using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio.GUI;
using LanlaLix.Logic;
using ObraVik.Backend.Subsystems.Build;

/// <summary>
/// The Memory Explorer window: how the project's built program uses the device's memories. FLASH
/// holds the allocated sections with contents, RAM the writable ones; each section lists its
/// symbols, largest first.
/// </summary>
public class MemoryExplorerControl : IRefreshable
{
    internal readonly TreeView Tree = new TreeView { Dock = DockStyle.Fill, PathSeparator = "/" };
    readonly Label _Status = new Label { Dock = DockStyle.Top, AutoSize = true, Text = "No embedded project" };
    string _TargetPath;
    readonly Dictionary<string, ulong> _Used = new Dictionary<string, ulong>();

    public MemoryExplorerControl()
    {
        q(ToolWindowIcon.Memory);
        Text = "Memory Explorer";
        Controls.Add(Tree);
        Controls.Add(_Status);
    }

    /// <summary>
    /// Shows the memory use of the program that the project's settings build in the configuration.
    /// </summary>
    public void LoadProject(ObraVik.ObraVikProjectSettings2 settings, string configuration)
    {
        _TargetPath = (settings?.Build as BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath;
        Refresh();
    }

    /// <summary>
    /// Reads the program again (it may have been rebuilt) when the window is opened from its menu.
    /// </summary>
    public override void OnShownViaMenuCommand()
    {
        Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();
        Tree.Nodes.Clear();
        _Used.Clear();
        if (string.IsNullOrEmpty(_TargetPath) || !File.Exists(_TargetPath))
        {
            _Status.Text = string.IsNullOrEmpty(_TargetPath) ? "No embedded project" : _TargetPath + " is not built yet";
            return;
        }

        ElfImage image;
        try
        {
            image = new ElfImage(_TargetPath);
        }
        catch (Exception ex)
        {
            _Status.Text = "Cannot read " + _TargetPath + ": " + ex.Message;
            return;
        }

        const ulong SHF_WRITE = 1, SHF_ALLOC = 2;
        var symbols = image.EnumerateSymbols(ElfSymbols.SymbolCategory.All, false)
            .Where(s => s.Size > 0 && s.Type != ElfDefinitions.SymbolType.Section && s.Type != ElfDefinitions.SymbolType.File)
            .ToList();
        var flash = Tree.Nodes.Add("FLASH", "FLASH");
        var ram = Tree.Nodes.Add("RAM", "RAM");
        for (int index = 0; index < image.SectionHeaders.Length; index++)
        {
            var section = image.SectionHeaders[index];
            var header = section.Header;
            if ((header.Flags & SHF_ALLOC) == 0 || header.Size == 0 || string.IsNullOrEmpty(section.Name))
                continue;
            if (header.Type != ElfDefinitions.SHT_NOBITS)
                AddSection(flash, section, index, symbols);
            if ((header.Flags & SHF_WRITE) != 0)
                AddSection(ram, section, index, symbols);
        }

        foreach (TreeNode memory in Tree.Nodes)
        {
            _Used.TryGetValue(memory.Name, out ulong used);
            memory.Text = memory.Name + " (" + used + " bytes)";
        }
        _Status.Text = _TargetPath;
    }

    void AddSection(TreeNode memory, ElfImage.Section section, int index, List<ElfSymbols.Symbol> symbols)
    {
        _Used.TryGetValue(memory.Name, out ulong used);
        _Used[memory.Name] = used + section.Header.Size;
        var node = memory.Nodes.Add(section.Name, string.Format("{0} (0x{1:x}, {2} bytes)", section.Name, section.Header.Address, section.Header.Size));
        foreach (var symbol in symbols.Where(s => s.SectionIndex == index).OrderByDescending(s => s.Size).ThenBy(s => s.Name))
            node.Nodes.Add(symbol.Name, string.Format("{0} (0x{1:x}, {2} bytes)", symbol.Name, symbol.Address, symbol.Size));
    }

    /// <summary>
    /// The texts of a node's children; path names the node by its names from the memory down, e.g.
    /// "RAM/.bss". Null when there is no such node.
    /// </summary>
    public string[] LookupNode(string path)
    {
        TreeNodeCollection nodes = Tree.Nodes;
        TreeNode node = null;
        foreach (string name in path.Split('/'))
        {
            node = nodes[name];
            if (node == null)
                return null;
            nodes = node.Nodes;
        }
        return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
    }

    /// <summary>
    /// How much of a memory the program uses, e.g. "RAM: 24 bytes used"; null for a memory it does not use.
    /// </summary>
    public string GetMemoryStatistics(string memory)
    {
        ulong used;
        if (!_Used.TryGetValue(memory, out used))
            return null;
        return string.Format("{0}: {1} bytes used", memory, used);
    }
}
