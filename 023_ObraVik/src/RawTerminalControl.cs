using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GalleRio.GUI;
using VisualTTY;
using VisualTTY.DeviceTerminal;

/// <summary>
/// The Raw Terminal window: a connection to the device's serial port or TCP port, as the project's
/// device terminal settings describe it. What the device sends is shown as text or as hex bytes;
/// what the user types is sent, Enter as the configured line ending.
/// </summary>
public class RawTerminalControl : IRefreshable
{
    internal readonly TerminalControl Terminal = new TerminalControl { Dock = System.Windows.Forms.DockStyle.Fill };
    DeviceTerminalSettings _Settings;
    Stream _Stream;
    IDisposable _Connection;
    int _BytesOnHexLine;

    public RawTerminalControl()
    {
        q(ToolWindowIcon.Comport);
        Text = "Raw Terminal";
        Terminal.TextTyped += OnTextTyped;
        Controls.Add(Terminal);
    }

    public bool IsConnected => _Stream != null;

    /// <summary>
    /// Opens the connection the settings name; an open connection is kept unless reconnect is set or
    /// the settings name another one.
    /// </summary>
    public void Connect(DeviceTerminalSettings settings, bool reconnect)
    {
        if (settings?.Connection == null || !settings.Connection.IsValid())
            throw new ArgumentException("The device terminal settings name no valid connection");
        if (IsConnected && !reconnect && _Settings != null && _Settings.Connection.ToString() == settings.Connection.ToString())
            return;

        Disconnect();
        _Settings = settings;
        Terminal.ScreenBackColor = settings.Colors.Background;
        Terminal.ScreenTextColor = settings.Colors.Text;
        Text = "Raw Terminal - " + settings.Connection;

        var tcp = settings.Connection as DeviceTerminalSettings.ConnectionSettings.Tcp;
        if (tcp != null)
        {
            var client = new TcpClient(tcp.Host, tcp.Port);
            _Connection = client;
            _Stream = client.GetStream();
        }
        else
        {
            var serial = (DeviceTerminalSettings.ConnectionSettings.Serial)settings.Connection;
            var advanced = serial.AdvancedSettings ?? new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
            var port = new SerialPort(serial.ComPortName, advanced.BaudRate, advanced.Parity, advanced.DataBits, advanced.StopBits) { Handshake = advanced.FlowControl };
            port.Open();
            _Connection = port;
            _Stream = port.BaseStream;
        }

        _BytesOnHexLine = 0;
        var stream = _Stream;
        new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "Raw terminal reader" }.Start();
    }

    void ReadLoop(Stream stream)
    {
        var buffer = new byte[4096];
        try
        {
            for (;;)
            {
                int done = stream.Read(buffer, 0, buffer.Length);
                if (done <= 0)
                    break;
                Terminal.AppendText(FormatReceived(buffer, done), System.Drawing.Color.Empty);
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }

        if (stream == _Stream)
        {
            Disconnect();
            Terminal.AppendText("\n[Disconnected]\n", _Settings.Colors.Disconnected);
        }
    }

    /// <summary>
    /// Received bytes as the display mode shows them: text, or hex bytes with at most
    /// MaximumBytesPerLine on a line.
    /// </summary>
    internal string FormatReceived(byte[] data, int count)
    {
        if (_Settings.DisplayMode != DeviceTerminalSettings.CharacterDisplayMode.HEX)
            return Encoding.ASCII.GetString(data, 0, count);

        int perLine = Math.Max(1, _Settings.HexSettings.MaximumBytesPerLine);
        var sb = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            if (_BytesOnHexLine == perLine)
            {
                sb.Append('\n');
                _BytesOnHexLine = 0;
            }
            else if (_BytesOnHexLine > 0)
                sb.Append(' ');
            sb.Append(data[i].ToString("X2"));
            _BytesOnHexLine++;
        }
        return sb.ToString();
    }

    void OnTextTyped(string text)
    {
        var stream = _Stream;
        if (stream == null)
            return;

        if (text == "\r")
        {
            switch (_Settings.LineEnding)
            {
                case DeviceTerminalSettings.LineEndingType.CR: text = "\r"; break;
                case DeviceTerminalSettings.LineEndingType.LF: text = "\n"; break;
                default: text = "\r\n"; break;
            }
        }

        if (_Settings.EchoTypedCharacters)
            Terminal.AppendText(text, _Settings.Colors.Echo);

        try
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
        catch (IOException)
        {
            Disconnect();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Disconnect()
    {
        var connection = _Connection;
        _Stream = null;
        _Connection = null;
        connection?.Dispose();
    }

    /// <summary>
    /// The connection is closed when the session ends, so other tools can open the port.
    /// </summary>
    public override void OnWindowDisablingFromArbitraryThread()
    {
        Disconnect();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Disconnect();
        base.Dispose(disposing);
    }
}
