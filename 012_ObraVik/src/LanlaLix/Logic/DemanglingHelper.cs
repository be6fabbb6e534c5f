namespace LanlaLix.Logic
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// Demangles C++ symbol names with the toolchain's c++filt, kept running for the life of the program:
	/// it answers each name written to it with one line. TryGet gives null when c++filt cannot be started.
	/// </summary>
	public class DemanglingHelper
	{
		static DemanglingHelper s_Instance;
		static readonly object s_Lock = new object();
		readonly Process _Filter;

		DemanglingHelper(Process filter)
		{
			_Filter = filter;
		}

		public static DemanglingHelper TryGet()
		{
			lock (s_Lock)
			{
				if (s_Instance != null && !s_Instance._Filter.HasExited)
					return s_Instance;
				try
				{
					var info = new ProcessStartInfo("c++filt")
					{
						UseShellExecute = false,
						RedirectStandardInput = true,
						RedirectStandardOutput = true,
						CreateNoWindow = true,
					};
					s_Instance = new DemanglingHelper(Process.Start(info));
				}
				catch (Exception)
				{
					s_Instance = null;
				}
				return s_Instance;
			}
		}

		/// <summary>
		/// The demangled form of a mangled name; null for a name that is not mangled, or when c++filt
		/// does not answer.
		/// </summary>
		public string DemangleOrDefault(string name)
		{
			if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '\r', '\n' }) >= 0)
				return null;
			lock (s_Lock)
			{
				try
				{
					_Filter.StandardInput.WriteLine(name);
					_Filter.StandardInput.Flush();
					string result = _Filter.StandardOutput.ReadLine();
					return result == name ? null : result;
				}
				catch (Exception)
				{
					return null;
				}
			}
		}
	}
}
