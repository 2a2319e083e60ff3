/*
 * Reads and writes Sparkplug B MQTT topics and protobuf payloads with a hand-written protobuf
 * codec. ParseTopic splits a topic into group, message type, edge and optional device. Decode
 * walks the outer payload with a Reader and hands each metrics sub-message to DecodeMetric, which
 * normalizes the raw wire value through Typed according to DataType. ToJson renders name/value
 * pairs as an indented JSON object, and EncodeCommand builds a single-metric write payload through
 * the WriteKey/WriteVarint/WriteRaw helpers. A Reader is a cursor over a byte range; sub-readers
 * share the same array but check bounds against their own end.
 */
using System.Text.Encodings.Web;

namespace DormeLor.Drivers.Gateway;

/// <summary>
/// Sparkplug B — protobuf payload a parsování topiků. Bez externích závislostí,
/// protobuf se čte a zapisuje ručně.
///
/// Topic: spBv1.0/{group}/{NBIRTH|NDEATH|DBIRTH|DDEATH|NDATA|DDATA|NCMD|DCMD}/{edge}[/{device}].
/// Payload: Payload { uint64 timestamp=1; repeated Metric metrics=2; uint64 seq=3; }.
/// </summary>
public static class Sparkplug
{
    /// <summary>
    /// Required first topic segment; ParseTopic rejects any topic that starts with something else.
    /// </summary>
    public const string Namespace = "spBv1.0";

    public sealed class Metric
    {
        public string? Name;
        public ulong? Alias;
        /// <summary>
        /// Metric field 4; stays 0 when absent, and Typed then returns the raw value unchanged.
        /// </summary>
        public uint DataType;
        public bool IsNull;
        public bool IsHistorical;
        /// <summary>Typovaná hodnota nebo null.</summary>
        public object? Value;
    }

    public sealed class Topic
    {
        public string Group = null!, Type = null!, Edge = null!;
        public string? Device;

        /// <summary>
        /// True for four-segment topics, since ParseTopic leaves Device null there.
        /// </summary>
        public bool IsNode => string.IsNullOrEmpty(Device);

        /// <summary>MQTT filtr celé EoN hrany (případně zařízení).</summary>
        public string TagFilter => $"{Namespace}/{Group}/+/{Edge}" + (IsNode ? "" : $"/{Device}");
        /// <summary>
        /// Same key for a node and all its devices, e.g. "spBv1.0/G1/DDATA/E1/D1" gives "G1/E1".
        /// </summary>
        public string NodeKey => Group + "/" + Edge;
    }

    public static Topic? ParseTopic(string topic)
    {
        var s = (topic ?? "").Split('/');
        // A null topic becomes one empty segment and returns null; the type segment is not
        // validated, and empty segments are accepted.
        if (s.Length < 4 || s.Length > 5 || s[0] != Namespace) return null;
        return new Topic { Group = s[1], Type = s[2], Edge = s[3], Device = s.Length == 5 ? s[4] : null };
    }

    // ─────────────────── dekódování payloadu ───────────────────

    public static List<Metric>? Decode(byte[] data, out ulong? seq, out string? error)
    {
        seq = null;
        error = null;
        var metrics = new List<Metric>();
        try
        {
            var r = new Reader(data, 0, data.Length);
            while (r.More)
            {
                r.Tag(out var field, out var wire);
                // Metrics are field 2 (length-delimited) and seq is field 3 (varint); the
                // timestamp, other fields and wire-type mismatches are skipped.
                if (field == 2 && wire == 2) metrics.Add(DecodeMetric(r.Sub()));
                else if (field == 3 && wire == 0) seq = r.Varint();
                else r.Skip(wire);
            }
            // An empty array yields an empty list and a null seq.
            return metrics;
        }
        catch (Exception ex)
        {
            // Any failure (truncation, bad length, unknown wire type) discards the metrics decoded
            // so far and returns null.
            error = "Neplatná zpráva Sparkplug B: " + ex.Message;
            return null;
        }
    }

    static Metric DecodeMetric(Reader r)
    {
        var m = new Metric();
        while (r.More)
        {
            r.Tag(out var field, out var wire);
            switch (field)
            {
                case 1: m.Name = r.String(); break;
                case 2: m.Alias = r.Varint(); break;
                case 4: m.DataType = (uint)r.Varint(); break;
                case 5: m.IsHistorical = r.Varint() != 0; break;
                case 7: m.IsNull = r.Varint() != 0; break;
                // The 32-bit field is truncated and widened, so a sign-extended -1
                // (0xFFFFFFFFFFFFFFFF) is stored as 4294967295; Typed restores the sign per
                // DataType.
                case 10: m.Value = (ulong)(uint)r.Varint(); break;
                case 11: m.Value = r.Varint(); break;
                // Float is widened to double, so later code only ever sees double for floating
                // values.
                case 12: m.Value = (double)BitConverter.ToSingle(r.Fixed(4)); break;
                case 13: m.Value = BitConverter.ToDouble(r.Fixed(8)); break;
                case 14: m.Value = r.Varint() != 0; break;
                case 15: m.Value = r.String(); break;
                default: r.Skip(wire); break;
            }
        }
        // Conversion runs after the loop because DataType may follow the value in the stream.
        m.Value = Typed(m);
        return m;
    }

    static object? Typed(Metric m)
    {
        if (m.IsNull || m.Value == null) return null;
        // Signed types reinterpret the low bits, e.g. DataType 1 with stored 200 becomes (sbyte)
        // -56, and DataType 3 with 4294967295 becomes -1.
        return m.DataType switch
        {
            1 => (long)(sbyte)Convert.ToUInt64(m.Value),   // Int8
            2 => (long)(short)Convert.ToUInt64(m.Value),   // Int16
            3 => (long)(int)Convert.ToUInt64(m.Value),     // Int32
            4 => (long)Convert.ToUInt64(m.Value),          // Int64
            5 or 6 or 7 or 8 => Convert.ToUInt64(m.Value), // UInt8..64
            13 => TimeString(Convert.ToUInt64(m.Value)),   // DateTime, UTC ms
            _ => m.Value                                   // Float/Double/Boolean/String/Text
        };
    }

    static string? TimeString(ulong ms)
    {
        // Milliseconds outside the DateTimeOffset range throw, and the catch turns that into null.
        try { return DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    // ─────────────────── výstup ───────────────────

    /// <summary>
    /// Sparkplug hodnoty jako JSON objekt, klíče v pořadí vstupu.
    /// NaN a nekonečna se zapisují jako null.
    /// </summary>
    public static string ToJson(IEnumerable<KeyValuePair<string, object?>> values)
    {
        // The writer's inner using disposes and flushes it before ms.ToArray reads the buffer.
        using var ms = new MemoryStream();
        using (var w = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions
        {
            Indented = true,
            // Názvy metrik běžně nesou znaky, které výchozí kodér escapuje jako \uXXXX.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            w.WriteStartObject();
            foreach (var kv in values)
            {
                switch (kv.Value)
                {
                    case null: w.WriteNull(kv.Key); break;
                    case bool b: w.WriteBoolean(kv.Key, b); break;
                    case long l: w.WriteNumber(kv.Key, l); break;
                    case ulong u: w.WriteNumber(kv.Key, u); break;
                    // Utf8JsonWriter refuses non-finite numbers, so they are written as null
                    // instead of throwing.
                    case double dv when double.IsNaN(dv) || double.IsInfinity(dv): w.WriteNull(kv.Key); break;
                    case double dv: w.WriteNumber(kv.Key, dv); break;
                    // Strings and any other type fall back to their invariant-culture text.
                    default: w.WriteString(kv.Key, Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture)); break;
                }
            }
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    // ─────────────────── kódování NCMD/DCMD ───────────────────

    /// <summary>
    /// Payload pro zápis jedné metriky. DataType když není zadaný, odvodí se
    /// z CLR hodnoty.
    /// </summary>
    public static byte[] EncodeCommand(string name, uint dataType, object? value)
    {
        // Inference: bool becomes 11 (Boolean), string 12 (String), double or float 10 (Double),
        // anything else including null 4 (Int64); e.g. int 42 is sent as field 11 varint 42.
        if (dataType == 0) dataType = value is bool ? 11u : value is string ? 12u : value is double or float ? 10u : 4u;
        using var metric = new MemoryStream();
        WriteString(metric, 1, name);
        // Metric timestamp, field 3, in UTC milliseconds.
        WriteVarint(metric, 3, (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        WriteVarint(metric, 4, dataType);
        switch (dataType)
        {
            // Truncated to 32 bits and sent unsigned, so -1 is written as 0xFFFFFFFF, the form
            // DecodeMetric's (uint) cast reads back.
            case 1: case 2: case 3: WriteVarint(metric, 10, (uint)(int)Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture)); break;
            case 5: case 6: case 7: WriteVarint(metric, 10, Convert.ToUInt32(value, System.Globalization.CultureInfo.InvariantCulture)); break;
            // A negative Int64 goes out as its two's-complement, ten-byte varint.
            case 4: WriteVarint(metric, 11, (ulong)Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture)); break;
            case 8: case 13: WriteVarint(metric, 11, Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture)); break;
            // Float is fixed32 (wire 5) in field 12; Double is fixed64 (wire 1) in field 13.
            case 9: WriteKey(metric, 12, 5); metric.Write(BitConverter.GetBytes(Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture)), 0, 4); break;
            case 10: WriteKey(metric, 13, 1); metric.Write(BitConverter.GetBytes(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)), 0, 8); break;
            case 11: WriteVarint(metric, 14, Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture) ? 1u : 0u); break;
            // String (12) and any unrecognized code are sent as text in field 15; a null value
            // becomes an empty string.
            default: WriteString(metric, 15, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); break;
        }
        using var payload = new MemoryStream();
        // The outer payload carries its timestamp (field 1) and the metric as field 2, with no
        // seq.
        WriteVarint(payload, 1, (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        WriteBytes(payload, 2, metric.ToArray());
        return payload.ToArray();
    }

    /// <summary>
    /// Key is field shifted left three bits, OR the wire type; e.g. field 2 wire 2 gives 0x12.
    /// </summary>
    static void WriteKey(Stream s, int field, int wire) => WriteRaw(s, (ulong)(field << 3 | wire));
    static void WriteVarint(Stream s, int field, ulong v) { WriteKey(s, field, 0); WriteRaw(s, v); }
    static void WriteString(Stream s, int field, string? v) => WriteBytes(s, field, System.Text.Encoding.UTF8.GetBytes(v ?? ""));
    static void WriteBytes(Stream s, int field, byte[] b)
    {
        WriteKey(s, field, 2);
        WriteRaw(s, (ulong)b.Length);
        s.Write(b, 0, b.Length);
    }
    static void WriteRaw(Stream s, ulong v)
    {
        // Seven bits per byte, lowest first, with the high bit marking continuation; e.g. 300
        // becomes 0xAC 0x02.
        while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
        s.WriteByte((byte)v);
    }

    /// <summary>Čtečka protobuf zpráv (jen to, co Sparkplug B používá).</summary>
    sealed class Reader
    {
        readonly byte[] _b;
        /// <summary>
        /// Read position inside the half-open range up to _end.
        /// </summary>
        int _p;
        readonly int _end;

        public Reader(byte[] b, int start, int end) { _b = b; _p = start; _end = end; }
        public bool More => _p < _end;

        public ulong Varint()
        {
            ulong v = 0;
            int shift = 0;
            while (true)
            {
                // Running out of bytes before a byte without its continuation bit means the data
                // was truncated.
                if (_p >= _end) throw new InvalidDataException("zkrácená data");
                byte b = _b[_p++];
                v |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return v;
                shift += 7;
                // Allows at most ten bytes, the longest a 64-bit varint can be.
                if (shift > 63) throw new InvalidDataException("příliš dlouhé číslo");
            }
        }

        public void Tag(out int field, out int wire)
        {
            var key = Varint();
            field = (int)(key >> 3);
            wire = (int)(key & 7);
        }

        public byte[] Fixed(int n)
        {
            // Reading past this reader's end, not just past the array, counts as truncation.
            if (_p + n > _end) throw new InvalidDataException("zkrácená data");
            var b = new byte[n];
            Array.Copy(_b, _p, b, 0, n);
            _p += n;
            return b;
        }

        int Len()
        {
            var l = Varint();
            // Lengths must fit inside this reader's remaining range, so a nested message can never
            // reach past its parent.
            if (l > (ulong)(_end - _p)) throw new InvalidDataException("délka mimo zprávu");
            return (int)l;
        }

        public Reader Sub()
        {
            var n = Len();
            // The sub-reader shares the array, and the parent skips past it, so the parent stays
            // aligned however much the sub-reader reads.
            var r = new Reader(_b, _p, _p + n);
            _p += n;
            return r;
        }

        public string String()
        {
            var n = Len();
            // Invalid UTF-8 sequences are replaced with U+FFFD by the default decoder rather than
            // raising.
            var s = System.Text.Encoding.UTF8.GetString(_b, _p, n);
            _p += n;
            return s;
        }

        public void Skip(int wire)
        {
            switch (wire)
            {
                case 0: Varint(); break;
                case 1: Fixed(8); break;
                case 2: _p += Len(); break;
                case 5: Fixed(4); break;
                // Group wire types 3 and 4, and any other unknown code, abort decoding; Decode
                // turns this into its error message.
                default: throw new InvalidDataException("neznámý typ pole " + wire);
            }
        }
    }
}
