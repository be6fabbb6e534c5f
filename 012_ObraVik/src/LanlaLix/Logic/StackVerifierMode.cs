/*
 * Choices for the stack verifier mode, held in StackVerifierSettings.Mode.
 */
namespace LanlaLix.Logic
{
	public enum StackVerifierMode
	{
		Auto,
		ExplicitSize,
		ExplicitBaseAndSize,
		Programmatic
	}
}
