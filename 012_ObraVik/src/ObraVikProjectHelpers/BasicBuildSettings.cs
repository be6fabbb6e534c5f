/*
 * Custom build actions that can be stored in project settings, plus a helper that turns command
 * output into a variable value. CustomActionList is a plain list whose XmlInclude attributes let
 * the serializer store any of the listed action types in it. Each action class supplies a display
 * string through ToString and an IconIndex that chooses its image, and actions of a similar kind,
 * such as the two variable setters, share an index. SetVariableFromCommandAction.ParseOutput is
 * static, so callers can run it on captured output lines without an action instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
  /// <summary>
  /// A new action type must be added to this list, or serializing a list that contains it fails.
  /// </summary>
  [XmlInclude(typeof(CommandLineAction))]
  [XmlInclude(typeof(SourceTransferAction))]
  [XmlInclude(typeof(CreateTarballAction))]
  [XmlInclude(typeof(FileTransferAction))]
  [XmlInclude(typeof(DirectoryTransferAction))]
  [XmlInclude(typeof(SetVariableFromFileAction))]
  [XmlInclude(typeof(SetVariableFromCommandAction))]
  [XmlInclude(typeof(AndroidCommandLineAction))]
  [XmlInclude(typeof(AndroidSourceTransferAction))]
  [XmlInclude(typeof(AndroidFileTransferAction))]
  [XmlInclude(typeof(AndroidDirectoryTransferAction))]
  [Obfuscation(Exclude = true)]
  public class CustomActionList : List<CustomActionBase> { }

  public class NamedCustomActionList
  {
    public CustomActionList List = new CustomActionList();
    public string Name;

    /// <summary>
    /// Uses the explicit Name when it is non-empty; otherwise returns a count summary.
    /// </summary>
    public string GetName()
    {
      if (!string.IsNullOrEmpty(Name))
        return Name;

      return CustomActionListToString(List);
    }

    /// <summary>
    /// Null and empty lists both give "(empty)". One item gives "(1 custom action)", and three give
    /// "(3 custom actions)".
    /// </summary>
    public static string CustomActionListToString(List<CustomActionBase> list)
    {
      string actionListText;
      if (list == null || list.Count == 0)
        actionListText = "(empty)";
      else if (list.Count == 1)
        actionListText = "(1 custom action)";
      else
        actionListText = string.Format("({0} custom actions)", list.Count);

      return actionListText;
    }
  }

  public class SourceTransferAction : CustomActionWithSingleHost
  {
    public string LocalDirectory = "$(ProjectDir)";
    public const string DefaultRemoteDirectoryPrefix = "/tmp/ObraVik/";
    /// <summary>
    /// The default remote path is the prefix followed by the project directory variable in Unix
    /// form.
    /// </summary>
    public const string DefaultRemoteDirectory = DefaultRemoteDirectoryPrefix + "$(ProjectDirUnixStyle)";

    public string RemoteDirectory = DefaultRemoteDirectory;
    public bool TransferNewFilesOnly = true;

    public List<string> FileMasks;
    public List<string> SelectedDirectories;

    public bool IncludeSubdirectories = true;
    public bool DeleteDisappearedFiles;

    public override string ToString() { return string.Format("Transfer files from {0} to {1} on {2}", LocalDirectory, RemoteDirectory, UserFriendlyComputerName); }
    public override int IconIndex { get { return 3; } }
  }

  public class CreateTarballAction : CustomActionWithSingleHost
  {
    public string RemoteDirectory, LocalFile;

    public override int IconIndex { get { return 4; } }

    /// <summary>
    /// Falls back to the words "build computer" when no RemoteHost is set.
    /// </summary>
    public override string ToString()
    {
      string strHost = @"build computer";
      if(RemoteHost != null)
        strHost = RemoteHost.ToString();

      return string.Format("Pack {0} on {1} and save to {2}", RemoteDirectory, strHost, LocalFile);
    }
  }

  public class FileTransferAction : CustomActionBase
  {
    public RemoteHostSettings SourceHost;
    public RemoteHostSettings DestinationHost;

    public string SourceFilePath;
    public string DestinationFilePath;

    public override string ToString()
    {
      return string.Format("Copy file {0} on {1} to {2} on {3}", SourceFilePath, RemoteHostSettings.GetUserFriendlyComputerName(SourceHost), DestinationFilePath,
        RemoteHostSettings.GetUserFriendlyComputerName(DestinationHost));
    }

    /// <summary>
    /// A host counts as local when it is null or not Valid. Both local or both remote gives 6,
    /// remote to local gives 4, and local to remote gives 2.
    /// </summary>
    public override int IconIndex
    {
      get
      {
        bool srcLocal = SourceHost == null || !SourceHost.Valid;
        bool dstLocal = DestinationHost == null || !DestinationHost.Valid;
        if (srcLocal == dstLocal)
          return 6;
        else if (dstLocal)
          return 4;
        else
          return 2;
      }
    }
  }

  public class DirectoryTransferAction : CustomActionBase
  {
    public RemoteHostSettings SourceHost;
    public string SourceDirectoryPath;
    public string DestinationDirectoryPath;

    /// <summary>
    /// The destination is always shown as the local computer, because null is passed as the host.
    /// </summary>
    public override string ToString() { return string.Format("Copy directory {0} on {1} to {2} on {3}", SourceDirectoryPath, RemoteHostSettings.GetUserFriendlyComputerName(SourceHost), DestinationDirectoryPath, RemoteHostSettings.GetUserFriendlyComputerName(null)); }
    public override int IconIndex { get { return 5; } }
  }

  public class SetVariableFromFileAction : CustomActionWithSingleHost
  {
    public string VariableName, FilePath;

    public override string ToString() { return string.Format("Set $({0}) from the contents of {1}", VariableName, FilePath); }
    public override int IconIndex { get { return 8; } }
  }

  public class SetVariableFromCommandAction : CommandLineAction
  {
    public string VariableName, RegularExpression = null;

    public override string ToString() { return string.Format("Set $({0}) from parsing the output of {1}", VariableName, base.ToString()); }
    public override int IconIndex { get { return 8; } }

    /// <summary>
    /// With a null or empty regex, returns the first non-empty trimmed line. Otherwise returns the
    /// first capture group of the first trimmed line that matches: for "version (\d+)" and the line
    /// "  version 12 " it returns "12". Null output or no match gives null.
    /// </summary>
    public static string ParseOutput(string regex, string[] output)
    {
      // The pattern is compiled before output is checked, so an invalid pattern throws
      // ArgumentException even when output is null.
      Regex re = string.IsNullOrEmpty(regex) ? null : new Regex(regex);

      if (output == null)
        return null;

      foreach (string line in output)
      {
        string trimmed = line.Trim();
        // Blank and whitespace-only lines are skipped in both modes.
        if (string.IsNullOrEmpty(trimmed))
          continue;

        if (re == null)
          return trimmed; //Just use the output

        Match m = re.Match(trimmed);
        // A pattern with no capture group still matches here but yields an empty string, since
        // group 1 does not exist.
        if (m.Success)
          return m.Groups[1].ToString();
      }

      return null;
    }
  }
}
