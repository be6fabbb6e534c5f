/*
 * Checks how ExpressionValue.Integral prints a raw value by sign, bit width and radix, and which
 * type names a type-list filter matches.
 */
using ObraVikExpressions;
using Xunit;

namespace ObraVik.Tests
{
    public class ExpressionTests
    {
        /// <summary>
        /// 0xFE read as a signed 8-bit value is -2. 0x1FF at 8 bits keeps only its low byte, 255. 5
        /// at 12 bits in hex pads to three digits, 0x005, and octal prints 8 as 10 with no prefix.
        /// </summary>
        [Theory]
        [InlineData(0xFEUL, true, 8, 10, "-2")]
        [InlineData(0xFEUL, false, 8, 10, "254")]
        [InlineData(0x5UL, false, 12, 16, "0x005")]
        [InlineData(0x1FFUL, false, 8, 10, "255")]
        [InlineData(ulong.MaxValue, true, 64, 10, "-1")]
        [InlineData(8UL, false, 32, 8, "10")]
        public void IntegralValuesFormatByRadixSignAndWidth(ulong raw, bool signed, int bits, int radix, string expected)
        {
            Assert.Equal(expected, new ExpressionValue.Integral(raw, signed, bits, false, null).ToString(radix, false));
        }

        [Fact]
        public void SuffixEscapesFollowTheRadix()
        {
            // 65 is octal 101 and hex 41, so the octal escape in the suffix is rewritten as \x41
            // when the value prints in hex.
            var value = new ExpressionValue.Integral(65, false, 8, false, " '\\101'");
            Assert.Equal("0x41 '\\x41'", value.ToString(16, false));
        }

        /// <summary>
        /// Exposes the protected TypeMatches. DoAttach returns the expression unchanged, since only
        /// matching is under test.
        /// </summary>
        class Filter : TypeListBasedExpressionFilter
        {
            public Filter(params string[] types) : base(types) { }
            public bool Matches(string type) => TypeMatches(type);
            protected override IExpression DoAttach(IExpression expr, IExpressionEvaluator evaluator) => expr;
        }

        /// <summary>
        /// An entry ending in &lt; matches any instantiation, through const, &amp;, volatile and
        /// the std::__cxx11 namespace, but not a pointer. MyList must match a whole name, so
        /// MyList2 fails.
        /// </summary>
        [Theory]
        [InlineData("std::vector<int>", true)]
        [InlineData("const std::vector<std::pair<int, int> > &", true)]
        [InlineData("std::__cxx11::vector<int>", true)]
        [InlineData("std::vector<int>*", false)]
        [InlineData("MyList", true)]
        [InlineData("volatile MyList", true)]
        [InlineData("MyList2", false)]
        public void TypeListFiltersMatchTemplatesQualifiersAndAbiVariants(string type, bool expected)
        {
            Assert.Equal(expected, new Filter("std::vector<", "MyList").Matches(type));
        }
    }
}
