// Stand-in for the outside library S7.Net (Siemens S7 client), which no package registry here
// serves. Own code, written from DormeLor's callers and the S7 protocol, with only the members
// DormeLor calls: ISO-on-TCP (RFC 1006, TCP port 102 unless given), COTP connection request with
// the TSAPs of the CPU type, S7 setup communication (PDU size), read var / write var split to the
// PDU size, SZL read of the CPU state, big-endian decoding and S7 STRING / WSTRING.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace S7.Net
{
    /// <summary>CPU family. Only the name is shown; it picks the TSAPs of the connection.</summary>
    public enum CpuType { S7200, Logo0BA8, S7300, S7400, S71200, S71500 }

    /// <summary>Memory area. The values are the S7 area codes sent on the wire.</summary>
    public enum DataType { Input = 0x81, Output = 0x82, Memory = 0x83, DataBlock = 0x84, Timer = 0x1D, Counter = 0x1C }

    /// <summary>How <see cref="Plc.Read"/> decodes the bytes it reads.</summary>
    public enum VarType { Byte, Word, Int, DInt, Real, S7String, S7WString }

    /// <summary>One S7 connection to a PLC on TCP port 102 or the port given. Errors throw an Exception with a readable message.</summary>
    public class Plc : IDisposable
    {
        private const int IsoTcpPort = 102;
        private const int ReadOverhead = 18;   // Ack-Data header 12 + param 2 + item header 4
        private const int WriteOverhead = 28;  // Job header 10 + param 14 + item header 4

        private readonly CpuType _cpu;
        private readonly string _ip;
        private readonly int _port;
        private readonly short _rack, _slot;
        private TcpClient _client;
        private NetworkStream _stream;
        private ushort _pduRef;

        public Plc(CpuType cpu, string ip, short rack, short slot) : this(cpu, ip, IsoTcpPort, rack, slot) { }

        public Plc(CpuType cpu, string ip, int port, short rack, short slot)
        {
            _cpu = cpu;
            _ip = ip;
            _port = port;
            _rack = rack;
            _slot = slot;
        }

        /// <summary>Receive timeout in ms (also bounds the TCP connect); 0 waits without limit.</summary>
        public int ReadTimeout { get; set; } = 10000;

        /// <summary>Send timeout in ms; 0 waits without limit.</summary>
        public int WriteTimeout { get; set; } = 10000;

        /// <summary>PDU length negotiated in Open.</summary>
        public int MaxPDUSize { get; private set; }

        /// <summary>True while the socket is open; a transport error closes it.</summary>
        public bool IsConnected => _client != null && _client.Connected;

        /// <summary>Connects: TCP, COTP connection request, S7 setup communication.</summary>
        public void Open()
        {
            Close();
            var client = new TcpClient { NoDelay = true };
            _client = client;
            try
            {
                var connect = client.ConnectAsync(_ip, _port);
                if (!connect.Wait(ReadTimeout > 0 ? ReadTimeout : Timeout.Infinite))
                    throw new TimeoutException("TCP connect timed out");
                client.ReceiveTimeout = ReadTimeout;
                client.SendTimeout = WriteTimeout;
                _stream = client.GetStream();

                // COTP CR: TPDU size 1024 (C0), calling TSAP (C1), called TSAP (C2).
                var (local, remote) = Tsaps();
                SendTpkt(new byte[] { 17, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A,
                    0xC1, 2, (byte)(local >> 8), (byte)local, 0xC2, 2, (byte)(remote >> 8), (byte)remote });
                var cc = ReceiveTpkt();
                if (cc.Length < 2 || cc[1] != 0xD0)
                    throw new Exception("PLC refused the ISO connection (check rack/slot and CPU type)");

                // Setup communication: 1 parallel job each way, ask for a 960-byte PDU.
                var reply = Call(1, new byte[] { 0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0 }, Array.Empty<byte>());
                if (reply.ParamLength < 8 || reply.Pdu[reply.Param] != 0xF0)
                    throw new Exception("Unexpected answer to S7 setup communication");
                MaxPDUSize = BinaryPrimitives.ReadUInt16BigEndian(reply.Pdu.AsSpan(reply.Param + 6));
                if (MaxPDUSize <= WriteOverhead)
                    throw new Exception($"PLC negotiated an unusable PDU size {MaxPDUSize}");
            }
            catch (Exception ex)
            {
                Close();
                throw new Exception($"Cannot connect to PLC {_ip}:{_port}: {ex.GetBaseException().Message}", ex);
            }
        }

        /// <summary>Closes the connection; the Plc can be opened again.</summary>
        public void Close()
        {
            var client = _client;
            _client = null;
            _stream = null;
            client?.Dispose();
        }

        public void Dispose() => Close();

        /// <summary>CPU mode byte from SZL 0x0424 (0x08 RUN, 0x04 STOP).</summary>
        public byte ReadStatus()
        {
            var reply = Call(7, new byte[] { 0x00, 0x01, 0x12, 0x04, 0x11, 0x44, 0x01, 0x00 },
                                new byte[] { 0xFF, 0x09, 0x00, 0x04, 0x04, 0x24, 0x00, 0x00 });
            if (reply.ParamLength >= 12)
            {
                int err = BinaryPrimitives.ReadUInt16BigEndian(reply.Pdu.AsSpan(reply.Param + 10));
                if (err != 0) throw new Exception($"SZL read refused by PLC (error 0x{err:X4})");
            }
            // Data: return code, transport, length, then SZL id, index, record length, record count, records.
            int d = reply.Data;
            if (reply.DataLength < 16 || reply.Pdu[d] != 0xFF)
                throw new Exception("SZL 0x0424 not available: " + ItemError(reply.DataLength > 0 ? reply.Pdu[d] : (byte)0));
            return reply.Pdu[d + 12 + 3];
        }

        /// <summary>
        /// Reads one value (count 1) or an array of count values, decoded big-endian. For S7String
        /// and S7WString, count is the declared string length and a string is returned.
        /// </summary>
        public object Read(DataType dataType, int db, int startByte, VarType varType, int count)
        {
            switch (varType)
            {
                case VarType.Byte:
                    var bytes = ReadBytes(dataType, db, startByte, count);
                    return count == 1 ? bytes[0] : bytes;
                case VarType.Word:
                    return Values(ReadBytes(dataType, db, startByte, 2 * count), 2, s => BinaryPrimitives.ReadUInt16BigEndian(s));
                case VarType.Int:
                    return Values(ReadBytes(dataType, db, startByte, 2 * count), 2, s => BinaryPrimitives.ReadInt16BigEndian(s));
                case VarType.DInt:
                    return Values(ReadBytes(dataType, db, startByte, 4 * count), 4, s => BinaryPrimitives.ReadInt32BigEndian(s));
                case VarType.Real:
                    return Values(ReadBytes(dataType, db, startByte, 4 * count), 4, s => BinaryPrimitives.ReadSingleBigEndian(s));
                case VarType.S7String:
                    return DecodeS7String(ReadBytes(dataType, db, startByte, count + 2));
                case VarType.S7WString:
                    return DecodeS7WString(ReadBytes(dataType, db, startByte, 4 + 2 * count));
                default:
                    throw new ArgumentException($"VarType {varType} is not supported");
            }
        }

        /// <summary>
        /// Reads count bytes, in as many requests as the PDU size needs. For Timer and Counter,
        /// startByte is the first timer/counter number and count their number (2 bytes each).
        /// </summary>
        public byte[] ReadBytes(DataType dataType, int db, int startByte, int count)
        {
            int unit = IsTimerOrCounter(dataType) ? 2 : 1;
            var result = new byte[count * unit];
            int maxUnits = (MaxPDUSize - ReadOverhead) / unit;
            for (int done = 0; done < count;)
            {
                int n = Math.Min(maxUnits, count - done);
                ReadChunk(dataType, db, startByte + done, n, unit).CopyTo(result, done * unit);
                done += n;
            }
            return result;
        }

        /// <summary>Writes a byte, short, ushort, int, float (big-endian) or an S7 STRING.</summary>
        public void Write(DataType dataType, int db, int startByte, object value)
        {
            byte[] bytes;
            switch (value)
            {
                case byte b: bytes = new[] { b }; break;
                case short s: bytes = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(bytes, s); break;
                case ushort u: bytes = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(bytes, u); break;
                case int i: bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, i); break;
                case float f: bytes = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(bytes, f); break;
                case string text:
                    // Keep the declared maximum the PLC holds in the first header byte; 0 means
                    // an uninitialised string, which gets the largest length, 254.
                    int max = ReadBytes(dataType, db, startByte, 1)[0];
                    bytes = EncodeS7String(text, max == 0 ? 254 : max);
                    break;
                default:
                    throw new ArgumentException($"Cannot write a value of type {value?.GetType().Name ?? "null"} to the PLC");
            }
            WriteBytes(dataType, db, startByte, bytes);
        }

        /// <summary>Writes the bytes as they are, in as many requests as the PDU size needs.</summary>
        public void WriteBytes(DataType dataType, int db, int startByte, byte[] bytes)
        {
            for (int done = 0; done < bytes.Length;)
            {
                int n = Math.Min(MaxPDUSize - WriteOverhead, bytes.Length - done);
                WriteItem(Item(dataType, db, (startByte + done) * 8, n, 0x02), 0x04, n * 8, bytes.AsSpan(done, n), Where(dataType, db, startByte + done));
                done += n;
            }
        }

        /// <summary>Writes one bit (transport size BIT, address byte·8+bit).</summary>
        public void WriteBit(DataType dataType, int db, int startByte, int bitAdr, bool value)
        {
            if (bitAdr < 0 || bitAdr > 7) throw new ArgumentException($"Bit number {bitAdr} is outside 0-7");
            WriteItem(Item(dataType, db, startByte * 8 + bitAdr, 1, 0x01), 0x03, 1, new[] { (byte)(value ? 1 : 0) },
                      Where(dataType, db, startByte) + "." + bitAdr);
        }

        // ---- S7 values ----

        internal static string DecodeS7String(byte[] raw)
        {
            int len = Math.Min(Math.Min(raw[1], raw[0] == 0 ? raw[1] : raw[0]), raw.Length - 2);
            return Encoding.Latin1.GetString(raw, 2, len);
        }

        internal static string DecodeS7WString(byte[] raw)
        {
            int max = BinaryPrimitives.ReadUInt16BigEndian(raw);
            int cur = BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(2));
            int len = Math.Min(Math.Min(cur, max == 0 ? cur : max), (raw.Length - 4) / 2);
            return Encoding.BigEndianUnicode.GetString(raw, 4, 2 * len);
        }

        internal static byte[] EncodeS7String(string text, int max)
        {
            var chars = Encoding.Latin1.GetBytes(text.Length > max ? text.Substring(0, max) : text);
            var bytes = new byte[2 + chars.Length];
            bytes[0] = (byte)max;
            bytes[1] = (byte)chars.Length;
            chars.CopyTo(bytes, 2);
            return bytes;
        }

        private static object Values<T>(byte[] raw, int size, Func<ReadOnlySpan<byte>, T> decode)
        {
            var values = new T[raw.Length / size];
            for (int i = 0; i < values.Length; i++) values[i] = decode(raw.AsSpan(i * size, size));
            return values.Length == 1 ? values[0] : values;
        }

        // ---- Read var / write var ----

        private static bool IsTimerOrCounter(DataType dataType) => dataType == DataType.Timer || dataType == DataType.Counter;

        /// <summary>Request item: any-pointer (12 0A 10), transport size, count, DB, area, 3-byte address.</summary>
        private static byte[] Item(DataType area, int db, int address, int count, byte transport)
        {
            if (area != DataType.DataBlock) db = 0;
            return new byte[] { 0x12, 0x0A, 0x10, transport, (byte)(count >> 8), (byte)count, (byte)(db >> 8), (byte)db,
                                (byte)area, (byte)(address >> 16), (byte)(address >> 8), (byte)address };
        }

        private byte[] ReadChunk(DataType area, int db, int start, int units, int unit)
        {
            // Timers and counters are addressed by number, with their own transport size.
            var item = IsTimerOrCounter(area) ? Item(area, db, start, units, (byte)area) : Item(area, db, start * 8, units, 0x02);
            var reply = Call(1, Concat(new byte[] { 0x04, 0x01 }, item), Array.Empty<byte>());
            int d = reply.Data;
            if (reply.DataLength < 1 || reply.Pdu[d] != 0xFF)
                throw new Exception($"Read {Where(area, db, start)} failed: {ItemError(reply.DataLength > 0 ? reply.Pdu[d] : (byte)0)}");
            byte ts = reply.Pdu[d + 1];
            int len = BinaryPrimitives.ReadUInt16BigEndian(reply.Pdu.AsSpan(d + 2));
            if (ts == 0x03 || ts == 0x04 || ts == 0x05) len = (len + 7) / 8;  // these give the length in bits
            int want = units * unit;
            if (len < want || reply.DataLength < 4 + want)
                throw new Exception($"Read {Where(area, db, start)}: PLC returned {len} of {want} bytes");
            return reply.Pdu.AsSpan(d + 4, want).ToArray();
        }

        private void WriteItem(byte[] item, byte transport, int length, ReadOnlySpan<byte> value, string where)
        {
            var data = new byte[4 + value.Length];
            data[1] = transport;
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)length);
            value.CopyTo(data.AsSpan(4));
            var reply = Call(1, Concat(new byte[] { 0x05, 0x01 }, item), data);
            byte rc = reply.DataLength > 0 ? reply.Pdu[reply.Data] : (byte)0;
            if (rc != 0xFF)
                throw new Exception($"Write {where} failed: {ItemError(rc)}");
        }

        private static string Where(DataType area, int db, int start) =>
            area == DataType.DataBlock ? $"DB{db} byte {start}" : $"{area} {start}";

        private static string ItemError(byte rc) => rc switch
        {
            0x01 => "hardware fault",
            0x03 => "access denied",
            0x05 => "address out of range",
            0x06 => "data type not supported",
            0x07 => "data type inconsistent",
            0x0A => "object does not exist (check the DB number and size)",
            _ => $"return code 0x{rc:X2}"
        };

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }

        // ---- S7 PDU exchange over COTP / TPKT ----

        private readonly struct Reply
        {
            public Reply(byte[] pdu, int param, int paramLength, int dataLength)
            { Pdu = pdu; Param = param; ParamLength = paramLength; DataLength = dataLength; }
            public byte[] Pdu { get; }
            public int Param { get; }
            public int ParamLength { get; }
            public int Data => Param + ParamLength;
            public int DataLength { get; }
        }

        /// <summary>Sends a job (ROSCTR 1) or userdata (7) PDU and returns the PLC's answer.</summary>
        private Reply Call(byte rosctr, byte[] param, byte[] data)
        {
            if (_stream == null) throw new InvalidOperationException($"Not connected to PLC {_ip}");
            ushort pduRef = ++_pduRef;
            var pdu = new byte[10 + param.Length + data.Length];
            pdu[0] = 0x32;
            pdu[1] = rosctr;
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(4), pduRef);
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(6), (ushort)param.Length);
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(8), (ushort)data.Length);
            param.CopyTo(pdu, 10);
            data.CopyTo(pdu, 10 + param.Length);

            byte[] reply;
            try
            {
                var frame = new byte[3 + pdu.Length];
                frame[0] = 2; frame[1] = 0xF0; frame[2] = 0x80;  // COTP DT, last data unit
                pdu.CopyTo(frame, 3);
                SendTpkt(frame);
                reply = ReceiveS7();
                if (reply.Length < 10 || reply[0] != 0x32 || BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(4)) != pduRef)
                    throw new IOException("unexpected S7 answer");
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // The stream can't be trusted any more: close, so IsConnected is false and the caller reconnects.
                Close();
                throw new Exception($"Connection to PLC {_ip} lost: {ex.GetBaseException().Message}", ex);
            }

            int header = reply[1] == 2 || reply[1] == 3 ? 12 : 10;
            if (header == 12 && reply.Length >= 12 && (reply[10] != 0 || reply[11] != 0))
                throw new Exception($"PLC answered with S7 error class 0x{reply[10]:X2} code 0x{reply[11]:X2}");
            int paramLength = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(6));
            int dataLength = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(8));
            if (reply.Length < header + paramLength + dataLength)
                throw new Exception("Truncated S7 answer from PLC");
            return new Reply(reply, header, paramLength, dataLength);
        }

        private (ushort local, ushort remote) Tsaps() => _cpu switch
        {
            CpuType.S7200 => (0x1000, 0x1001),
            CpuType.Logo0BA8 => (0x0100, 0x0200),
            _ => (0x0100, (ushort)(0x0300 + _rack * 32 + _slot))
        };

        private void SendTpkt(byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            frame[0] = 3;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)frame.Length);
            payload.CopyTo(frame, 4);
            _stream.Write(frame, 0, frame.Length);
        }

        /// <summary>One TPKT; returns what follows its 4-byte header (the COTP TPDU).</summary>
        private byte[] ReceiveTpkt()
        {
            var head = ReadExactly(4);
            if (head[0] != 3) throw new IOException("not an ISO-on-TCP (TPKT) frame");
            int length = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2));
            if (length < 7) throw new IOException($"bad TPKT length {length}");
            return ReadExactly(length - 4);
        }

        /// <summary>Collects COTP data units up to the one marked last, and returns the S7 PDU.</summary>
        private byte[] ReceiveS7()
        {
            var pdu = new MemoryStream();
            while (true)
            {
                var tpdu = ReceiveTpkt();
                int headerLength = tpdu[0] + 1;
                if (tpdu[1] != 0xF0 || headerLength > tpdu.Length) throw new IOException("unexpected COTP unit");
                pdu.Write(tpdu, headerLength, tpdu.Length - headerLength);
                if ((tpdu[2] & 0x80) != 0) return pdu.ToArray();
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            _stream.ReadExactly(buffer, 0, count);  // throws EndOfStreamException (an IOException) when the PLC closes
            return buffer;
        }
    }
}

namespace S7.Net.Types
{
    /// <summary>S7 WSTRING: [max length, current length] as big-endian words, then UTF-16BE characters.</summary>
    public static class S7WString
    {
        /// <summary>Text longer than reservedLength is cut to it.</summary>
        public static byte[] ToByteArray(string value, int reservedLength)
        {
            var chars = Encoding.BigEndianUnicode.GetBytes(value.Length > reservedLength ? value.Substring(0, reservedLength) : value);
            var bytes = new byte[4 + chars.Length];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)reservedLength);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)(chars.Length / 2));
            chars.CopyTo(bytes, 4);
            return bytes;
        }
    }
}
