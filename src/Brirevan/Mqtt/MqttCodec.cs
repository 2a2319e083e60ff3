/*
 * Converts between MQTT 3.1.1 wire bytes and small packet and message objects. Read parses the
 * fixed header and remaining length from a stream, and Encode does the reverse. The builders
 * assemble variable headers and payloads for CONNECT, PUBLISH, acknowledgements and SUBSCRIBE on a
 * MemoryStream, then hand the body to Encode. Fields use big-endian 16-bit lengths, and the Read
 * helpers advance a shared index and throw IOException on truncation. Two helpers validate topic
 * filters and match them against topics with + and # wildcards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brirevan.Mqtt;

/// <summary>
/// Raw packet: the type comes from the high nibble of the first byte, the flags from the low
/// nibble, and Body holds the remaining bytes.
/// </summary>
public sealed class MqttPacket
{
    public MqttPacketType Type;
    public byte Flags;
    public byte[] Body;
}

/// <summary>
/// Decoded PUBLISH; PacketId is read only for QoS above 0 and stays 0 otherwise.
/// </summary>
public sealed class MqttMessage
{
    public string Topic;
    public byte[] Payload;
    public int Qos;
    public bool Retain;
    public ushort PacketId;
    /// <summary>
    /// A null payload decodes as an empty string.
    /// </summary>
    public string PayloadText => Encoding.UTF8.GetString(Payload ?? Array.Empty<byte>());
}

/// <summary>Kódování MQTT 3.1.1 paketů – jen to, co Brirevan potřebuje.</summary>
public static class MqttCodec
{
    /// <summary>
    /// 4 MiB plus 1 KiB. A larger remaining length is rejected before the body buffer is allocated.
    /// </summary>
    public const int MaxPacket = 4 * 1024 * 1024 + 1024;

    // ———————————————————————— Čtení paketu

    public static MqttPacket? Read(Stream s)
    {
        int first = s.ReadByte();
        if (first < 0) return null;

        // The remaining length uses 7 bits per byte, least significant first, and the high bit
        // means "more". Bytes 0xC1 0x02 give 65 + 2 × 128 = 321.
        int len = 0, mul = 1;
        int lengthBytes = 0;
        while (true)
        {
            // At most four length bytes are allowed; the fifth check throws before a fifth byte is
            // read.
            if (lengthBytes >= 4) throw new IOException("Chybná délka paketu MQTT.");
            int b = s.ReadByte();
            // End of stream inside the header returns null, the same as a clean end before the
            // first byte.
            if (b < 0) return null;
            len += (b & 0x7f) * mul; mul *= 128;
            if ((b & 0x80) == 0) break;
            lengthBytes++;
        }
        if (len > MaxPacket) throw new IOException("Paket MQTT je příliš velký (" + len + " B).");

        byte[] body = new byte[len];
        int got = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until the body is full; end
        // of stream mid-body returns null.
        while (got < len)
        {
            int n = s.Read(body, got, len - got);
            if (n <= 0) return null;
            got += n;
        }
        return new MqttPacket { Type = (MqttPacketType)(byte)(first >> 4), Flags = (byte)(first & 0x0F), Body = body };
    }

    // ———————————————————————— Výstavba paketu

    public static byte[] Encode(MqttPacketType type, byte flags, byte[] body)
    {
        body = body ?? Array.Empty<byte>();
        // Capacity is body plus 5: one header byte and up to four length bytes.
        var ms = new MemoryStream(body.Length + 5);
        ms.WriteByte((byte)(((byte)type << 4) | (flags & 0x0F)));
        int remaining = body.Length;
        do
        {
            // Reverse of the decoding in Read: 321 writes 65 | 0x80 = 0xC1, then 2. An empty body
            // writes a single 0x00.
            int b = remaining % 128;
            remaining /= 128;
            if (remaining > 0) b |= 0x80;
            ms.WriteByte((byte)b);
        } while (remaining > 0);
        ms.Write(body, 0, body.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// UTF-8 bytes with a 2-byte big-endian length prefix; null writes a zero-length string.
    /// </summary>
    public static void WriteStr(Stream s, string v)
    {
        byte[] b = Encoding.UTF8.GetBytes(v ?? "");
        WriteU16(s, (ushort)b.Length);
        s.Write(b, 0, b.Length);
    }
    public static void WriteBin(Stream s, byte[] b)
    {
        b = b ?? Array.Empty<byte>();
        WriteU16(s, (ushort)b.Length);
        s.Write(b, 0, b.Length);
    }
    public static void WriteU16(Stream s, ushort v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

    // ———————————————————————— Čtení polí

    public static ushort ReadU16(byte[] b, ref int i)
    {
        // Needs two bytes from index i; advances i past them.
        if (i + 2 > b.Length) throw new IOException("Zkrácený paket MQTT.");
        ushort v = (ushort)((b[i] << 8) | b[i + 1]);
        i += 2;
        return v;
    }
    public static string ReadStr(byte[] b, ref int i)
    {
        int n = ReadU16(b, ref i);
        if (i + n > b.Length) throw new IOException("Zkrácený paket MQTT.");
        string v = Encoding.UTF8.GetString(b, i, n);
        i += n;
        return v;
    }
    public static byte[] ReadBin(byte[] b, ref int i)
    {
        int n = ReadU16(b, ref i);
        if (i + n > b.Length) throw new IOException("Zkrácený paket MQTT.");
        byte[] v = new byte[n];
        Buffer.BlockCopy(b, i, v, 0, n);
        i += n;
        return v;
    }

    // ———————————————————————— CONNECT

    public static byte[] Connect(string? clientId, string? user, string? pass,
                                 ushort keepAlive, bool clean,
                                 string? willTopic, byte[]? willPayload, bool willRetain)
    {
        var ms = new MemoryStream();
        // Variable header: protocol name "MQTT" and level 4.
        WriteStr(ms, "MQTT");
        ms.WriteByte(4);                       // 3.1.1
        byte flags = 0;
        // Flag bits: 0x02 clean session, 0x04 will present, 0x08 will QoS 1, 0x20 will retain,
        // 0x80 user name, 0x40 password. A password is sent only together with a user name, even
        // if it is empty.
        if (clean) flags |= 0x02;
        if (!string.IsNullOrEmpty(willTopic)) { flags |= 0x04; if (willRetain) flags |= 0x20; flags |= 0x08; }
        if (!string.IsNullOrEmpty(user)) flags |= 0x80;
        if (!string.IsNullOrEmpty(user) && pass != null) flags |= 0x40;
        ms.WriteByte(flags);
        WriteU16(ms, keepAlive);

        // The payload order is fixed: client id, will topic, will message, user name, password;
        // each optional field appears only when its flag is set.
        WriteStr(ms, clientId ?? "");
        if (!string.IsNullOrEmpty(willTopic))
        {
            WriteStr(ms, willTopic);
            WriteBin(ms, willPayload);
        }
        if (!string.IsNullOrEmpty(user)) WriteStr(ms, user);
        if (!string.IsNullOrEmpty(user) && pass != null) WriteStr(ms, pass);

        return Encode(MqttPacketType.Connect, 0, ms.ToArray());
    }

    // ———————————————————————— PUBLISH

    public static byte[] Publish(string topic, byte[]? payload, int qos, bool retain,
                                 ushort packetId, bool dup)
    {
        var ms = new MemoryStream();
        WriteStr(ms, topic);
        // The packet id is written only for QoS above 0, matching how ParsePublish reads it.
        if (qos > 0) WriteU16(ms, packetId);
        if (payload != null) ms.Write(payload, 0, payload.Length);
        // Bit 3 is DUP, bits 1–2 QoS, bit 0 retain; QoS 1 with retain gives 0b0011.
        byte flags = (byte)((dup ? 1 : 0) << 3 | (qos & 3) << 1 | (retain ? 1 : 0));
        return Encode(MqttPacketType.Publish, flags, ms.ToArray());
    }

    public static MqttMessage ParsePublish(MqttPacket p)
    {
        int i = 0;
        var msg = new MqttMessage
        {
            Qos = (p.Flags >> 1) & 3,
            Retain = (p.Flags & 1) != 0,
        };
        msg.Topic = ReadStr(p.Body, ref i);
        if (msg.Qos > 0) msg.PacketId = ReadU16(p.Body, ref i);
        // The payload is whatever follows the topic and optional id, and it may be empty.
        msg.Payload = new byte[p.Body.Length - i];
        Buffer.BlockCopy(p.Body, i, msg.Payload, 0, msg.Payload.Length);
        return msg;
    }

    // ———————————————————————— PUBACK / SUBSCRIBE

    public static byte[] Ack(MqttPacketType type, ushort packetId)
    {
        var ms = new MemoryStream();
        WriteU16(ms, packetId);
        // PUBREL needs fixed-header flags 0b0010; the other acknowledgements use 0.
        return Encode(type, type == MqttPacketType.PubRel ? (byte)2 : (byte)0, ms.ToArray());
    }

    public static byte[] Subscribe(ushort packetId, IList<KeyValuePair<string, int>> filters)
    {
        var ms = new MemoryStream();
        WriteU16(ms, packetId);
        foreach (var f in filters)
        {
            WriteStr(ms, f.Key);               // topic filter
            // Requested QoS is capped at 1, so 2 is requested as 1.
            ms.WriteByte((byte)Math.Min(1, f.Value));   // QoS (0 nebo 1)
        }
        // SUBSCRIBE requires fixed-header flags 0b0010.
        return Encode(MqttPacketType.Subscribe, 0b0010 /*QoS 1*/, ms.ToArray());
    }

    // ———— Filtr vs téma

    /// <summary>Je filtr platný? (`+` a `#` jen jako celý segment, `#` jen na konci)</summary>
    public static bool IsValidFilter(string f)
    {
        // Empty filters and filters longer than 65535 characters are invalid.
        if (string.IsNullOrEmpty(f) || f.Length > 65535) return false;
        var segs = f.Split('/');
        for (int i = 0; i < segs.Length; i++)
        {
            string s = segs[i];
            // "#" is allowed only as the whole last segment and "+" only as a whole segment: "a/#"
            // passes, while "a/#/b" and "a/b#" fail.
            if (s.Contains("#") && (s != "#" || i != segs.Length - 1)) return false;
            if (s.Contains("+") && s != "+") return false;
        }
        return true;
    }

    public static bool TopicMatches(string? filter, string? topic)
    {
        if (filter is null || topic is null) return false;
        // Exact equality matches even for $ topics.
        if (filter == topic) return true;
        // Topics beginning with $ match only filters that also begin with $, so "#" does not match
        // "$SYS/x".
        if (topic.StartsWith("$") && !filter.StartsWith("$")) return false;   // MQTT §4.7.2
        var fs = filter.Split('/');
        var ts = topic.Split('/');
        for (int i = 0; i < fs.Length; i++)
        {
            // "#" matches the rest, including zero further levels: filter "a/#" matches topic "a"
            // because "#" is checked before the length test.
            if (fs[i] == "#") return true;
            if (i >= ts.Length) return false;
            if (fs[i] != "+" && fs[i] != ts[i]) return false;
        }
        // Without "#" the level counts must be equal, so "a/+" does not match "a/b/c".
        return fs.Length == ts.Length;
    }
}
