using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace DormeLor.Drivers.Input;

/// <summary>
/// Způsob rámování protokolu Modbus.
///   Tcp        = Modbus TCP (port 502)
///   RtuOverTcp = Modbus RTU rámec posílaný přes TCP (převodníky/gateway)
///   Rtu        = Modbus RTU po sériové lince (binární, CRC)
///   Ascii      = Modbus ASCII po sériové lince (hex, LRC)
/// </summary>
public enum ModbusMode { Tcp, RtuOverTcp, Rtu, Ascii }

/// <summary>
/// Parametry transportu Modbus. Řetězec je společný pro Modbus TCP i RTU:
///   tcp                      → Modbus TCP, port z konfigurace (502)
///   rtu-tcp                  → RTU rámec přes TCP, port 502
///   rtu:9600                 → RTU/232 9600 8N1 (port "COM3" nebo "/dev/ttyUSB0")
///   rtu:115200,8,N,1         → plný tvar: rychlost,databity,parita,stopbity
///   ascii:19200,7,E,1        → ASCII s paritou even
/// </summary>
public sealed class ModbusTransportSettings
{
    public ModbusMode Mode = ModbusMode.Tcp;
    public int BaudRate = 9600;
    public int DataBits = 8;
    public Parity Parity = Parity.None;
    public StopBits StopBits = StopBits.One;

    public bool IsSerial => Mode == ModbusMode.Rtu || Mode == ModbusMode.Ascii;

    public static ModbusTransportSettings Parse(string? s)
    {
        var p = new ModbusTransportSettings();
        // Null or blank text gives the defaults: Modbus TCP, 9600 8N1.
        s = (s ?? "").Trim();
        if (s.Length == 0) return p;

        // První token = režim, za dvojtečkou parametry linky (čárka, středník i mezera = oddělovače)
        string mode = s, rest = "";
        int colon = s.IndexOf(':');
        if (colon >= 0) { mode = s[..colon]; rest = s[(colon + 1)..]; }

        switch (mode.Trim().ToLowerInvariant())
        {
            case "rtu": p.Mode = ModbusMode.Rtu; break;
            // The ASCII defaults are set before the line tokens are read, so explicit tokens
            // override them.
            case "ascii": p.Mode = ModbusMode.Ascii; p.DataBits = 7; p.Parity = Parity.Even; break; // ASCII má výchozí 7E1
            case "rtu-tcp" or "rtutcp" or "rtuovertcp": p.Mode = ModbusMode.RtuOverTcp; break;
            // Any unrecognised mode text falls back to Modbus TCP.
            default: p.Mode = ModbusMode.Tcp; break;
        }
        if (!p.IsSerial) return p;

        var tok = new List<string>();
        foreach (var t in rest.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var u = t.Trim();
            // A three-character token such as "8N1" is split into three, so "rtu:9600 8N1" gives
            // 9600, 8, N, 1.
            if (u.Length == 3 && char.IsDigit(u[0]) && char.IsLetter(u[1]) && char.IsDigit(u[2]))
            { tok.Add(u[..1]); tok.Add(u[1..2]); tok.Add(u[2..]); }   // kompaktní 8N1
            else tok.Add(u);
        }
        // A baud rate that is not a positive integer leaves the default. Data bits outside 5..8
        // are ignored the same way.
        if (tok.Count > 0 && int.TryParse(tok[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0) p.BaudRate = v;
        if (tok.Count > 1 && int.TryParse(tok[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v is >= 5 and <= 8) p.DataBits = v;
        // Only the first letter counts. An unknown letter keeps the current parity: None, or Even
        // for ASCII.
        if (tok.Count > 2) switch (char.ToUpperInvariant(tok[2][0]))
        {
            case 'N': p.Parity = Parity.None; break;
            case 'E': p.Parity = Parity.Even; break;
            case 'O': p.Parity = Parity.Odd; break;
            case 'M': p.Parity = Parity.Mark; break;
            case 'S': p.Parity = Parity.Space; break;
        }
        if (tok.Count > 3) p.StopBits = tok[3] == "2" ? StopBits.Two : tok[3] == "1.5" ? StopBits.OnePointFive : StopBits.One;
        return p;
    }

    /// <summary>
    /// "NOEMS" follows the numeric order of Parity (None, Odd, Even, Mark, Space), so the enum
    /// value indexes its letter. The output is the full form that Parse reads back.
    /// </summary>
    public override string ToString() => Mode switch
    {
        ModbusMode.RtuOverTcp => "rtu-tcp",
        ModbusMode.Rtu or ModbusMode.Ascii =>
            string.Format(CultureInfo.InvariantCulture, "{0}:{1},{2},{3},{4}",
                Mode == ModbusMode.Rtu ? "rtu" : "ascii",
                BaudRate, DataBits, "NOEMS"[(int)Parity], StopBits == StopBits.Two ? "2" : StopBits == StopBits.OnePointFive ? "1.5" : "1"),
        _ => "tcp",
    };

    /// <summary>Popis do diagnostického logu.</summary>
    public string Describe() => IsSerial
        ? string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}{3}{4}",
            Mode == ModbusMode.Rtu ? "RTU" : "ASCII", BaudRate, DataBits, "NOEMS"[(int)Parity],
            StopBits == StopBits.Two ? "2" : StopBits == StopBits.OnePointFive ? "1.5" : "1")
        : Mode == ModbusMode.RtuOverTcp ? "RTU/TCP" : "TCP";
}

/// <summary>Funkční výjimka odpovědi (Modbus exception frame) – je legální odpověď zařízení, ne chyba linky.</summary>
public sealed class ModbusException : Exception
{
    public byte Code { get; private set; }
    public ModbusException(byte code) : base("Modbus exception code: " + code) => Code = code;
}

/// <summary>
/// Jeden rámec (PDU) sdílený mezi Modbus TCP a Modbus RTU. Volající vidí jen požadavek/odpověď PDU.
/// </summary>
public abstract class ModbusTransport : IDisposable
{
    /// <summary>Read/write timeout v ms.</summary>
    public int TimeoutMs = 3000;

    public abstract bool IsOpen { get; }
    public abstract void Open();
    public abstract void Close();

    /// <summary>Jedna transakce – pošle rámec a vrátí odpovědní PDU (kód funkce + data).
    /// Při chybě (timeout, CRC, jiná adresa, I/O) vyhazuje výjimku.</summary>
    public abstract byte[] Transact(byte unitId, byte[] pdu);

    public void Dispose() => Close();

    public static ModbusTransport Create(ModbusTransportSettings s, string host, int port, int timeoutMs)
    {
        ModbusTransport t = s.Mode switch
        {
            ModbusMode.RtuOverTcp => new TcpModbusTransport(host, port, rtuFraming: true),
            ModbusMode.Rtu or ModbusMode.Ascii => new SerialModbusTransport(host, s),
            _ => new TcpModbusTransport(host, port, rtuFraming: false),
        };
        // A non-positive timeout becomes 3000 ms. For serial modes host is the port name and port
        // is unused.
        t.TimeoutMs = timeoutMs > 0 ? timeoutMs : 3000;
        return t;
    }

    // ===== sdílené pomocníky =====

    /// <summary>Kolik bajtů dat (po bajtu kódu funkce a délky u čtení) následuje v odpovědi.</summary>
    internal static int RemainingPduBytes(byte fc, byte second)
    {
        // An exception reply is fc|0x80 plus one code byte. That code was already read as the
        // second byte, so only the CRC follows.
        if ((fc & 0x80) != 0) return 0;          // výjimková odpověď → zbytek je 1 bajt kódu
        switch (fc)
        {
            case 1: case 2: case 3: case 4:      // čtení: second = počet bajtů dat
            case 23:                              // Read/Write Multiple Registers
                return second;
            // Write replies echo a 2-byte address and a 2-byte value or count. The second byte
            // already read is the first of those four, so 3 remain.
            case 5: case 6: case 15: case 16:    // zápisová odpověď: adresa + hodnota/počet
                return 3;
            default:                              // neznámý kód → délku nelze určit
                throw new IOException("Nepodporovaný funkční kód v odpovědi: 0x" + fc.ToString("X2"));
        }
    }

    internal static ushort Crc16(byte[] b, int off, int len)
    {
        ushort crc = 0xFFFF;
        for (int i = off; i < off + len; i++)
        {
            crc ^= b[i];
            for (int j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    internal static byte Lrc(byte[] b, int off, int len)
    {
        int sum = 0;
        for (int i = off; i < off + len; i++) sum += b[i];
        // This is the two's complement of the byte sum, so all bytes plus the LRC sum to 0 mod
        // 256. Example: 01 03 00 00 00 02 sums to 6, which gives LRC 0xFA.
        return (byte)(-sum & 0xFF);
    }

    /// <summary>Sestaví RTU rámec: adresa + PDU + CRC (little-endian).</summary>
    internal static byte[] RtuFrame(byte unitId, byte[] pdu)
    {
        var f = new byte[pdu.Length + 3];
        f[0] = unitId;
        Array.Copy(pdu, 0, f, 1, pdu.Length);
        ushort crc = Crc16(f, 0, pdu.Length + 1);
        f[^2] = (byte)(crc & 0xFF);
        f[^1] = (byte)(crc >> 8);
        return f;
    }

    /// <summary>Přečte RTU odpověď: adresa + PDU (délku umí funkcí najít) + CRC, ověří CRC a adresu, vrací PDU.</summary>
    internal static byte[] ReadRtuResponse(Action<byte[], int, int> readExact, byte unitId)
    {
        var head = new byte[3];
        readExact(head, 0, 3);                                  // adresa, fc, druhý bajt
        // The length is known only from the function code and the second byte, so those three
        // bytes are read first. Example: FC 3 with byte count 4 gives rest 4 and a frame of 3 + 4
        // + 2 = 9 bytes.
        int rest = RemainingPduBytes(head[1], head[2]);
        var frame = new byte[3 + rest + 2];                     // + zbytek PDU + CRC
        Array.Copy(head, frame, 3);
        readExact(frame, 3, rest + 2);
        // The CRC is checked before the address, so a corrupted address byte reports a CRC error,
        // not a foreign unit.
        ushort crc = Crc16(frame, 0, frame.Length - 2);
        if (frame[^2] != (byte)(crc & 0xFF) || frame[^1] != (byte)(crc >> 8))
            throw new IOException("Chybný CRC odpovědi");
        if (frame[0] != unitId)
            throw new IOException("Odpověď od jiné adresy (" + frame[0] + " místo " + unitId + ")");
        var pdu = new byte[frame.Length - 3];
        Array.Copy(frame, 1, pdu, 0, pdu.Length);
        return CheckException(pdu);
    }

    internal static byte[] CheckException(byte[] pdu)
    {
        // A one-byte PDU with the high bit set is returned unchanged, because it has no code byte
        // to report.
        if (pdu.Length >= 2 && (pdu[0] & 0x80) != 0)
            throw new ModbusException(pdu[1]);
        return pdu;
    }

    internal static void ReadExact(Stream s, byte[] buf, int off, int count)
    {
        while (count > 0)
        {
            // Read may return fewer bytes than asked for. A result of 0 means the peer closed the
            // stream.
            int n = s.Read(buf, off, count);
            if (n <= 0) throw new IOException("Spojení ukončeno zařízením");
            off += n; count -= n;
        }
    }
}

/// <summary>Modbus TCP / RTU-over-TCP. Jedno reconnectovatelné TCP spojení, transakce se serializují.</summary>
public sealed class TcpModbusTransport : ModbusTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly bool _rtu;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ushort _tid;
    private readonly object _lock = new();

    public TcpModbusTransport(string host, int port, bool rtuFraming)
    { _host = host; _port = port; _rtu = rtuFraming; }

    /// <summary>
    /// Connected reflects the last socket operation, so a dropped peer can still read as open until
    /// a transaction fails.
    /// </summary>
    public override bool IsOpen { get { try { return _tcp != null && _tcp.Connected; } catch { return false; } } }

    public override void Open()
    {
        lock (_lock)
        {
            if (IsOpen) return;
            CloseNoLock();
            var tcp = new TcpClient();
            Exception? err = null;
            // TcpClient.Connect has no timeout of its own, so it runs on a thread and Join bounds
            // the wait. The thread is a background thread so a hung connect does not keep the
            // process alive.
            var th = new Thread(() => { try { tcp.Connect(_host, _port); } catch (Exception ex) { err = ex; } }) { IsBackground = true };
            th.Start();
            // The wait is at least 1000 ms even when TimeoutMs is smaller.
            if (!th.Join(Math.Max(TimeoutMs, 1000)))
            {
                // Closing the client is what breaks a pending Connect. The thread then gets 2 s to
                // finish.
                try { tcp.Close(); } catch { }
                th.Join(2000);
                throw new Exception($"Connect timeout to {_host}:{_port}");
            }
            // err is written by the connect thread. Join having returned makes that write visible
            // here.
            if (err != null)
            {
                try { tcp.Close(); } catch { }
                string detail = err is SocketException se
                    ? $"Connect failed to {_host}:{_port} - {se.SocketErrorCode}: {se.Message}"
                    : $"Connect failed to {_host}:{_port} - {err.Message}";
                throw new Exception(detail, err);
            }
            tcp.ReceiveTimeout = TimeoutMs;
            tcp.SendTimeout = TimeoutMs;
            _tcp = tcp;
            _stream = tcp.GetStream();
            _stream.ReadTimeout = TimeoutMs;
            _stream.WriteTimeout = TimeoutMs;
        }
    }

    public override void Close()
    {
        lock (_lock) CloseNoLock();
    }

    private void CloseNoLock()
    {
        try { _stream?.Close(); } catch { }
        try { _tcp?.Close(); } catch { }
        _stream = null;
        _tcp = null;
    }

    public override byte[] Transact(byte unitId, byte[] pdu)
    {
        lock (_lock)
        {
            // Monitor locks are reentrant, so Open may take _lock again from inside this lock.
            if (!IsOpen) Open();
            var ns = _stream ?? throw new IOException("Spojení není otevřené");
            // A ModbusException means the exchange completed and the stream is still in step, so
            // the connection is kept. Any other failure closes it; the next call then reconnects,
            // and leftover bytes of a half-read reply are never parsed.
            try
            {
                if (_rtu)
                {
                    // RTU-over-TCP: čistý RTU rámec (adresa + PDU + CRC). Před odesláním
                    // zahodíme bajty, které zůstaly ve vstupu.
                    while (_tcp!.Available > 0) ns.ReadByte();
                    byte[] f = RtuFrame(unitId, pdu);
                    ns.Write(f, 0, f.Length);
                    return ReadRtuResponse((b, o, c) => ReadExact(ns, b, o, c), unitId);
                }

                // Modbus TCP: MBAP hlavička 7 B + PDU. 16bit transaction ID na ověření.
                ushort mbapTid = ++_tid;
                // Bytes 2 and 3, the protocol id, stay zero from allocation. _tid wraps from 65535
                // to 0. Example: a 5-byte PDU gives MBAP length 6 and a 12-byte request.
                var req = new byte[7 + pdu.Length];
                req[0] = (byte)(mbapTid >> 8); req[1] = (byte)mbapTid;   // transaction id
                req[4] = (byte)((pdu.Length + 1) >> 8); req[5] = (byte)(pdu.Length + 1); // délka = unit + PDU
                req[6] = unitId;
                Array.Copy(pdu, 0, req, 7, pdu.Length);
                ns.Write(req, 0, req.Length);

                while (true)
                {
                    var head = new byte[7];
                    ReadExact(ns, head, 0, 7);
                    int len = (head[4] << 8) | head[5];
                    // The length counts the unit id plus the PDU, so a valid reply has at least 2.
                    // rest then holds len − 1 bytes, which is the PDU alone.
                    if (len < 2 || len > 254) throw new IOException("Neplatná délka MBAP: " + len);
                    var rest = new byte[len - 1];
                    ReadExact(ns, rest, 0, rest.Length);
                    ushort rtid = (ushort)((head[0] << 8) | head[1]);
                    if (rtid != mbapTid) continue; // stará odpověď z dřívějšího timeoutu → zahodit, čekat dál
                    return CheckException(rest);
                }
            }
            catch (ModbusException) { throw; }
            catch { CloseNoLock(); throw; }
        }
    }
}

/// <summary>Modbus RTU / ASCII po sériové lince. Spojení sdílené per port, půlduplex, mezizprávová mezera.</summary>
public sealed class SerialModbusTransport : ModbusTransport
{
    private readonly string _portName;
    private readonly ModbusTransportSettings _s;
    private SerialBus? _bus;

    public SerialModbusTransport(string portName, ModbusTransportSettings s) { _portName = (portName ?? "").Trim(); _s = s; }

    public override bool IsOpen => _bus?.IsOpen == true;

    public override void Open()
    {
        if (IsOpen) return;
        // The bus is acquired only once per transport. Later Opens only reopen the same shared
        // port.
        _bus ??= SerialBus.Acquire(_portName, _s);
        _bus.EnsureOpen();
    }

    public override void Close()
    {
        // Exchange makes a repeated Close release the reference only once.
        var b = Interlocked.Exchange(ref _bus, null);
        if (b != null) SerialBus.Release(b);
    }

    public override byte[] Transact(byte unitId, byte[] pdu)
    {
        Open();
        var bus = _bus!;
        lock (bus.Lock)
        {
            var p = bus.Port!;
            try
            {
                // The gap is awaited before the input is discarded, so bytes arriving during the
                // wait are dropped too.
                bus.WaitInterFrame();
                // ReadTimeout is set on every call because the port is shared by transports that
                // may have different TimeoutMs.
                p.ReadTimeout = TimeoutMs;
                p.DiscardInBuffer(); // bez toho se první přečtený bajt bere jako hlavička odpovědi → posun o 1

                byte[] result;
                if (_s.Mode == ModbusMode.Ascii)
                {
                    // ":" aa pp... LRC CR LF, všechno hex
                    var body = new byte[pdu.Length + 2];
                    body[0] = unitId;
                    Array.Copy(pdu, 0, body, 1, pdu.Length);
                    // The LRC covers the binary address and PDU bytes, not the hex text. Unit 1
                    // with PDU 03 00 00 00 02 is sent as ":010300000002FA\r\n".
                    body[^1] = Lrc(body, 0, body.Length - 1);
                    var sb = new StringBuilder(":");
                    foreach (byte x in body) sb.Append(x.ToString("X2"));
                    sb.Append("\r\n");
                    var raw = Encoding.ASCII.GetBytes(sb.ToString());
                    p.Write(raw, 0, raw.Length);
                    result = ReadAscii(p, unitId);
                }
                else
                {
                    byte[] f = RtuFrame(unitId, pdu);
                    p.Write(f, 0, f.Length);
                    result = ReadRtuResponse((b, o, c) => ReadExactSerial(p, b, o, c), unitId);
                }
                // Every outcome that leaves the line usable stamps the frame end, and the next
                // transaction measures its gap from it.
                bus.MarkFrameEnd();
                return result;
            }
            catch (ModbusException) { bus.MarkFrameEnd(); throw; }            // přišla dobrá odpověď s exception kódem
            catch (TimeoutException)
            {
                bus.MarkFrameEnd();
                throw new TimeoutException("Timeout – zařízení " + unitId + " na " + _portName + " neodpovídá");
            }
            catch (UnauthorizedAccessException) { bus.Reset(); throw; }       // port vzal někdo jiný → otevřít znovu
            catch (IOException) { bus.MarkFrameEnd(); throw; }                // USB odpojení apod. → další transakce zkusí reopen
        }
    }

    private static void ReadExactSerial(SerialPort p, byte[] buf, int off, int count)
    {
        while (count > 0)
        {
            int n = p.Read(buf, off, count); // SerialPort.Read čte alespoň jeden bajt, nebo vyhodí Timeout
            off += n; count -= n;
        }
    }

    private byte[] ReadAscii(SerialPort p, byte unitId)
    {
        int ch;
        // Anything before ':' is skipped. ReadByte throws TimeoutException when no byte arrives,
        // which ends the search.
        do { ch = p.ReadByte(); } while (ch != ':');
        var sb = new StringBuilder();
        while (true)
        {
            ch = p.ReadByte();
            if (ch == '\r') { p.ReadByte(); break; }  // LF
            if (ch == '\n') break;
            sb.Append((char)ch);
            // The 600-character cap stops a line without CR or LF from growing without end.
            if (sb.Length > 600) throw new IOException("Příliš dlouhý ASCII rámec");
        }
        // Each byte is two hex digits. Six characters is the minimum: address, function code and
        // LRC.
        if (sb.Length < 6 || sb.Length % 2 != 0) throw new IOException("Neplatný ASCII rámec");
        var bytes = new byte[sb.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = byte.Parse(sb.ToString(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (Lrc(bytes, 0, bytes.Length - 1) != bytes[^1]) throw new IOException("Chybný LRC odpovědi");
        if (bytes[0] != unitId) throw new IOException("Odpověď od jiné adresy (" + bytes[0] + " místo " + unitId + ")");
        var pdu = new byte[bytes.Length - 2];
        Array.Copy(bytes, 1, pdu, 0, pdu.Length);
        return CheckException(pdu);
    }
}

/// <summary>
/// Sdílené sériové spojení pro daný port. Reference-counted: sdílí je všechna spojení
/// napojená na stejný COM port. Poslední uvolnění port zavře, takže COM lze mezi relacemi přepnout.
/// </summary>
public sealed class SerialBus
{
    /// <summary>
    /// Keys are case-insensitive, so "COM3" and "com3" share one bus.
    /// </summary>
    private static readonly Dictionary<string, SerialBus> _buses = new(StringComparer.OrdinalIgnoreCase);
    private readonly ModbusTransportSettings _s;
    private int _refs;
    private long _lastFrameEndTicks;
    private readonly double _interFrameMs;

    public string Name { get; private set; }
    public SerialPort? Port { get; private set; }
    public readonly object Lock = new();

    private SerialBus(string name, ModbusTransportSettings s)
    {
        Name = name; _s = s;
        // One character is taken as 11 bits, so charMs is milliseconds per character. The 300 Bd
        // floor keeps a zero or negative rate from breaking the division. At 9600 Bd a character
        // takes about 1.146 ms, so 3.5 characters is about 4.01 ms; at 38400 Bd the fixed 1.75 ms
        // applies instead.
        double charMs = 11000.0 / Math.Max(s.BaudRate, 300); // 1 start + 8 dat + parita + stop ≈ 11 bitů
        // 3,5 znaku – Modbus RTU mezera mezi rámci; nad 19200 Bd pevně 1,75 ms
        _interFrameMs = s.BaudRate > 19200 ? 1.75 : 3.5 * charMs;
    }

    public bool IsOpen { get { var p = Port; try { return p != null && p.IsOpen; } catch { return false; } } }

    public static SerialBus Acquire(string name, ModbusTransportSettings s)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Není zadán sériový port (např. COM3 nebo /dev/ttyUSB0).");
        lock (_buses)
        {
            // The first caller's line settings stay with the bus. A later caller with different
            // settings gets only a warning and uses the existing ones.
            if (!_buses.TryGetValue(name, out var b)) _buses[name] = b = new SerialBus(name, s);
            else if (b._s.BaudRate != s.BaudRate || b._s.Parity != s.Parity || b._s.DataBits != s.DataBits || b._s.StopBits != s.StopBits || b._s.Mode != s.Mode)
                ConsoleLogger.Warn($"[Modbus] {name}: spojení mají různé parametry linky – používám {b._s.Describe()}");
            b._refs++;
            return b;
        }
    }

    public static void Release(SerialBus b)
    {
        // The entry is removed under _buses. The port is then closed under the bus lock, so a
        // transaction in progress finishes first.
        lock (_buses) { if (--b._refs > 0) return; _buses.Remove(b.Name); }
        lock (b.Lock) b.Reset();
    }

    public void EnsureOpen()
    {
        lock (Lock)
        {
            if (IsOpen) return;
            // A port object that exists but is no longer open is dropped before a new one is
            // created.
            Reset();
            var port = new SerialPort(Name, _s.BaudRate, _s.Parity, _s.DataBits, _s.StopBits)
            {
                Handshake = Handshake.None,
                ReadTimeout = 1000,   // nahrazeno TimeoutMs v transakci
                WriteTimeout = 1000,
            };
            port.Open();
            Port = port;
            // Stamping the open time makes the first frame wait a full inter-frame gap.
            MarkFrameEnd();
        }
    }

    /// <summary>
    /// Reset takes no lock itself. All shown callers already hold Lock.
    /// </summary>
    public void Reset()
    {
        var p = Port; Port = null;
        if (p != null)
        {
            try { p.Close(); } catch { }
            try { p.Dispose(); } catch { }
        }
    }

    /// <summary>Modbus RTU vyžaduje mezi rámci klidovou mezeru – dopočteme do 3,5 znaku.</summary>
    public void WaitInterFrame()
    {
        // Interlocked.Read keeps the 64-bit tick value from tearing on 32-bit platforms. Before
        // any stamp the value is 0, so elapsed is huge and nothing waits.
        double elapsed = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastFrameEndTicks)) / (double)TimeSpan.TicksPerMillisecond;
        double wait = _interFrameMs - elapsed;
        // Sleep takes whole milliseconds, so the wait is rounded up: 4.01 ms becomes 5.
        if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait));
    }

    public void MarkFrameEnd() => Interlocked.Exchange(ref _lastFrameEndTicks, DateTime.UtcNow.Ticks);

    /// <summary>Dostupné COM/tty porty – {"COM3","COM5"} nebo {"/dev/ttyUSB0","/dev/serial/by-id/usb-FTDI_..."}.
    /// Do seznamu přidáme i stálé odkazy /dev/serial/by-id a RPi UART /dev/serial0, i když je .NET nevypíše.</summary>
    public static string[] PortNames()
    {
        var list = new List<string>();
        try { list.AddRange(SerialPort.GetPortNames()); } catch { }
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                foreach (string extra in new[] { "/dev/serial0", "/dev/serial1" })
                    if (File.Exists(extra) && !list.Contains(extra)) list.Add(extra);
                if (Directory.Exists("/dev/serial/by-id")) list.AddRange(Directory.GetFiles("/dev/serial/by-id"));
            }
            catch { }
        }
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list.ToArray();
    }
}
