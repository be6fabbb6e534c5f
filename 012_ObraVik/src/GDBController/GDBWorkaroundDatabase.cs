using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using DebuggerTypes;
using DebuggerModules;
using LanlaLix;

namespace GDBController
{
	/// <summary>
	/// One set of reply patterns for a single debugger kind; it is XML-serialized to and from
	/// *.gdbworkaround files, so public field names are part of the file format.
	/// </summary>
	public class GDBWorkaroundDatabase
	{
		/// <summary>
		/// The default only matches version strings that start with "7.".
		/// </summary>
		public RegexWrapper VersionRegex = new RegexWrapper(@"^7\.");
		
		public bool IsLLDB = false;

		//add strict descriptions of all known workpatterns here
		public wFindSymbolByAddr FindSymbolByAddr = new wFindSymbolByAddr();
		public wGetSymbolAddr GetSymbolAddr = new wGetSymbolAddr();
		public wFindLineByAddr FindLineByAddr = new wFindLineByAddr();
		public wGetLineAddr GetLineAddr = new wGetLineAddr();
		public wListModules ListModules = new wListModules();
		public wGetFrameInfo GetFrameInfo = new wGetFrameInfo();
		public wInfoSignals InfoSignals = new wInfoSignals();
		public wCreateCatchpoint CreateCatchpoint = new wCreateCatchpoint();
		public wResolveTypedef ResolveTypedef = new wResolveTypedef();
		public wCompareSections CompareSections = new wCompareSections();

		/// <summary>
		/// Helper method for checking the reply from GDB for specific patterns. 
		/// </summary>
		/// <typeparam name="_ReplyClass">Type of the reply pattern, such as wFindSymbolByAddr.fsbaReplyTemplate</typeparam>
		/// <param name="reply">Reply received from GDB</param>
		/// <param name="templates">List of all known reply templates</param>
		/// <param name="matchingTemplate">(OUT) Set to the template that matched the reply</param>
		/// <returns>The successful match, or null if no template matches</returns>
		static Match FindMatchingReplyTemplate<_ReplyClass>(string reply, IEnumerable<_ReplyClass> templates, out _ReplyClass matchingTemplate) where _ReplyClass : ReplyTemplate
		{
			// If nothing matches, or any regex throws, the out template stays null and so does the
			// result.
			matchingTemplate = default(_ReplyClass);
			try
			{
				// Templates are tried in list order and the first one that matches wins, so more
				// specific patterns must come before general ones.
				foreach (var template in templates)
				{
					var m = template.RegularExpression.Match(reply);
					if (m.Success)
					{
						matchingTemplate = template;
						return m;
					}
				}
				return null;
			}
			catch(Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Parse an integer address such as "0x40be00" or "4242". Anything after the first space is ignored.
		/// </summary>
		/// <param name="str"></param>
		/// <param name="addr"></param>
		/// <returns></returns>
		public static bool ParseAddr(string str, out ulong addr)
		{
			if(str == null)
			{
				addr = 0;
				return false;
			}
			
			// Everything from the first space on is dropped, e.g. "0x400000 <_start>" becomes
			// "0x400000".
			int UselessSpaceIndex = str.IndexOf(' ');
			if(UselessSpaceIndex != -1)
				str = str.Substring(0, UselessSpaceIndex);
			
			// Only a lowercase "0x" prefix selects hex; anything else goes to decimal parsing, so
			// "0X10" fails.
			if(str.StartsWith("0x"))
				return ulong.TryParse(str.Substring(0x2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out addr);
			return ulong.TryParse(str, out addr);
		}

		/// <summary>
		/// Load a GDB workaround database. Automatically looks for a database that matches the specified GDB version string.
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="gdbVersion">Version information of the debugger</param>
		/// <returns></returns>
		public static GDBWorkaroundDatabase Load(string directory, GDBVersionInfo gdbVersion)
		{
			XmlSerializer loader = new XmlSerializer(typeof(GDBWorkaroundDatabase));
			try
			{
				// The first file in the directory whose VersionRegex matches the version string
				// and whose IsLLDB flag agrees is used; unreadable or malformed files are skipped.
				if(Directory.Exists(directory))
					foreach(string file in Directory.GetFiles(directory, "*.gdbworkaround"))
					{
						try
						{
							using (FileStream tfs = File.OpenRead(file))
							{
								GDBWorkaroundDatabase candidate = (GDBWorkaroundDatabase)loader.Deserialize(tfs);
								if (!candidate.VersionRegex.Match(gdbVersion.VersionString).Success)
									continue;
								if (candidate.IsLLDB != gdbVersion.IsLLDB)
									continue;
								return candidate;
							}
						}
						catch (Exception)
						{
						}
					}
			}
			catch
			{
			}

			try
			{
				// When no file on disk fits, the embedded database for LLDB or GDB is used
				// instead.
				Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(gdbVersion.IsLLDB ? "GDBController.WorkaroundDatabase.lldb.gdbworkaround" : "GDBController.WorkaroundDatabase.default.gdbworkaround");
				if (s != null)
					return (GDBWorkaroundDatabase)loader.Deserialize(s);
			}
			catch
			{
			}

			// As a last resort, an empty database with only the field defaults is returned.
			return new GDBWorkaroundDatabase();
		}



		public class RegexWrapper
		{
			public RegexWrapper()
			{
			}

			public RegexWrapper(string s)
			{
				RegexString = s;
			}

			[XmlIgnore]
			Regex Regex;

			/// <summary>
			/// Only the pattern text is serialized; setting it compiles the Regex, so a bad pattern
			/// throws while loading.
			/// </summary>
			public string RegexString
			{
				get
				{
					if(Regex == null)
						return null;
					return Regex.ToString();

				}
				set
				{
					if (value == null)
						Regex = null;
					else
						Regex = new Regex(value);
				}
			}

			public Match Match(string s)
			{
				// Throws if RegexString was never set or was set to null.
				return Regex.Match(s);
			}
		}



		public class ReplyTemplate
		{
			public RegexWrapper RegularExpression;
		}

		public class wFindSymbolByAddr
		{
			public class fsbaSuccessfulReplyTemplate : ReplyTemplate
			{
				//Potential patterns
				//Reply	"ConsolePlus + 80 <ConsolePlus>\n"
				//Reply	"0x400000 <_start>\n"	(Answer to "info symbol $pc - 10")
				//Reply	"pc - 10 in section .text of /home/user/project/app.i would not be able to access memory at 0x40be00.\n"	(Answer to "info symbol $pc - 10")	Does not seem to return the original address

				public int idxSymbolName;	//Index of group containing symbol name (for example, "ConsolePlus"). Not set or -1 if no group is present
				/// <summary>
				/// Used only when idxOffset is not above 0; the offset is then origAddr minus this
				/// address.
				/// </summary>
				public int idxSymbolAddr;	//Index of group containing symbol address (for example, "0x400000"). Not set or -1 if no group is present
				public int idxOffset;		//Index of group containing numeric offset of the address from the symbol start (for example, 80). Not set or -1 if no group is present
			};

			public List<fsbaSuccessfulReplyTemplate> SuccessfulReplies = new List<fsbaSuccessfulReplyTemplate>();

			public string CommandFormat;

			/**
				* Parse a reply from GDB to the "info symbol (ADDR)" command
				* \returns null if the method fails
				* \param origAddr Address which has been passed to the GDB command
				* \param offset (OUT) Offset of origAddr from the function start
				*/
			public string Parse(ulong origAddr, string reply, out ulong offset)
			{
				fsbaSuccessfulReplyTemplate t;
				var m = FindMatchingReplyTemplate<fsbaSuccessfulReplyTemplate>(reply, SuccessfulReplies, out t);
				if (m == null)
				{
					offset = 0;
					return null;
				}

				// Group 0 is the whole match, so only indices above 0 count as set; a failed parse
				// leaves the offset at 0.
				if (t.idxOffset > 0)	//Probably relative offset - try parsing...
					ParseAddr(m.Groups[t.idxOffset].ToString(), out offset);
				else if (t.idxSymbolAddr > 0)
				{
					ulong addr;
					ParseAddr(m.Groups[t.idxSymbolAddr].ToString(), out addr);
					// ulong subtraction; if the symbol address is above origAddr this wraps round
					// to a very large value.
					offset = origAddr - addr;
				}
				else
					offset = 0;

				// The symbol name group is read whatever its index, so a template must always set
				// idxSymbolName.
				return m.Groups[t.idxSymbolName].ToString();
			}
		}

		public class wGetSymbolAddr
		{
			public class gsaSuccessfulReplyTemplate : ReplyTemplate
			{
				//Potential patterns:

				//Reply	"Symbol \"ConsolePlus\" is a function at address 0x400810.\n"	//Answer to "info address ConsolePlus"
				//Reply	"Symbol \"Console::Plus\" is a function at address 0x400810.\n"	//Answer to "info address Console::Plus"
				//Reply	"Symbol \"EwChar\" is a typedef, given name \"wchar_t\"."	//Answer to "info address wchar_t"

				public int idxAddress;
			}

			public List<gsaSuccessfulReplyTemplate> SuccessfulReplies = new List<gsaSuccessfulReplyTemplate>();

			public string CommandFormat;

			/**
				* Parse a reply from GDB to the "info address (SYMBOL)" command
				* Returns true if the method succeeds
				* \param reply Reply from GDB
				* \param result (OUT) Address of the symbol
				*/
			public bool Parse(string reply, out ulong result)
			{
				gsaSuccessfulReplyTemplate t;
				var m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out t);
				if (m == null)
				{
					result = 0;
					return false;
				}

				return ParseAddr(m.Groups[t.idxAddress].ToString(), out result);
			}
		}

		public class wFindLineByAddr
		{
			public class flbaSuccessfulReplyTemplate : ReplyTemplate
			{
				//Potential patterns
				//Reply	"Line 129 of \"/home/user/project/common/consolelib/console.cpp\" starts at address 0x401b80 <Init()+80> and ends at 0x401b8b <Init()+91>.\n"	//Reply to "info line *0x401b80"

				public int idxFile;
				public int idxLine;
			}

			public List<flbaSuccessfulReplyTemplate> SuccessfulReplies = new List<flbaSuccessfulReplyTemplate>();

			public string CommandFormat;

			/**
				* Parse reply from GDB to "info line" with a Pc address. On success, populates "file" and "line"
				* Returns true if the method succeeds
				* \param reply	Reply from GDB
				* \param file	(OUT) Set to full file path on success
				* \param line	(OUT) Set to line number on success
				*/
			public bool Parse(string reply, out string file, out int line)
			{
				flbaSuccessfulReplyTemplate t;
				var m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out t);
				if (m == null)
				{
					file = null;
					line = 0;
					return false;
				}

				file = m.Groups[t.idxFile].ToString();
				// The file is set even when the line number then fails to parse and false is
				// returned.
				return int.TryParse(m.Groups[t.idxLine].ToString(), out line);
			}
		}

		public class wGetLineAddr
		{
			public class glaSuccessfulReplyTemplate : ReplyTemplate
			{
				//Potential patterns:
				//	Reply	"Line 129 of \"/home/user/project/common/consolelib/console.cpp\" starts at address 0x401b80 <Init()+80> and ends at 0x401b8b <Init()+91>.\n"	//Reply to "info line *0x401b80" (need both addresses)
				//	Reply	"Line 24 of \"/home/user/project/common/consolelib/console.cpp\" starts at address 0x401b28 <Console::PlusL(char**)> and ends at 0x401b4b <Console::PlusL(char**)+35>."

				public int idxAddress;
				public int idxEndAddress;	//may be -1 if not specified
			}

			public List<glaSuccessfulReplyTemplate> SuccessfulReplies = new List<glaSuccessfulReplyTemplate>();

			public string CommandFormat;

			/**
				* Parse a reply from GDB to "info line <address|file:line>" command and populate lineStart/lineEnd
				* Returns true if the method succeeds
				* \param reply	Reply from GDB
				* \param lineStart (OUT) Set to line start address on success
				* \param lineEnd	(OUT) Set to first address after the line on success
				*/
			public bool Parse(string reply, out ulong lineStart, out ulong lineEnd)
			{
				glaSuccessfulReplyTemplate t;
				var m = FindMatchingReplyTemplate(reply, SuccessfulReplies, out t);
				// Both outputs start at 0, so an index that is not set leaves its address at 0
				// while the result is still true.
				lineStart = lineEnd = 0;
				if (m == null)
					return false;

				// Indices of 0 or below skip the group, so only a real capture group is read.
				if (t.idxAddress > 0)
					if (!ParseAddr(m.Groups[t.idxAddress].ToString(), out lineStart))
						return false;

				if (t.idxEndAddress > 0)
					if (!ParseAddr(m.Groups[t.idxEndAddress].ToString(), out lineEnd))
						return false;

				return true;
			}
		}


		public class wListModules
		{
			public class wlmSuccessfulReplyTemplate : ReplyTemplate
			{
				//Potential patterns
				//Reply	"All defined object files:\nFrom 0x0 To 0x401600:\n    /home/user/project/app.i\n    /home/user/project/common/consolelib/console.cpp\n    <artificial>\n    <built-in>\n    main\n"	//Reply to "info sources" for an ELF without debug information
				//Reply	"All defined object files:\nFrom 0x0 To 0x401600:\n    /sdk/ndk-bundle/sysroot/usr/include/sys/cdefs.h\nFrom 0xfffffffff7ffd000 To 0xfffffffff7ffed00:\n    </home/user/project/debug/tmp/resulting.i>\n"	//Reply to "info sources" for an ELF with debug information and opened remote Android debug session
				
				public RegexWrapper InfoLineRegex;	//must have at least 2 groups (module start address and full path) and possibly 3 (module end address). Set idxEnd to -1 if the module end address is not listed explicitly

				public int idxStart;
				public int idxEnd;

				public int idxSymbolFlag;		//(optional) group number used to indicate if the file contains debug symbols (at least when listing full file paths), set it to -1 when idxSymbolFlag is not used by the pattern
				public RegexWrapper SymbolFlagMeansYes;				//Regular expression that must match in order to mark module as contiaining debug symbols (ignored if idxSymbolFlag is -1)

				public int idxFullPath;			//Full path to the module (must always be set)
			}

			public string ListCommand;
			public List<wlmSuccessfulReplyTemplate> SuccessfulReplies = new List<wlmSuccessfulReplyTemplate>();

			public List<ModuleInfo> Parse(string[] reply)
			{
				// The first reply line picks the template; every later line is then parsed one at
				// a time with that template's InfoLineRegex.
				if (reply.Length < 1)
					return null;

				wlmSuccessfulReplyTemplate st;
				var m = FindMatchingReplyTemplate(reply[0], SuccessfulReplies, out st);
				if (m == null)
					return null;

				List<ModuleInfo> RetVal = new List<ModuleInfo>();

				for (int i = 1; i < reply.Length; i++)
				{
					m = st.InfoLineRegex.Match(reply[i]);
					if (!m.Success)
						continue;

					ModuleInfo module = new ModuleInfo();
					// Lines whose start or end address will not parse are dropped, but the rest of
					// the list still goes on.
					if (st.idxStart != -1 && !ParseAddr(m.Groups[st.idxStart].ToString(), out module.StartAddress))
						continue;
					if (st.idxEnd != -1)
					{
						ulong endAddress;
						if (!ParseAddr(m.Groups[st.idxEnd].ToString(), out endAddress))
							continue;
						// The size is end minus start, e.g. from 0x0 to 0x401600 gives 0x401600;
						// an end below the start wraps round.
						module.Size = endAddress - module.StartAddress;
					}
					if(st.idxSymbolFlag != -1)
						module.HasSymbols = st.SymbolFlagMeansYes.Match(m.Groups[st.idxSymbolFlag].ToString()).Success;
					module.FullPath = m.Groups[st.idxFullPath].ToString();

					// Both separators are checked, so both Windows and Unix paths give a bare file
					// name.
					int lastDirectorySeparator = module.FullPath.LastIndexOfAny(new char[] { '\\','/' });
					if (lastDirectorySeparator == -1)
						module.FileName = module.FullPath;
					else
						module.FileName = module.FullPath.Substring(lastDirectorySeparator + 1);

					RetVal.Add(module);
				}

				return RetVal;
			}
		}

		/// <summary>
		/// Each regex is tried on every line and reads its address from group 1; a regex left null
		/// is skipped, and a later matching line overwrites an earlier value.
		/// </summary>
		public class wGetFrameInfo	//Get information on the current frame: frame base, address being serviced (normally, the caller location), address of arguments, address of locals
		{
			public string CommandTemplate;	//Command to execute to get the information, such as "info frame"

			public RegexWrapper FrameBaseRegex;
			public RegexWrapper CallerLocationRegex;
			public RegexWrapper ArgListRegex;
			public RegexWrapper LocalsRegex;
			public RegexWrapper PreviousFrameRegex;
			public RegexWrapper PcRegex;

			public FrameInfo Parse(IEnumerable<string> reply)
			{
				if (reply == null)
					return null;

				FrameInfo RetVal = new FrameInfo();

				foreach(var line in reply)
				{
					var match = FrameBaseRegex?.Match(line);
					if (match?.Success == true)
						ParseAddr(match.Groups[1].ToString(), out RetVal.FrameBase);

					match = CallerLocationRegex?.Match(line);
					if (match?.Success == true)
						ParseAddr(match.Groups[1].ToString(), out RetVal.AddrBeingServiced);

					match = ArgListRegex?.Match(line);
					if (match?.Success == true)
						ParseAddr(match.Groups[1].ToString(), out RetVal.AddrOfArgs);

					match = LocalsRegex?.Match(line);
					if (match?.Success == true)
						ParseAddr(match.Groups[1].ToString(), out RetVal.AddrOfLocals);

					match = PreviousFrameRegex?.Match(line);
					if (match?.Success == true)
						ParseAddr(match.Groups[1].ToString(), out RetVal.CallerFrameSP);

					match = PcRegex?.Match(line);
					if (match?.Success == true)
						ParseAddr(match.Groups[1].ToString(), out RetVal.PcBeingServiced);
				}

				// A frame base of 0 counts as failure, whether it was not found or did not parse.
				if (RetVal.FrameBase == 0)
					return null;

				return RetVal;
			}
		}

		public class wInfoSignals
		{
			public class wisSignalLineTemplate : ReplyTemplate	//must have RegularExpression and (optionally) all group indices that are not set to -1
			{
				public int idxSignalName;			//Set to group number containing the signal name. Defaults to 0
				public int idxStop;					//Set to group number indicating whether LLDB will stop execution. Set to -1 if this info is not available
				public int idxPrint;				//Set to group number indicating whether LLDB will print the info. Set to -1 if this info is not available
				public int idxPass;					//Set to group number indicating whether LLDB will pass the signal to the inferior. Set to -1 if this info is not available
				public int idxDescription;			//Set to group number containing the signal description. Set to -1 if this info is not available

				public string ValueForYes;	//Value showing that the flag is on
				public string ValueForNo;	//Value showing that the flag is off


				//Potential patterns:
				//	"SIGHUP        Yes         Yes         Yes         Hangup\n","SIGINT        Yes         Yes         Yes         Interrupt\n","SIGQUIT       Yes         Yes         Yes         Quit\n","SIGILL        Yes         Yes         Yes         Illegal\n","SIGTRAP       Yes         Yes         Yes         Trace/BPT trap\n","SIGABRT       Yes         Yes         Yes         Abort/IOT trap\n","SIGEMT        Yes         Yes         Yes         EMT trap\n","SIGFPE        Yes         Yes         Yes         Floating point exception\n","SIGKILL       Yes         Yes         Yes         Killed\n","SIGBUS        Yes         Yes         Yes         Bus error\n","SIGSEGV       Yes         Yes         Yes         Segmentation fault\n","SIGSYS        Yes         Yes         Yes         Bad system call\n","SIGPIPE       Yes         Yes         Yes         Broken pipe\n","SIGALRM       Yes         Yes         Yes         Alarm clock\n","SIGTERM       Yes         Yes         Yes         Terminated\n","SIGURG        Yes         Yes         Yes         Urgent I/O condition\n","SIGSTOP       Yes         Yes         Yes         Stopped (signal)\n","SIGTSTP       Yes         Yes         Yes         Stopped (user)\n","SIGCONT       Yes         Yes         Yes         Continued\n","SIGCHLD       Yes         Yes         Yes         Child status changed\n","SIGTTIN       Yes         Yes         Yes         Stopped (tty input)\n","SIGTTOU       Yes         Yes         Yes         Stopped (tty output)\n","SIGIO         Yes         Yes         Yes         I/O possible\n","SIGXCPU       Yes         Yes         Yes         CPU time limit exceeded\n","SIGXFSZ       Yes         Yes         Yes         File size limit exceeded\n","SIGVTALRM     Yes         Yes         Yes         Virtual timer expired\n","SIGPROF       Yes         Yes         Yes         Profiling timer expired\n","SIGWINCH      Yes         Yes         Yes         Window size changed\n","SIGINFO       Yes         Yes         Yes         Information request\n","SIGUSR1       Yes         Yes         Yes         User defined signal 1\n","SIGUSR2       Yes         Yes         Yes         User defined signal 2\n"
			}

			public List<wisSignalLineTemplate> SuccessfulReplies = new List<wisSignalLineTemplate>();

			public string ListCommand;		//info signals

			public DebuggerTypes.SignalInfo[] Parse(IEnumerable<string> reply)
			{
				List<DebuggerTypes.SignalInfo> RetVal = new List<SignalInfo>();

				// Every template is tried on every line, so a line that matches several templates
				// adds one entry for each.
				foreach (var line in reply)
					foreach(var template in SuccessfulReplies)
					{
						var m = template.RegularExpression.Match(line);
						if (!m.Success)
							continue;

						SignalInfo info = new SignalInfo();

						if (template.idxSignalName != -1)
							info.Name = m.Groups[template.idxSignalName].ToString();

						// A flag is on only when the group text is exactly ValueForYes; any other
						// text, ValueForNo included, gives false.
						if (template.idxStop != -1)
							info.Stop = m.Groups[template.idxStop].ToString() == template.ValueForYes;

						if (template.idxPrint != -1)
							info.Print = m.Groups[template.idxPrint].ToString() == template.ValueForYes;

						if (template.idxPass != -1)
							info.Pass = m.Groups[template.idxPass].ToString() == template.ValueForYes;

						if (template.idxDescription != -1)
							info.Description = m.Groups[template.idxDescription].ToString();

						RetVal.Add(info);
					}

				return RetVal.ToArray();
			}
		}

		public class wCreateCatchpoint
		{
			public string Command;	//Full command used to create the catchpoint. "{0}" will be replaced by the catchpoint name. May be multi-line string
			public RegexWrapper ReplyTemplate;	//Used to parse the reply from GDB. May be multiple-line. Must have one group that can be extracted using System.Int32.TryParse()
			public int idxCatchpointNumber;
		}

		public class wResolveTypedef
		{
			public string Command;
			public RegexWrapper ReplyTemplate;
			public int idxResultGroupNumber;
		}

		public class wCompareSections
		{
			public string Command;			//Command to run which outputs full paths of sections that differ between our version of the file and the version on the target
			public RegexWrapper SectionLineRegex;	//Regular expression for the reply to the command to parse. Capture groups by index are: name of the section; status reply (must equal MatchStatus for matching sections). Use non-capturing groups for the rest
			public int idxSectionName;				//Index of the capture group for the name of the section
			public int idxStatus;					//Index of the capture group containint the file hash status
			public string MatchStatus;				//Verbal value for the capture group at idxStatus that indicates that the item has matched
			public string MismatchStatus;			//Verbal value for the capture group at idxStatus that indicates that the item has does not match
		}
	}
}
