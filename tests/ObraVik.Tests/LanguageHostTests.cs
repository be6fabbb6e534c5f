/*
 * Drives the editor host types of the language assembly, created by name through reflection, with
 * the CMake and makefile language objects. Each parse test wraps a language in the host and sends
 * it a ParseRequest over LanguageTests.TextView and an AuthoringSink. It then checks what the
 * returned scope answers for completion, quick info and go-to. The colour tests read the host's
 * colorable items and run one line through a colorizer built around the language's own scanner.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The editor's side of the makefile and CMake languages: 023 CodeLanguageService hosting them as
    /// the package registers them, its colorizer and the scope a parse hands back to the editor.
    /// </summary>
    public class LanguageHostTests
    {
        /// <summary>
        /// Types declared beside LanguageBase are reached through this assembly, so the tests can
        /// create the host's internal classes by name.
        /// </summary>
        static readonly System.Reflection.Assembly Host = typeof(LanguageBase).Assembly;

        /// <summary>
        /// The host as ObraVikPackageCommon.RegisterLanguageService creates it (the class is internal).
        /// </summary>
        static LanguageService Service(LanguageBase language)
        {
            return (LanguageService)Activator.CreateInstance(Host.GetType("CodeLanguageService"), language);
        }

        static Microsoft.VisualStudio.Package.ParseRequest Request(string text, int line, int column, ParseReason reason)
        {
            // Every request names CMakeLists.txt as its file and carries a view over the same
            // text, so go-to answers that name; the sink is built with the request's reason and
            // caret.
            return new Microsoft.VisualStudio.Package.ParseRequest(line, column, new TokenInfo(), text, "CMakeLists.txt", reason, new LanguageTests.TextView(text), new AuthoringSink(reason, line, column, 100), true);
        }

        /// <summary>
        /// After "add_" command names are expected; after "$" inside message( both a variable set
        /// in the text and a CMake variable, for member-select and for an explicit member list
        /// alike.
        /// </summary>
        [Theory]
        [InlineData("set(MY_VAR 1)\nadd_", 1, 4, ParseReason.CompleteWord, "add_executable")]
        [InlineData("set(MY_VAR 1)\nmessage($", 1, 9, ParseReason.MemberSelect, "${MY_VAR}")]
        [InlineData("set(MY_VAR 1)\nmessage($", 1, 9, ParseReason.DisplayMemberList, "${CMAKE_SOURCE_DIR}")]
        public void CMakeCompletionReachesTheEditorAsDeclarations(string text, int line, int column, ParseReason reason, string expected)
        {
            var service = Service(new CMakeLanguage(15));
            var scope = service.ParseSource(Request(text, line, column, reason));
            var declarations = scope.GetDeclarations(null, line, column, new TokenInfo(), reason);
            var names = Enumerable.Range(0, declarations.GetCount()).Select(declarations.GetName).ToArray();
            Assert.Contains(expected, names);
            // Each entry's display text must be the inserted name itself.
            Assert.Equal(names, Enumerable.Range(0, declarations.GetCount()).Select(declarations.GetDisplayText));
        }

        [Fact]
        public void CMakeQuickInfoAndGoToReachTheEditor()
        {
            const string text = "set(MY_VAR 1)\nmessage(${MY_VAR})";
            var service = Service(new CMakeLanguage(15));
            TextSpan span;
            Assert.Equal("set(MY_VAR 1)", service.ParseSource(Request(text, 1, 12, ParseReason.QuickInfo)).GetDataTipText(1, 12, out span));
            Assert.Equal(new[] { 1, 8, 1, 17 }, new[] { span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex });
            var request = Request(text, 1, 12, ParseReason.Goto);
            Assert.Equal("CMakeLists.txt", service.ParseSource(request).Goto(VSConstants.VSStd97CmdID.GotoDefn, request.View, 1, 12, out span));
            Assert.Equal(new[] { 0, 4, 0, 10 }, new[] { span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex });
        }

        [Fact]
        public void ScopeOfAReasonTheHostDoesNotParseAnswersNothing()
        {
            var service = Service(new CMakeLanguage(15));
            // Autos is a reason the host does not parse for, so all three queries below must
            // answer null.
            var scope = service.ParseSource(Request("add_", 0, 4, ParseReason.Autos));
            TextSpan span;
            Assert.Null(scope.GetDeclarations(null, 0, 4, new TokenInfo(), ParseReason.Autos));
            Assert.Null(scope.GetDataTipText(0, 4, out span));
            Assert.Null(scope.Goto(VSConstants.VSStd97CmdID.GotoDefn, null, 0, 4, out span));
        }

        /// <summary>
        /// Colour items count from 1: with five items, 1 and 5 are valid, while 0 and 6 give
        /// E_INVALIDARG and no item.
        /// </summary>
        [Theory]
        [InlineData(1, VSConstants.S_OK, "Identifier")]
        [InlineData(5, VSConstants.S_OK, "User Types")]
        [InlineData(0, VSConstants.E_INVALIDARG, null)]
        [InlineData(6, VSConstants.E_INVALIDARG, null)]
        public void ColourItemsAreTheLanguagesCountedFromOne(int index, int hr, string name)
        {
            var service = Service(new MakefileLanguage(15));
            int count;
            Assert.Equal(VSConstants.S_OK, service.GetItemCount(out count));
            Assert.Equal(5, count);
            IVsColorableItem item;
            Assert.Equal(hr, service.GetColorableItem(index, out item));
            string displayName = null;
            if (item != null)
                item.GetDisplayName(out displayName);
            Assert.Equal(name, displayName);
        }

        [Fact]
        public void EditorColourizesAMakefileLineThroughTheLanguagesScanner()
        {
            var service = Service(new MakefileLanguage(15));
            var scanner = Activator.CreateInstance(Host.GetType("TokenScanner"), null, new MakefileLanguage(15).CreateScanner(), null);
            var parser = (Colorizer)Activator.CreateInstance(Host.GetType("CodeParser"), service, null, scanner, null, null);
            const string line = "include a.mk";
            var attributes = new uint[line.Length + 1];
            // ColorizeLine takes the line as an unmanaged UTF-16 pointer, so the string is copied
            // to COM task memory and freed even if colouring throws.
            IntPtr text = Marshal.StringToCoTaskMemUni(line);
            try
            {
                parser.ColorizeLine(0, line.Length, text, 0, attributes);
            }
            finally
            {
                Marshal.FreeCoTaskMem(text);
            }
            // Only the low byte of each attribute is compared: "include" (7 characters) gets
            // colour 2 and " a.mk" colour 1, matching the scanner's own colours in LanguageTests.
            Assert.Equal("222222211111", string.Concat(attributes.Take(line.Length).Select(a => a & 0xff)));
        }
    }
}
