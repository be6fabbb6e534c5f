/// <summary>
/// Values are contiguous from 0, so they can be used as indexes.
/// </summary>
public enum ChoiceKind
{
    Choice1 = 0,
    Choice2 = 1,
    Choice3 = 2,
    Choice4 = 3,
    Choice5 = 4,
    Choice6 = 5,
}
