/*
 * Describes one terminal session in a form XmlSerializer can write and read: the connection
 * (serial port or TCP), echo, ASCII or hex display, colors, hex-view options and line endings.
 * Color values go through ColorWrapper, which keeps the four channels as public int fields and
 * converts implicitly to and from System.Drawing.Color. The abstract connection type lists its two
 * subclasses through XmlInclude so the field can hold either one. RawConnectionSettings pairs one
 * settings object with a file path and writes both to that path.
 */
using System.IO.Ports;
using System.Xml.Serialization;
using System.Drawing;
using System.IO;

namespace VisualTTY.DeviceTerminal
{
	public class DeviceTerminalSettings
	{
		public ConnectionSettings Connection;
		public bool EchoTypedCharacters;
		public CharacterDisplayMode DisplayMode;
		
		[XmlInclude(typeof(Color))]
		public struct ColorWrapper
		{
			public static implicit operator Color(ColorWrapper wrapper)
			{
				// Color.FromArgb throws ArgumentException if any channel is outside 0–255, and
				// values read back from XML are not range-checked before this call.
				return Color.FromArgb(wrapper.Alpha, wrapper.Red, wrapper.Green, wrapper.Blue);
			}

			public static implicit operator ColorWrapper(Color color)
			{
				return new ColorWrapper { Alpha = color.A, Red = color.R, Green = color.G, Blue = color.B};
			}

			public int Alpha, Red, Green, Blue;
		}

		public struct TerminalColors
		{
			public ColorWrapper Background, Disconnected, Text, Echo;
		}

		/// <summary>
		/// Each Color here passes through the implicit conversion; for example, Color.Black becomes
		/// Alpha 255 with Red, Green and Blue all 0.
		/// </summary>
		public TerminalColors Colors = new TerminalColors {Background = Color.Black, Text = Color.LightGray, Disconnected = Color.DarkGray, Echo = Color.LightGreen };

		public enum LineEndingType { CR, LF, CRLF }
		public bool TreatLFAsCRLF;

		public enum CharacterDisplayMode { ASCII, HEX }


		public struct HexTerminalSettings 
		{
			public int MaximumBytesPerLine;
			public bool ShowTextView;
			public bool BreaksAroundEcho;
			public bool AutoSend;
			public bool SendAsHex;
			public int TimeoutForAutoBreak;
		}

		public HexTerminalSettings HexSettings = new HexTerminalSettings { MaximumBytesPerLine = 16, ShowTextView = true, BreaksAroundEcho = true, AutoSend = true, SendAsHex = true, TimeoutForAutoBreak = 0 };
		public LineEndingType LineEnding = LineEndingType.LF;
		
		/// <summary>
		/// Without these XmlInclude attributes the serializer could not write or read the
		/// Connection field, which is declared with this abstract type.
		/// </summary>
		[XmlInclude(typeof(ConnectionSettings.Serial))]
		[XmlInclude(typeof(ConnectionSettings.Tcp))]
		public abstract class ConnectionSettings
		{
			[XmlIgnore]
			public abstract string FileNameBase { get; }
			public abstract bool IsValid();

			[XmlType(TypeName = "com.dravidor.terminal.connection.serial")]
			public class Serial : ConnectionSettings
			{
				public string ComPortName;
				public string DeviceDescription;

				[XmlIgnore]
				public override string FileNameBase
				{
					// A null DeviceDescription concatenates as empty, so port COM3 with no
					// description gives "_COM3".
					get { return DeviceDescription + "_" + ComPortName; }
				}
				public override string ToString()
				{
 					// Shows the port alone when there is no description; otherwise the result
 					// looks like "Board (COM3)".
 					if (!string.IsNullOrEmpty(DeviceDescription))
						return string.Format("{0} ({1})", DeviceDescription, ComPortName);
					else
						return ComPortName;
				}

				public AdvancedSerialPortSettings AdvancedSettings;

				public override bool IsValid()
				{
					// Only the port name is checked; AdvancedSettings may be null and the result
					// is still true.
					return !string.IsNullOrEmpty(ComPortName);
				}

				public class AdvancedSerialPortSettings
				{
					/// <summary>
					/// Parity and FlowControl are left at their enum zero, which is Parity.None and
					/// Handshake.None.
					/// </summary>
					public int BaudRate = 115200;
					public int DataBits = 8;
					public Parity Parity;
					public StopBits StopBits = StopBits.One;
					public Handshake FlowControl;
				}
			}

			[XmlType(TypeName = "com.dravidor.terminal.connection.tcp")]
			public class Tcp : ConnectionSettings
			{
				public string Host;
				public int Port;

				[XmlIgnore]
				public override string FileNameBase
				{
					get { return Host + "_" + Port; }
				}
				public override string ToString()
				{
					return Host + ":" + Port;
				}


				public override bool IsValid()
				{
					// Requires a non-empty host and a positive port; there is no upper bound check
					// on Port.
					return !string.IsNullOrEmpty(Host) && Port > 0;
				}
			}
		}
		


	}

	public class RawConnectionSettings 
	{
		[XmlIgnore]
		public string FileName;
		public DeviceTerminalSettings Settings;

		/// <summary>
		/// FileName must be set beforehand and is itself left out of the XML. File.Create
		/// overwrites any existing file, and errors propagate to the caller, unlike
		/// GlobalSettings.Save, which swallows them.
		/// </summary>
		public void Save()
		{
			XmlSerializer ser = new XmlSerializer(typeof(RawConnectionSettings));
			using (FileStream fs = File.Create(FileName))
				ser.Serialize(fs, this);
		}
	}
}
