/*
 * Turns raw memory bytes into displayed numbers and characters according to the current
 * MemoryWindowFormat, and adds a converter that binds checkable controls to enum values.
 * MemoryWindowFormatWrapper keeps the format in one field that every member reads at call time, so
 * a change to DataWidth, DataFormat or TextFormat immediately changes later sizing, parsing and
 * formatting. A caller steps through a buffer by ItemSizeInBytes, boxes each item with ParseItem,
 * and pads it with FormatValueWithPadding using FormattedItemSizeInChars as the width so columns
 * line up.
 */
using System;
using System.Linq;
using System.Text;
using GalleRio;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace AlviVia
{
    /// <summary>
    /// Provides data method to format/parse memory values
    /// </summary>
    public class MemoryWindowFormatWrapper : INotifyPropertyChanged
    {
        MemoryWindowFormat _Format;

        public event PropertyChangedEventHandler PropertyChanged;

        public MemoryWindowDataWidth DataWidth
        {
            get
            {
                return _Format.DataWidth;
            }
            set
            {
                _Format.DataWidth = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataWidth"));
            }
        }

        public MemoryWindowDataFormat DataFormat
        {
            get
            {
                return _Format.DataFormat;
            }
            set
            {
                _Format.DataFormat = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataFormat"));
            }
        }

        public MemoryWindowTextFormat TextFormat
        {
            get
            {
                return _Format.TextFormat;
            }
            set
            {
                _Format.TextFormat = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextFormat"));
            }
        }

        /// <summary>
        /// Replacing the whole format raises notifications for each of the three individual
        /// properties, because bindings target those names rather than Format itself.
        /// </summary>
        public MemoryWindowFormat Format
        {
            get
            {
                return _Format;
            }
            set
            {
                _Format = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataFormat"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextFormat"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataWidth"));
            }
        }

        /// <summary>
        /// Bytes consumed per item: Float shares 4 with FourBytes, Double shares 8 with EightBytes,
        /// and an unrecognised width falls back to 1.
        /// </summary>
        public int ItemSizeInBytes
        {
            get
            {
                switch (_Format.DataWidth)
                {
                    case MemoryWindowDataWidth.OneByte: return 1;
                    case MemoryWindowDataWidth.TwoBytes: return 2;
                    case MemoryWindowDataWidth.FourBytes:
                    case MemoryWindowDataWidth.Float: return 4;
                    case MemoryWindowDataWidth.EightBytes:
                    case MemoryWindowDataWidth.Double: return 8;
                    default: return 1;
                }
            }
        }

        public int TextItemSizeInBytes
        {
            get
            {
                var fmt = _Format.TextFormat;
                if (fmt == MemoryWindowTextFormat.Unicode)
                    return 2;
                return 1;
            }
        }

        /// <summary>
        /// Returns the value whose text is longest for the current width. That is the minimum for
        /// signed data, because the minus sign adds a character, and the maximum otherwise.
        /// Example: FourBytes signed gives int.MinValue, "-2147483648", 11 chars, and unsigned
        /// gives "4294967295", 10 chars.
        /// </summary>
        object GetLongestValueOfCurrentType(bool signed)
        {
            switch(_Format.DataWidth)
            {
                case MemoryWindowDataWidth.OneByte:
                    return signed ? -128 : 255;
                case MemoryWindowDataWidth.TwoBytes:
                    return signed ? (object)short.MinValue :(object) ushort.MaxValue;
                case MemoryWindowDataWidth.FourBytes:
                    return signed ? (object)int.MinValue : (object)uint.MaxValue;
                case MemoryWindowDataWidth.EightBytes:
                    return signed ? (object)long.MinValue : (object)ulong.MaxValue;
                case MemoryWindowDataWidth.Float:
                    return float.MinValue;
                case MemoryWindowDataWidth.Double:
                    return double.MinValue;

            }
            return 2;
        }

        const int FormattedDoubleSize = 25;
        const int FormattedFloatSize = 17;

        /// <summary>
        /// Maximum chars for the largest value of current type
        /// </summary>
        public int FormattedItemSizeInChars
        {
            // Float and Double use fixed widths. Integer widths measure the formatted extreme
            // value, so the result also follows DataFormat. Example: FourBytes in Hexadecimal is
            // not Signed, so uint.MaxValue formats as "ffffffff", giving 8.
            get
            {
                switch(_Format.DataWidth)
                {
                    case MemoryWindowDataWidth.Float:
                        return FormattedFloatSize;
                    case MemoryWindowDataWidth.Double:
                        return FormattedDoubleSize;
                    default:
                        var repr = FormatValueWithoutPadding(GetLongestValueOfCurrentType(_Format.DataFormat == MemoryWindowDataFormat.Signed));
                        return repr.Length;
                }
            }
        }


        /// <summary>
        /// Formats a given value with default width
        /// </summary>
        public string FormatValueWithoutPadding(object value)
        {
            switch(_Format.DataFormat)
            {
                case MemoryWindowDataFormat.Hexadecimal:
                    return string.Format("{0:x}", value);
                default:
                    return string.Format("{0}", value);
            }
        }

        /// <summary>
        /// Formats a given value with padding
        /// </summary>
        public string FormatValueWithPadding(object value, int maxWidth)
        {
            // Floating-point widths ignore DataFormat: they are always shown with "G" and
            // left-padded with spaces to maxWidth.
            switch (_Format.DataWidth)
            {
                case MemoryWindowDataWidth.Float:
                case MemoryWindowDataWidth.Double:
                    return string.Format("{0:G}", value)
                        .PadLeft(maxWidth);
                default:
                    break;
            }

            switch (_Format.DataFormat)
            {
                case MemoryWindowDataFormat.Hexadecimal:
                    // Here maxWidth acts as a precision, so hex output is zero-filled: 26 with
                    // maxWidth 8 gives "0000001a".
                    return string.Format("{0:x" + maxWidth + "}", value);
                default:
                    // Here maxWidth acts as an alignment, so decimal output is right-aligned with
                    // spaces: 7 with maxWidth 4 gives "   7".
                    return string.Format("{0," + maxWidth + "}", value);
            }
        }

        /// <summary>
        /// Converts raw bytes to a value
        /// </summary>
        public object ParseItem(byte[] bytes, int offset)
        {
            // Reads one item at offset through BitConverter, so byte order is the machine's, and
            // it throws if fewer bytes remain than the width needs. OneByte always comes back as
            // an unsigned byte, whatever DataFormat says.
            switch (_Format.DataWidth)
            {
                case MemoryWindowDataWidth.OneByte:
                    return bytes[offset];
                case MemoryWindowDataWidth.TwoBytes:
                    return _Format.DataFormat == MemoryWindowDataFormat.Signed ? (object)BitConverter.ToInt16(bytes, offset) :(object)BitConverter.ToUInt16(bytes, offset);
                case MemoryWindowDataWidth.FourBytes:
                    return _Format.DataFormat == MemoryWindowDataFormat.Signed ? (object)BitConverter.ToInt32(bytes, offset) : (object)BitConverter.ToUInt32(bytes, offset);
                case MemoryWindowDataWidth.EightBytes:
                    return _Format.DataFormat == MemoryWindowDataFormat.Signed ? (object)BitConverter.ToInt64(bytes, offset) : (object)BitConverter.ToUInt64(bytes, offset);
                case MemoryWindowDataWidth.Double:
                    return BitConverter.ToDouble(bytes, offset);
                case MemoryWindowDataWidth.Float:
                    return BitConverter.ToSingle(bytes, offset);
            }
            return bytes[offset];
        }

        /// <summary>
        /// Decodes one item's bytes at offset into display characters. ASCII gives one char per
        /// byte, and Unicode decodes UTF-16 code units, so a FourBytes item gives two chars.
        /// </summary>
        public char[] ConvertToChars(byte[] bytes, int offset)
        {
            var t = _Format.TextFormat;
            if (t == MemoryWindowTextFormat.Unicode)
            {
                // With one-byte items, a UTF-16 character spans two items. Only an even offset
                // that has a following byte yields a char. Example: offset 4 decodes bytes 4 and
                // 5, while offset 5 returns an empty array.
                if (ItemSizeInBytes < 2)
                {
                    if ((offset % 2 != 0) || (offset + 1 >= bytes.Length))
                        return new char[0];
                    return Encoding.Unicode.GetChars(bytes, offset, Math.Max(ItemSizeInBytes, 2));
                }

                return Encoding.Unicode.GetChars(bytes, offset, ItemSizeInBytes);
            }
            else
                return Encoding.ASCII.GetChars(bytes, offset, ItemSizeInBytes);
        }
    }

    /// <summary>
    /// Converts to true when the bound value equals the converter parameter, which must be of the
    /// same enum type to match.
    /// </summary>
    public class EnumToBooleanMatcher : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a true value writes the parameter back to the source. Returning UnsetValue for
            // false or null leaves the source unchanged, so unchecking one option does not clear
            // the selection.
            var bl = value as bool?;
            if (bl != null && bl.Value)
                return parameter;
            else
                return DependencyProperty.UnsetValue;
        }
    }
}
