using System;

/// <summary>
/// A failure that ends a brace-matching scan without being worth a log entry
/// (CppParseController leaves it out of the log).
/// </summary>
internal class ds : Exception
{
}
