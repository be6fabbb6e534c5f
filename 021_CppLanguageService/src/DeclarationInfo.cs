/*
 * Describes a declaration as ordered parts, each with display, prefix and suffix text, plus title,
 * language and version strings.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System;

public struct DeclarationInfo
{
    public struct DeclarationPart
    {
        public string Display;
        public string Prefix;
        public string Suffix;
    };

    public DeclarationPart[] Parts;
    public string Title;
    public string Language;
    public string Version;
};
