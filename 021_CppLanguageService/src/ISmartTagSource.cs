/// <summary>
/// A smart tag of the C/C++ service that follows the text as it is edited: ISmartTagFactory
/// (tags created at a position) and ISmartTagResolver (tags that resolve edits to their span).
/// </summary>
internal interface ISmartTagSource
{
}
