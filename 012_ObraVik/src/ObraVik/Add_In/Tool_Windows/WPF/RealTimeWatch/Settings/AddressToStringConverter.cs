/*
 * Converts addresses to and from text for WPF bindings: Convert prints 0x followed by at least
 * eight lowercase hex digits, and ConvertBack accepts either 0x-prefixed hex or plain decimal.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	public class AddressToStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return $"0x{value:x8}";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				var s = (value?.ToString() ?? "");
				if (s.StartsWith("0x"))
					return ulong.Parse(s.Substring(2), NumberStyles.AllowHexSpecifier);
				else
					return ulong.Parse(s);
			}
			catch
			{
				// Unparsable text becomes 0 rather than a binding error, e.g. "0x20000000" gives
				// 536870912 but "0X20" or "0x2G" give 0.
				return 0;
			}
		}
	}
}
