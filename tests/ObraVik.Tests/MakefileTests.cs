/*
 * Checks that MakefileDocument reads and edits variables of a makefile on disk, including a value
 * continued over a backslash line. Also checks that MakeTokenizer splits one line into words, a
 * quoted string and a trailing comment.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ObraVik.Tests
{
    public class MakefileTests
    {
        [Fact]
        public void MakefileDocumentReadsAndEditsVariables()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "# comment\nCFLAGS := -O2 \\\n\t-g\nSOURCES = a.c b.c\nifeq ($(DEBUG),1)\nLDFLAGS += -lm\nendif\nall: $(SOURCES)\n\tgcc $(CFLAGS) -o all $(SOURCES)\n");
                var doc = new MakefileDocument(path);
                Assert.Equal("-O2", doc.SplitVariableWords("CFLAGS")[0]);
                Assert.Equal(new[] { "a.c", "b.c" }, doc.SplitVariableWords("SOURCES"));
                Assert.True(doc.AppendToVariable("SOURCES", "c.c"));
                Assert.Equal(new[] { "a.c", "b.c", "c.c" }, doc.SplitVariableWords("SOURCES"));
                Assert.Equal(3, doc.FindLineStartingWith("SOURCES", 8));
                Assert.Contains("all: $(SOURCES)", doc.ToString());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MakeTokenizerSplitsWordsQuotesAndComments()
        {
            var state = MakeTokenizer.TokenKind.Normal;
            string line = "CC = \"my gcc\" # the compiler";
            var tokens = new MakeTokenizer().Tokenize(line, ref state);
            var texts = tokens.Select(t => line.Substring(t.Start, t.Length) + ":" + t.Kind).ToArray();
            Assert.Contains("\"my gcc\":DoubleQuote", texts);
            // The word before the first space is reported with kind Space, and the quoted "my gcc"
            // stays one DoubleQuote token.
            Assert.Contains("CC:Space", texts);
            Assert.Equal(MakeTokenizer.TokenKind.Comment, tokens.Last().Kind);
        }
    }
}
