using System;

/// <summary>
/// Where the Code Map provider reports the errors of its commands and panes (the language's ReportError).
/// </summary>
public delegate void VGDBExceptionFilter(Exception ex);
