/*
 * Holds one pair of remote and local source directories and formats it as "local => remote",
 * optionally padded so the separators of several entries line up.
 */
using System;
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
  public class SourceDirMappingEntry
  {
    public string RemoteDir, LocalDir;

    [XmlIgnore]
    private const string _Separator = " => ";

    [XmlIgnore]
    public int SeparatorStart = -1;

    /// <summary>
    /// Trims trailing slashes and backslashes before expanding variables, so "/home/u/src/" becomes
    /// "/home/u/src". A null or empty value, or a null expander, returns RemoteDir untouched,
    /// slashes included.
    /// </summary>
    public string GetRemoteDirNoTrailingSlash(BSPEngine.IVarStringExpander varMgr)
    {
      if (string.IsNullOrEmpty(RemoteDir) || varMgr == null)
        return RemoteDir;

      return varMgr.ExpandString(RemoteDir.TrimEnd(new char[] { '\\', '/' }));
    }

    /// <summary>
    /// Same rules as the remote version, applied to LocalDir.
    /// </summary>
    public string GetLocalDirNoTrailingSlash(BSPEngine.IVarStringExpander varMgr)
    {
      if (string.IsNullOrEmpty(LocalDir) || varMgr == null)
        return LocalDir;

      return varMgr.ExpandString(LocalDir.TrimEnd(new char[] { '\\', '/' }));
    }

    public enum MappingSource { User, SourceCache, TransferCommand, Toolchain };
    [XmlIgnore]
    public MappingSource Source;

    /// <summary>
    /// Pads LocalDir to SeparatorStart characters so the arrow lands in one column: with
    /// SeparatorStart 10 and LocalDir "C:\src", four spaces are added. A negative SeparatorStart or
    /// a longer LocalDir adds no spaces, and a null LocalDir is replaced by all spaces.
    /// </summary>
    public override string ToString()
    {
      if (SeparatorStart < 0)
        return LocalDir + _Separator + RemoteDir;
      else if (LocalDir == null)
        return new string(' ', SeparatorStart) + _Separator + RemoteDir;
      else
      {
        int additionalSpaces = SeparatorStart - LocalDir.Length;
        if (additionalSpaces <= 0)
          return LocalDir + _Separator + RemoteDir;
        else
          return LocalDir + new string(' ', additionalSpaces) + _Separator + RemoteDir;
      }
    }
  }
}
