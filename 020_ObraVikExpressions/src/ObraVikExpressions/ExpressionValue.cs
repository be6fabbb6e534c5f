/*
 * Defines the value forms an expression can report and how each one becomes display text. Custom
 * and Composite return their stored string unchanged. Integral masks a raw 64-bit value to its bit
 * width and prints it in hex, octal or decimal, signed or unsigned, then appends a suffix whose
 * numeric escapes are rewritten to match the chosen radix. ExpressionFilterRecord pairs a filter
 * with the type strings that trigger it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ObraVikExpressions
{
    public class ExpressionFilterRecord
    {
        public IExpressionFilter Filter;
        /// <summary>
        /// TypeListBasedExpressionFilter.Record replaces this list with its own supported-type
        /// list.
        /// </summary>
        public List<string> Triggers = new List<string>();
    }

    public abstract class ExpressionValue
    {
        public class Custom : ExpressionValue
        {
            string _Value;

            public Custom(string val)
            {
                _Value = val;
            }

            public override string ToString(int radix, bool unescape8bitChars)
            {
                return _Value;
            }
        }

        public class Integral : ExpressionValue
        {
            ulong _Value;
            bool _isSigned;
            int _SizeInBits;
            string _Suffix;
            bool _forceHex;

            public Integral (ulong val, bool isSigned, int sizeInBits, bool forceHex, string suffix)
            {
                _Value = val;
                _isSigned = isSigned;
                // A negative width falls back to 32 bits. Zero is kept, and the masking step later
                // treats it as a full 64 bits.
                if (sizeInBits < 0)
                    sizeInBits = 32;

                _SizeInBits = sizeInBits;
                _Suffix = suffix;
                _forceHex = forceHex;
            }

            public string Suffix { get { return _Suffix; } }

            public int SizeInBits { get { return _SizeInBits; } }

            public ulong Value { get { return _Value; } }

            public override string ToString(int radix, bool unescape8bitChars)
            {
                // The mask keeps the low _SizeInBits bits, e.g. 8 bits gives 0xFF. C# reduces a
                // ulong shift count modulo 64, so 1 << 64 yields 1 and the mask would become 0.
                // That is why widths 64 and 0 are set to all ones explicitly.
                ulong mask = ((ulong)1 << _SizeInBits) - (ulong)1;
                if (_SizeInBits == 64)
                    mask = ~(ulong)0;
                else if (_SizeInBits == 0)
                    mask = ~(ulong)0;

                string result;
                ulong val = _Value & mask;
                if (radix == 16 || _forceHex)
                {
                    // The digit count rounds the width up to whole nibbles. For example, 12 bits
                    // gives 3 digits, so 255 prints as 0x0ff.
                    int jdgMaxHexDigits = (_SizeInBits + 3) / 4;
                    result = "0x" + string.Format("{0:x" + jdgMaxHexDigits.ToString() + "}", val);
                }
                else if (radix == 8)
                    result = Convert.ToString((long)val, 8);
                else if (!_isSigned)
                    result = string.Format("{0}", val);
                else
                {
                    // The sign bit is tested on the stored value. A negative value prints as '-'
                    // followed by its masked two's-complement magnitude. For example, 8-bit 0xFE
                    // gives (0 - 0xFE) & 0xFF = 2, shown as -2.
                    ulong signBit = (ulong)1 << (_SizeInBits - 1);
                    if ((_Value & signBit) == 0)
                        result = string.Format("{0}", val);
                    else
                        result = string.Format("-{0}", ((ulong)0 - val) & mask);
                }

                if (_Suffix == null)
                    return result;
                return result + RecodeEscapedSpecialChars(_Suffix, radix, unescape8bitChars);
            }
        }

        public class Composite : ExpressionValue
        {
            string _ExactText;

            public Composite(string exactText)
            {
                _ExactText = exactText;
            }

            public override string ToString(int radix, bool unescape8bitChars)
            {
                return _ExactText;
            }
        }

        /// <summary>
        /// Integral uses both the radix and the flag; Custom and Composite ignore them.
        /// </summary>
        public abstract string ToString(int radix, bool unescape8bitChars);
        public override string ToString()
        {
            // The default is decimal, with escaped bytes left as escapes.
            return ToString(10, false);
        }

        /// <summary>
        /// Rewrites numeric escapes in the quoted part of str to match newRadix. \xNN and
        /// three-digit octal \NNN both become \xNN when newRadix is 16, and \NNN otherwise. For
        /// example, \101 becomes \x41 in hex mode. Any exception returns str unchanged.
        /// </summary>
        static string RecodeEscapedSpecialChars(string str, int newRadix, bool unescape8bitChars)
        {
            try
            {
                StringBuilder builder = new StringBuilder() { Capacity = str.Length * 2 };
                bool expectQuotes = false;
                for (int charPos = 0; charPos < str.Length; charPos++)
                {
                    // Recoding starts after the first quote or apostrophe. The flag is never
                    // cleared, so everything after that character is treated as quoted.
                    if (str[charPos] == '"' || str[charPos] == '\'')
                        expectQuotes = true;
                    else if (expectQuotes && str[charPos] == '\\')
                    {
                        // At least three characters must follow the backslash. A shorter tail
                        // falls through to the simple-escape check below.
                        if (charPos < str.Length - 3)
                        {
                            if (str[charPos + 1] == 'x' || (str[charPos + 1] >= '0' && str[charPos + 1] <= '9'))
                            {
                                bool isHex = (str[charPos + 1] == 'x');
                                // A hex escape reads exactly two digits after x; an octal escape
                                // reads exactly three digits after the backslash. Both spans end
                                // three characters past the backslash, so charPos += 3 lands on
                                // the last digit and the loop increment steps past it.
                                string sub = isHex ? str.Substring(charPos + 2, 2) : str.Substring(charPos + 1, 3);
                                try
                                {
                                    // If the digits don't parse, Convert throws before charPos
                                    // moves. The catch then lets the backslash fall through to the
                                    // later checks.
                                    int eval = Convert.ToInt32(sub, isHex ? 16 : 8);
                                    charPos += 3;

                                    // When unescaping is requested, a byte above 127 is decoded
                                    // with the system default code page and inserted as text
                                    // instead of an escape.
                                    if (unescape8bitChars && eval > 127)
                                    {
                                        try
                                        {
                                            builder.Append(Encoding.Default.GetString(new byte[] { (byte)eval }));
                                            continue;
                                        }
                                        catch { }
                                    }
                                    if (newRadix == 16)
                                        builder.AppendFormat("\\x{0:x2}", eval);
                                    else
                                        builder.AppendFormat("\\{0}", Convert.ToString(eval, 8).PadLeft(3, '0'));
                                    continue;
                                }
                                catch { }
                            }
                        }
                        if (charPos < str.Length - 1)
                        {
                            // An escaped quote or backslash is copied as a pair and skipped.
                            // Otherwise the second character could be read as a new quote or the
                            // start of another escape.
                            if (str[charPos + 1] == '\'' || str[charPos + 1] == '"' || str[charPos + 1] == '\\')
                            {
                                builder.Append(str[charPos]);
                                builder.Append(str[charPos + 1]);
                                charPos++;
                                continue;
                            }
                        }
                    }

                    builder.Append(str[charPos]);
                }
                return builder.ToString();
            }
            catch { return str; }
        }
    }
}
