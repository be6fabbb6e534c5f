/*
 * Translates source file paths between the form the debugger reports and local Windows paths.
 * Explicit entries in Directories are tried first, in list order. Failing those, PathStyle and the
 * two base directories select a rule for cygdrive, single-letter-folder, WSL or drive-letter
 * paths. Entries whose RemoteDir is "." or "/" instead set the base directory for relative or
 * absolute remote paths. A compatibility property turns old boolean flags into PathStyle, and
 * DeleteImplicitMappings drops entries not added by the user.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace ObraVikProjectHelpers
{
	public class SourceDirMapping
	{
		public GDBPathStyle PathStyle;
		public string LocalDirForAbsolutePaths;
		public string LocalDirForRelativePaths;
		public List<SourceDirMappingEntry> Directories = new List<SourceDirMappingEntry>();
						
		/// <summary>
		/// Copies the list, so adding or removing entries on the clone leaves this instance alone;
		/// the entries themselves are shared.
		/// </summary>
		public SourceDirMapping Clone()
		{
			SourceDirMapping ret = (SourceDirMapping)MemberwiseClone();
			ret.Directories = new List<SourceDirMappingEntry>(this.Directories);
			return ret;
		}

		/// <summary>
		/// Reads the old MapCygdrive, MapMinGW and ConvertSlashes elements; the getter returns
		/// null, so they are never written back. Cygdrive mapping wins over MinGW, and with neither
		/// set PathStyle is left unchanged. Values that are not valid booleans keep the defaults.
		/// </summary>
		[XmlAnyElement("MapCygdrive")]
		[XmlAnyElement("MapMinGW")]
		[XmlAnyElement("ConvertSlashes")]
		public XmlNode[] V2CompatibilityHelper {				/*	<SourceDirectory PathStyle="Windows15b">$(ProjectDir)/STM32F103</SourceDirectory><MapCygdrive>false</MapCygdrive><MapMinGW>false</MapMinGW><ConvertSlashes>true</ConvertSlashes> */
			get 
			{ 
				return null;
			}					
			set
			{
				if (value == null || value.Length == 0)
					return;

				bool mapCygdrive = false, mapMinGW = false;
				bool convertSlashes = true;
				try
				{
					foreach (XmlNode node in value)
					{
						bool val;
						if (bool.TryParse(node.InnerText, out val))
						{
							if (node.Name == "MapCygdrive")
								mapCygdrive = val;
							else if (node.Name == "MapMinGW")
								mapMinGW = val;
							else if (node.Name == "ConvertSlashes")
								convertSlashes = val;
						}
					}
				}
				catch { }

				if (mapCygdrive)
					PathStyle = GDBPathStyle.CygwinCygdrive;
				else if (mapMinGW)
					PathStyle = (convertSlashes) ? GDBPathStyle.MinGWSingleLetterFolder : GDBPathStyle.MinGWUnixSlash;				
			}
		}

		/// <summary>
		/// Static, so the spaces warning appears at most once per process across all instances.
		/// </summary>
		static bool _WarningShown;
		/** Convert a GDB source path to a local path using current mapping settings
			fileName passed from GDB. */
		public string GDBSourcePathToLocalSourcePath(string fileName, BSPEngine.IVarStringExpander varManager, bool failIfNotFound = false, bool ignoreMappingsFromSourceCache = false)
		{
			if (fileName == null)
				return null;

			// Both base directories start from the fields and may be overridden by "." and "/"
			// entries, with later such entries winning.
			string applyForRelative = LocalDirForRelativePaths;						
			string applyForAbsolute = LocalDirForAbsolutePaths;

			foreach (SourceDirMappingEntry mapping in Directories)
			{
				if (ignoreMappingsFromSourceCache && mapping.Source == SourceDirMappingEntry.MappingSource.SourceCache)
					continue;

				if (mapping.RemoteDir == ".")
					applyForRelative = mapping.LocalDir;
				else if (mapping.RemoteDir == "/")
					applyForAbsolute = mapping.LocalDir;
				else
				{
					string remoteDir = mapping.GetRemoteDirNoTrailingSlash(varManager);

					// The prefix match is case-insensitive and must end at a path separator.
					// Example: with remote /home/u/src and local C:\src, /home/u/src/a/b.c maps to
					// C:\src\a\b.c, while /home/u/srcx/b.c does not match.
					if (fileName.StartsWith(remoteDir, StringComparison.InvariantCultureIgnoreCase))
					{
						if (fileName.Length == remoteDir.Length)
							return mapping.GetLocalDirNoTrailingSlash(varManager);
						else if (fileName[remoteDir.Length] == '/' || fileName[remoteDir.Length] == '\\')
							return mapping.GetLocalDirNoTrailingSlash(varManager) + fileName.Substring(remoteDir.Length).Replace('/', '\\');
					}
				}
			}

			// WSL paths are resolved before the failIfNotFound check: relative names are taken
			// under $(ProjectDir), and absolute ones go through GDBPathConverter.
			if (PathStyle == GDBPathStyle.Win10LXSS)
			{
				if (!fileName.StartsWith("/"))
					return varManager.ExpandString("$(ProjectDir)/" + fileName).Replace('/', '\\');
				else return GDBPathConverter.ConvertGDBPathToWSL(varManager.ExpandString(fileName));
			}

			// From here on the conversions are guesses, which callers can refuse with
			// failIfNotFound.
			if (failIfNotFound)
				return null;						

			if ((PathStyle & GDBPathStyle.flgCygwin) == GDBPathStyle.flgCygwin)
			{
				// Example: /cygdrive/c/work/a.c gives c:\work\a.c; the drive letter sits at index
				// 10, right after the ten-character prefix.
				if (fileName.StartsWith("/cygdrive/", StringComparison.InvariantCultureIgnoreCase) && fileName.Length >= "/cygdrive/c".Length)
					return varManager.ExpandString(fileName[10] + ":" + fileName.Substring(11).Replace('/', '\\'));
				else if (fileName.StartsWith("/usr/lib/") && !string.IsNullOrEmpty(applyForAbsolute) && UnixPathHelpers.NormalizePath(fileName).StartsWith("/usr/lib/"))
				{	/* Cygwin sometimes has problems with /usr/lib/gcc/*, so the debugger uses those other paths. */
					string pathWithoutUSR = fileName.Substring("/usr/lib".Length).TrimStart('/');
					var newPath = (Directory.Exists(Path.Combine(applyForAbsolute, @"usr\lib")))
						? string.Format(@"{0}\usr\lib\{1}", applyForAbsolute, pathWithoutUSR)
						: string.Format(@"{0}\lib\{1}", applyForAbsolute, pathWithoutUSR);
					return varManager.ExpandString(newPath.Replace('/', '\\'));
				}
			}

			// A single-letter first folder is read as a drive: /d/x/y.c becomes d:\x\y.c.
			if ((PathStyle & GDBPathStyle.flgMinGW) == GDBPathStyle.flgMinGW && fileName.Length >= 3 && fileName[0] == '/' && fileName[2] == '/')					
				return string.Format("{0}:{1}", fileName[1], fileName.Substring(2).Replace('/', '\\'));	
			
			if (fileName.Length >= 3 && fileName[1] == ':')
				return fileName.Replace('/', '\\');	/* MinGW, SYSGCC and other Windows native toolchains */

			// Remaining relative paths join the relative base with one backslash, and absolute
			// ones append to the absolute base. With neither base set, only the slashes are
			// flipped.
			if (!string.IsNullOrEmpty(applyForRelative) && !fileName.StartsWith("/"))
				return varManager.ExpandString(applyForRelative).TrimEnd('\\', '/') + "\\" + fileName.Replace('/', '\\');

			if (!string.IsNullOrEmpty(applyForAbsolute) && fileName.StartsWith("/"))
				return varManager.ExpandString(applyForAbsolute).TrimEnd('\\', '/') + fileName.Replace('/', '\\');

			return fileName.Replace('/', '\\');
		}

		/** Convert a local path to a GDB source path. */
		private string DoConvertLocalSourcePathToGDBSourcePath(string fileName, BSPEngine.IVarStringExpander varManager, bool failIfNotFound = false)
		{
			if (fileName == null)
				return null;

			// Reverses the entry mapping with the same separator-boundary rule. A "." entry yields
			// a path relative to the remote side; for example, local C:\src with C:\src\a\b.c
			// gives a/b.c.
			foreach (var mapping in Directories)
			{
				string localDir = mapping.GetLocalDirNoTrailingSlash(varManager);

				if (fileName.StartsWith(localDir, StringComparison.InvariantCultureIgnoreCase))
				{
					if (fileName.Length == localDir.Length)
						return mapping.GetRemoteDirNoTrailingSlash(varManager);
					else if (fileName[localDir.Length] == '/' || fileName[localDir.Length] == '\\')
					{
						if (mapping.RemoteDir == ".")
							return fileName.Substring(localDir.Length + 1).Replace('\\', '/');
						return mapping.GetRemoteDirNoTrailingSlash(varManager) + fileName.Substring(localDir.Length).Replace('\\', '/');						
					}
				}
			}

			if (PathStyle == GDBPathStyle.Win10LXSS)
				return GDBPathConverter.ConvertPathToWSLGDBPath(varManager.ExpandString(fileName));

			if (failIfNotFound)
				return null;			

			// AsIs keeps only the file name and drops all folders.
			if (PathStyle == GDBPathStyle.AsIs)
				return Path.GetFileName(fileName);								
			else if (fileName.Length >= 3 && fileName[1] == ':')	/* It's likely a Windows path */
			{
				switch (PathStyle)
				{
					case GDBPathStyle.CygwinCygdrive:				
						if (!string.IsNullOrEmpty(LocalDirForAbsolutePaths) && Directory.Exists(LocalDirForAbsolutePaths) && (fileName + '\\').StartsWith(LocalDirForAbsolutePaths + '\\', StringComparison.InvariantCultureIgnoreCase))
						{
							string thatBase = fileName.Substring(LocalDirForAbsolutePaths.Length).Replace('\\', '/').TrimStart('/');
							return '/' + thatBase;
						}
						else return "/cygdrive/" + fileName[0] + fileName.Substring(2).Replace('\\', '/');
					case GDBPathStyle.MinGWSingleLetterFolder:
						// For example, C:\w\a.c gives /C/w/a.c.
						return "/" + fileName[0] + fileName.Substring(2).Replace('\\', '/');
				}
			}
			
			if (PathStyle == GDBPathStyle.CygwinUnixSlash || PathStyle == GDBPathStyle.MinGWUnixSlash)
				return fileName.Replace('\\', '/');
						
			return fileName;	/* fallback for CygwinWindowsBackslash and MinGWWindowsBackslash */
		}

		public string LocalSourcePathToGDBSourcePath(string fileName, BSPEngine.IVarStringExpander varManager, bool failIfNotFound = false)
		{
			// Null, returned for null input or for an unmatched path with failIfNotFound, skips
			// the spaces check.
			var ret = DoConvertLocalSourcePathToGDBSourcePath(fileName, varManager, failIfNotFound);
			if (ret == null)
				return null;

			if (ret.Contains(" ") && !_WarningShown)
			{
				_WarningShown = true;
				// Shows a modal message box, so this call blocks until the user dismisses it.
				System.Windows.Forms.MessageBox.Show("Warning: the following source file path contains spaces:\n" + ret + "\nGDB does not support paths with spaces correctly. Some of your breakpoints will not work.", "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
			}

			return ret;
		}

		public void DeleteImplicitMappings()
		{
			if (Directories == null)
				return;

			// Decrementing i after RemoveAt revisits the slot the next entry shifted into, so
			// adjacent implicit entries are all removed.
			for (int i = 0; i < Directories.Count; i++)
			{
				if (Directories[i].Source != SourceDirMappingEntry.MappingSource.User)
				{
					Directories.RemoveAt(i);
					i--;
				}
			}
		}
	}
}
