using System.Collections.Generic;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// Converts paths between Windows and a GDB running under the Windows Subsystem for Linux,
	/// which sees drive C: as /mnt/c.
	/// </summary>
	public static class GDBPathConverter
	{
		/// <summary>"/mnt/c/x/y.c" becomes "c:\x\y.c"; other paths only get backslashes.</summary>
		public static string ConvertGDBPathToWSL(string gdbPath)
		{
			if (gdbPath == null)
				return null;
			if (gdbPath.StartsWith("/mnt/") && gdbPath.Length >= 6 && (gdbPath.Length == 6 || gdbPath[6] == '/'))
				return gdbPath[5] + ":" + (gdbPath.Length == 6 ? "\\" : gdbPath.Substring(6).Replace('/', '\\'));
			return gdbPath.Replace('/', '\\');
		}

		/// <summary>"c:\x\y.c" becomes "/mnt/c/x/y.c"; other paths only get forward slashes.</summary>
		public static string ConvertPathToWSLGDBPath(string windowsPath)
		{
			if (windowsPath == null)
				return null;
			if (windowsPath.Length >= 2 && windowsPath[1] == ':')
				return "/mnt/" + char.ToLowerInvariant(windowsPath[0]) + "/" + windowsPath.Substring(2).Replace('\\', '/').TrimStart('/');
			return windowsPath.Replace('\\', '/');
		}
	}

	public static class UnixPathHelpers
	{
		/// <summary>
		/// Removes "." components, empty components and the directories that ".." components
		/// cancel, so "/usr/lib/../lib/./gcc//x" becomes "/usr/lib/gcc/x".
		/// </summary>
		public static string NormalizePath(string path)
		{
			List<string> parts = new List<string>();
			foreach (string part in path.Split('/'))
			{
				if (part == "" || part == ".")
					continue;
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
					parts.RemoveAt(parts.Count - 1);
				else if (part != ".." || !path.StartsWith("/"))
					parts.Add(part);
			}
			string result = string.Join("/", parts);
			return path.StartsWith("/") ? "/" + result : result;
		}
	}
}
