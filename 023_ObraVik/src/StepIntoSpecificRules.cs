using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// How "step into specific" recognizes the calls of an instruction set in the disassembly of the
/// rest of a function, and how it names them.
/// </summary>
public class StepIntoSpecificRules
{
	/// <summary>A call instruction; LabelFormat's {0} is its address, {1} the whole match, {2}... the groups</summary>
	public class CallInstructionTemplate
	{
		readonly Regex m_regex;
		public readonly string LabelFormat;
		public readonly bool IsCallSite;

		public CallInstructionTemplate(string pattern, string labelFormat, bool isCallSite)
		{
			m_regex = new Regex(pattern);
			LabelFormat = labelFormat;
			IsCallSite = isCallSite;
		}

		public Match Match(string instruction) => m_regex.Match(instruction ?? "");
	}

	public readonly List<CallInstructionTemplate> CallInstructionTemplates = new List<CallInstructionTemplate>();

	/// <summary>The call instructions of the target's processor family (x86 call, ARM bl/blx)</summary>
	public static StepIntoSpecificRules ForArchitecture(NativeEngine.TargetArchitecture architecture)
	{
		var rules = new StepIntoSpecificRules();
		if (architecture == NativeEngine.TargetArchitecture.arm)
			rules.CallInstructionTemplates.Add(new CallInstructionTemplate(@"^\s*blx?\s+(0x[0-9a-f]+)\s*<([^>+]+)[^>]*>", "{3}", true));
		else
			rules.CallInstructionTemplates.Add(new CallInstructionTemplate(@"^\s*call[lq]?\s+(0x[0-9a-f]+)\s*<([^>+]+)[^>]*>", "{3}", true));
		return rules;
	}
}
