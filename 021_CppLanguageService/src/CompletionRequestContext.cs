using System;

/// <summary>
/// What the engine found at a completion position (RawCompletionList.Request, handed on as
/// CompletionSet.Request): the name of the call or construction being completed (Name; for a
/// construction without one, AlternateName names the type), whether the completion follows a
/// member access of an object, whether a variable name is being entered, what the syntax expects
/// there, whether code snippets fit there, and the platform the unit targets.
/// </summary>
[Serializable]
public class CompletionRequestContext
{
	public string Name;
	public string AlternateName;
	public bool ObjectMember;
	public bool EnteringVariableName;
	public oi1 Expected;
	public bool AcceptsSnippets;
	public ConfigType TargetPlatform;

	public bool IsObjectMember()
	{
		return ObjectMember;
	}
}

/// <summary>
/// What the syntax expects at a completion position.
/// </summary>
public enum oi1
{
	Any,
	TypeQualifier,
}
