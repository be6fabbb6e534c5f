namespace Dravidor.LanguageServices.Interfaces
{
    /// <summary>
    /// Reasons why we may want to force the language service to parse the currently edited file.
    /// </summary>
    public enum ParseReasonWrapper
    {
        /// <summary>Not a parse reason</summary>
        None = 0,
        /// <summary>Requesting members after a dot (or equivalent), in a member completion session.</summary>
        MemberSelect,
        /// <summary>Highlighting matching braces or similar entities</summary>
        HighlightBraces,
        /// <summary>Handle both Member select and highlight braces</summary>
        MemberSelectAndHighlightBraces,
        /// <summary>Matching braces or similar entities</summary>
        MatchBraces,
        /// <summary>Check the file, no specific parse notification</summary>
        Check,
        /// <summary>Requesting recommendations to complete a partially typed word, in a word completion session</summary>
        CompleteWord,
        /// <summary>Requesting a completion list because of the "Display member list" command (usually ctrl+J)</summary>
        DisplayMemberList,
        /// <summary>
        /// Requesting quick info text. Values after None are numbered implicitly, so QuickInfo is
        /// 8; inserting a member above renumbers everything after it and breaks any stored or
        /// compared numbers.
        /// </summary>
        QuickInfo,
        /// <summary>Request the methods for parameter completion session - in this case the language should disregard any token tagged with parsereason_memberselect</summary>
        MethodTip,
        /// <summary>Request the autos list</summary>
        Autos,
        /// <summary>Request for info of specific location</summary>
        CodeSpan,
        /// <summary>Request to navigate to location (go to definition)</summary>
        Goto,
    }
}
