using System.Text.RegularExpressions;

namespace ObraVik.DebugEngines.Universal
{
    /// <summary>
    /// The regular expressions a GDB session uses to recognize the debugger version and disassembly output.
    /// </summary>
    public class GDBSessionProfile
    {
        public Regex GDBVersionRegex;
        public Regex RedHatGDBVersionRegex;
        public Regex LLDBVersionRegex;
        public Regex GDBDisassemblyLine;
        public Regex LLDBDisassemblyLine;
        public Regex LLDBDisassemblySymbol;
    }
}
