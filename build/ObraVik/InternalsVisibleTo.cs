// The tests reach the editor's internal classes (FunctionWriter, SignatureTemplate, BracketPairer ...).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ObraVik.Tests")]
