/*
 * Serves completion and variable-definition lookup for a CMake-style script, given the whole
 * text's tokens and a caret offset. The constructor walks the tokens once. It records the first
 * token that ends at or after the caret and the bracket depth before that token. It also collects
 * each top-level command call, from its name through the '(' that follows to the matching ')'.
 * GetCompletions uses this to offer variable names, command names, or target names, depending on
 * where the caret sits. The definition methods find the set() call whose first argument matches
 * the reference under the caret. Built-in names come from an XML file loaded once.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.VisualStudio.TextManager.Interop;
using CyraTecImpl.CMake;

class CMakeCompletionSource : ParseResult.ICompletionSource, ParseResult.IQuickInfoSource, ParseResult.INavigationTarget
{
    private readonly string Text;
    private readonly MakeTokenizer.Token[] _tokens;
    List<CMakeCommandCall> Blocks;
    private readonly int _currentIndex;
    private readonly int _id;
    private readonly int _levelAtCaret;
    private readonly string _path;

    /// <summary>
    /// This runs once in the static initializer. It is null when the XML file is missing or fails
    /// to deserialize, and every reader checks for that.
    /// </summary>
    public static CMakeData BuiltInData = LoadBuiltInData();

    static CMakeData LoadBuiltInData()
    {
        try
        {
            var Serializer = new XmlSerializer(typeof(CMakeData));
            // The file is CMakeData.xml in the directory of the executing assembly.
            using (var f = File.OpenRead(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "CMakeData.xml")))
                return (CMakeData)Serializer.Deserialize(f);
        }
        catch { return null; }
    }

    public CMakeCompletionSource(string text, MakeTokenizer.Token[] toks, int id, string path)
    {
        Text = text;
        _tokens = toks;
        _path = path;
        var blocks = new List<CMakeCommandCall>();
        int level = 0;
        CMakeCommandCall curBlock = null;
        int firstBraceLevel = 0;
        _currentIndex = -1;
        _id = id;
        for (int i = 0; i < toks.Length; i++)
        {
            // Trace for "set(X)" with tokens set[0,3) ([3,4) X[4,5) )[5,6). Caret 4 selects token
            // 1 at level 0, because the '(' is not yet counted. Caret 5 selects token 2 at level
            // 1.
            if (_currentIndex == -1 && toks[i].End >= id)
            {
                _currentIndex = i;
                _levelAtCaret = level;
            }
            if (toks[i].Kind == MakeTokenizer.TokenKind.Bracket)
            {
                if (MakeTokenizer.IsOpenBracket(text[toks[i].Start]))
                {
                    level++;
                }
                else
                {
                    // Unmatched closing brackets are clamped so the depth stays at zero.
                    level--;
                    if (level < 0)
                        level = 0;
                }
            }

            // A call starts at a depth-zero bare word whose next token begins with '('. Only one
            // call is tracked at a time.
            if (curBlock == null && level == 0 && toks[i].Kind == MakeTokenizer.TokenKind.Space)
            {
                if (i < toks.Length - 1 && text[toks[i + 1].Start] == '(')
                {
                    curBlock = new CMakeCommandCall()
                    {
                        NameTokenIndex = i,
                        OpenParenIndex = i + 1,
                        Text = text.Substring(toks[i].Start, toks[i].Length),
                    };
                    firstBraceLevel = level + 1;
                }
            }
            else if (curBlock != null && text[toks[i].Start] == ')' && level == firstBraceLevel - 1)
            {
                curBlock.CloseParenIndex = i;
                blocks.Add(curBlock);
                curBlock = null;
            }
        }
        Blocks = blocks;
    }

    /// <summary>
    /// Holds the token indices of a call's name, its '(' and its matching ')', plus the name text.
    /// A value of -1 means the index was never set.
    /// </summary>
    public class CMakeCommandCall
    {
        public string Text;
        public int NameTokenIndex;
        public int OpenParenIndex = -1;
        public int CloseParenIndex = -1;

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Returns null for an index outside the tokens or a token running past the text. Bare words
    /// have "\ " unescaped to a plain space.
    /// </summary>
    string GetTokenText(int index, bool toLower = false)
    {
        if (index < 0 || index >= _tokens.Length)
            return null;
        int start = _tokens[index].Start;
        int end = _tokens[index].End;
        if (end > Text.Length)
            return null;
        string tokID = Text.Substring(start, end - start);
        if (_tokens[index].Kind == MakeTokenizer.TokenKind.Space)
            tokID = tokID.Replace("\\ ", " ");
        if (toLower)
            tokID = tokID.ToLower();
        return tokID;
    }

    public ICompletionProvider GetCompletions(IVsTextView view, int line, int column, CompletionContext context)
    {
        var entries = new List<CompletionItem>();
        int blockSearchIndex = -1;
        if (_currentIndex == -1)
            return new CompletionResult(entries);

        // Trace for "set(X)": caret 4 is on "(" at level 0 and caret 5 is on X with "(" before it
        // at level 1. Both point blockSearchIndex at token 0, the command name.
        if (_levelAtCaret == 0 && GetTokenText(_currentIndex, false) == "(")
            blockSearchIndex = _currentIndex - 1;
        else if (_levelAtCaret == 1 && GetTokenText(_currentIndex - 1, false) == "(")
            blockSearchIndex = _currentIndex - 2;

        if (_tokens[_currentIndex].Kind == MakeTokenizer.TokenKind.Reference || _tokens[_currentIndex].Kind == MakeTokenizer.TokenKind.QuotedReference)
        {
            string s = GetTokenText(_currentIndex, false);
            // offset is the caret position inside the token. An offset of 0, or one past the
            // token, gives no entries.
            int offset = _id - _tokens[_currentIndex].Start;
            if (s == null || offset == 0 || offset > s.Length)
                return new CompletionResult(entries);
            char prevChar = s[offset - 1];
            bool isAtTheEnd = offset == s.Length;
            bool stripLeft = false;
            string left = "";
            string right = "";
            // Caret right after '$' at the token's end wraps items as "${name}". '$' elsewhere in
            // the token gives no items.
            if (prevChar == '$')
            {
                if (isAtTheEnd)
                {
                    left = "${";
                    right = "}";
                }
                else
                    stripLeft = true;
            }
            else if (prevChar == '{')
            {
                if (!s.EndsWith("}"))
                {
                    right = "}";
                }
            }
            else
                if (isAtTheEnd && prevChar == '}')
                {
                    stripLeft = true;
                }

            if (!stripLeft)
            {
                // The first argument of every set() call is offered, with no removal of
                // duplicates.
                foreach (CMakeCommandCall block in Blocks)
                {
                    if (block.Text.ToLower() == "set")
                    {
                        string setTok = GetTokenText(block.OpenParenIndex + 1, false);
                        if (setTok != null)
                            entries.Add(new CompletionItem() { DisplayText = left + setTok + right, FilterText = setTok, ImageIndex = 42 });
                    }
                }

                var data = BuiltInData;
                if (data != null && data.BuiltInVariables != null)
                    foreach (var variable in data.BuiltInVariables)
                        entries.Add(new CompletionItem() { DisplayText = left + variable.Name + right, FilterText = variable.Name, ImageIndex = 42 });
            }
        }
        else if (blockSearchIndex == -1)
        {
            // Outside a reference and away from a call's '(' or first argument, command names are
            // offered only at depth zero.
            if (_levelAtCaret == 0)
            {
                var data = BuiltInData;
                if (data != null && data.Commands != null)
                    foreach (var command in data.Commands)
                        entries.Add(new CompletionItem() { DisplayText = command.Name, FilterText = command.Name, ImageIndex = 42 });
            }
        }
        else if (IsTargetLinkCommand(GetTokenText(blockSearchIndex, true)))
        {
            foreach (CMakeCommandCall block in Blocks)
            {
                string blockName = block.Text.ToLower();
                if (blockName == "add_executable" || blockName == "add_library")
                {
                    string setTok = GetTokenText(block.OpenParenIndex + 1, false);
                    entries.Add(new CompletionItem() { DisplayText = setTok, FilterText = setTok, ImageIndex = 42 });
                }
            }
        }
        return new CompletionResult(entries);
    }

    static public bool IsTargetLinkCommand(string blockName)
    {
        // The match ignores case, and null gives false.
        return blockName != null && blockName.ToLower() == "target_link_libraries";
    }

    #region DefinitionJumping

    /// <summary>
    /// Strips '$', '{' and '}' from both ends of the reference under the caret. It returns the
    /// first set() call whose lower-cased first argument equals the result, or null.
    /// </summary>
    CMakeCommandCall CheckForDefitionJump()
    {
        if (_currentIndex != -1)
        {
            if (_tokens[_currentIndex].Kind == MakeTokenizer.TokenKind.Reference || _tokens[_currentIndex].Kind == MakeTokenizer.TokenKind.QuotedReference)
            {
                string id = GetTokenText(_currentIndex, true);
                if (id != null)
                {
                    id = id.Trim(new char[] { '$', '{', '}' });
                    foreach (var tok in Blocks)
                    {
                        if (tok.Text.ToLower() == "set")
                        {
                            string s = GetTokenText(tok.OpenParenIndex + 1, true);
                            if (s == id)
                                return tok;
                        }
                    }
                }
            }
        }
        return null;
    }

    public KeyValuePair<string, SourceSpan> GetVariableValueLocation(ParseResult.NavigationKind kind, IVsTextView view, int line, int column)
    {
        var definitionBlock = CheckForDefitionJump();
        if (definitionBlock != null)
        {
            SourceSpan fs = new SourceSpan();
            // Converts the variable-name token's offset to a line and column through the view. It
            // returns the path together with that name's span.
            view.GetLineAndColumn(_tokens[definitionBlock.OpenParenIndex + 1].Start, out fs.StartLine, out fs.StartIndex);
            fs.SetEnd(_tokens[definitionBlock.OpenParenIndex + 1].Length);
            return new KeyValuePair<string, SourceSpan>(_path, fs);
        }
        return default(KeyValuePair<string, SourceSpan>);
    }

    /// <summary>
    /// Pairs the text of the whole matching set(...) call, from the name token before '(' through
    /// ')', with the span of the reference under the caret.
    /// </summary>
    public KeyValuePair<string, SourceSpan> GetVariableSpan(IVsTextView view, int line, int column)
    {
        var definitionBlock = CheckForDefitionJump();
        if (definitionBlock != null)
        {
            SourceSpan fs = new SourceSpan();
            view.GetLineAndColumn(_tokens[_currentIndex].Start, out fs.StartLine, out fs.StartIndex);
            fs.SetEnd(_tokens[_currentIndex].Length);
            int start = _tokens[definitionBlock.OpenParenIndex - 1].Start;
            int end = _tokens[definitionBlock.CloseParenIndex].End;
            return new KeyValuePair<string, SourceSpan>(Text.Substring(start, end - start), fs);
        }
        return default(KeyValuePair<string, SourceSpan>);
    }

    #endregion
}
