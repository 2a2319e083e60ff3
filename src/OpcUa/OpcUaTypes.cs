/*
 * Serializes OPC UA values into their binary wire form. UaNodeId identifies a node by namespace
 * plus a numeric, string or GUID key, and compares by value. UaVariant carries a typed scalar or a
 * one-dimensional array. UaEncoder appends each primitive or structure to one in-memory
 * little-endian buffer. Callers write fields in the order the message layout needs and then take
 * the bytes with ToArray, since the encoder adds no framing of its own.
 */
using System;
using System.Text;

namespace DormeLor.OpcUa;

/// <summary>Identifikátor uzlu. Namespace index (NamespaceIndex) a typ identifikátoru.</summary>
internal sealed class UaNodeId : IEquatable<UaNodeId>
{
    public ushort Namespace;
    public UaIdType IdType;
    public uint Numeric;
    public string String;
    public Guid Guid;

    /// <summary>
    /// Each factory sets only the field that matches IdType; the other key fields keep their
    /// defaults and are ignored by Equals, GetHashCode and ToString.
    /// </summary>
    public static UaNodeId FromNumeric(ushort ns, uint id) => new UaNodeId { Namespace = ns, IdType = UaIdType.Numeric, Numeric = id };
    public static UaNodeId FromString(ushort ns, string id) => new UaNodeId { Namespace = ns, IdType = UaIdType.String, String = id };
    public static UaNodeId FromGuid(ushort ns, Guid id) => new UaNodeId { Namespace = ns, IdType = UaIdType.Guid, Guid = id };
    public static readonly UaNodeId Null = FromNumeric(0, 0);
    /// <summary>
    /// A string id counts as null when it is null or empty, and a numeric id only when it is zero,
    /// whatever its namespace.
    /// </summary>
    public bool IsNull => (IdType == UaIdType.Numeric && Numeric == 0) || (IdType == UaIdType.String && string.IsNullOrEmpty(String));

    public bool Equals(UaNodeId o)
    {
        if (o == null) return false;
        // Namespace and id kind must match first, so ns=0;i=5 and ns=1;i=5 differ, and a numeric 5
        // never equals a string "5".
        if (Namespace != o.Namespace || IdType != o.IdType) return false;
        switch (IdType)
        {
            case UaIdType.Numeric: return Numeric == o.Numeric;
            // Ordinal comparison, so ids that differ only in case or culture are unequal.
            case UaIdType.String: return string.Equals(String, o.String, StringComparison.Ordinal);
            case UaIdType.Guid: return Guid == o.Guid;
            default: return false;
        }
    }
    public override bool Equals(object obj) => Equals(obj as UaNodeId);
    public override int GetHashCode()
    {
        // Mixes namespace and kind, then XORs in only the key that Equals compares, so equal ids
        // always get equal hashes.
        int h = Namespace * 397 + (int)IdType;
        switch (IdType)
        {
            case UaIdType.Numeric: return h ^ (int)Numeric;
            case UaIdType.String: return h ^ (String ?? "").GetHashCode();
            case UaIdType.Guid: return h ^ Guid.GetHashCode();
            default: return h;
        }
    }
    public override string ToString()
    {
        switch (IdType)
        {
            // For example, namespace 2 with numeric 1000 gives ns=2;i=1000.
            case UaIdType.Numeric: return $"ns={Namespace};i={Numeric}";
            case UaIdType.String: return $"ns={Namespace};s={String}";
            case UaIdType.Guid: return $"ns={Namespace};g={Guid}";
            default: return $"ns={Namespace};?";
        }
    }
}

/// <summary>Hodnota typu Variant; jediná kompozitní věc je jednorozměrné pole.</summary>
internal struct UaVariant
{
    public byte BuiltinType;      // UA type byte (0=invalid ... 22=ExtensionObject)
    public bool IsArray;          // per-prvek typ v BuiltinType
    public object Value;          // běžné objekty + uint/double; null = invalid
    public static UaVariant Scalar(byte type, object value) => new UaVariant { BuiltinType = type, IsArray = false, Value = value };
    /// <summary>
    /// Type byte 0 with no value; Variant encodes it as a single zero byte.
    /// </summary>
    public static readonly UaVariant Null = new UaVariant { BuiltinType = 0, Value = null };
}

/// <summary>UA binární zápis (little endian, řetězce s délkou v bajtech, bez BOM).</summary>
internal sealed class UaEncoder
{
    private readonly System.IO.BinaryWriter _w;
    private readonly System.IO.MemoryStream _ms = new System.IO.MemoryStream(256);
    public UaEncoder() { _w = new System.IO.BinaryWriter(_ms, Encoding.UTF8, true); }
    /// <summary>
    /// Flushes before copying so that nothing written through the writer is left out; the encoder
    /// can keep writing afterwards.
    /// </summary>
    public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
    public int Length => (int)_ms.Length;

    /// <summary>
    /// Primitives use BinaryWriter's little-endian fixed-size encodings, and a bool takes one byte.
    /// </summary>
    public void Bool(bool v) => _w.Write(v);
    public void Byte(byte v) => _w.Write(v);
    public void SByte(sbyte v) => _w.Write(v);
    public void Int16(short v) => _w.Write(v);
    public void UInt16(ushort v) => _w.Write(v);
    public void Int32(int v) => _w.Write(v);
    public void UInt32(uint v) => _w.Write(v);
    public void Int64(long v) => _w.Write(v);
    public void UInt64(ulong v) => _w.Write(v);
    public void Float(float v) => _w.Write(v);
    public void Double(double v) => _w.Write(v);
    /// <summary>
    /// Writes bytes with no length prefix; null or empty input writes nothing, unlike ByteString.
    /// </summary>
    public void Raw(byte[] b) { if (b != null && b.Length > 0) _w.Write(b); }

    /// <summary>UA String: délka -1 pro null, jinak délka v bajtech a data v UTF-8.</summary>
    public void String(string s)
    {
        // Null gets length -1 and empty gets length 0, so the two stay distinct; the length counts
        // UTF-8 bytes, not chars, so "Ž" gives length 2.
        if (s == null) { _w.Write(-1); return; }
        byte[] b = Encoding.UTF8.GetBytes(s);
        _w.Write(b.Length);
        if (b.Length > 0) _w.Write(b);
    }
    public void ByteString(byte[] b)
    {
        if (b == null) { _w.Write(-1); return; }
        _w.Write(b.Length);
        if (b.Length > 0) _w.Write(b);
    }
    public void DateTime(System.DateTime dt)
    {
        long ft;
        // Writes a FILETIME count of 100-ns ticks since 1601 UTC, converting non-UTC values first.
        try { ft = dt.Kind == System.DateTimeKind.Utc ? dt.ToFileTimeUtc() : dt.ToUniversalTime().ToFileTimeUtc(); }
        catch { ft = 0; }
        _w.Write(ft);
    }
    public void Guid(System.Guid g) { var b = g.ToByteArray(); _w.Write(b); }

    public void NodeId(UaNodeId n)
    {
        if (n == null) { _w.Write((byte)0); _w.Write((byte)0); return; }
        switch (n.IdType)
        {
            case UaIdType.Numeric:
                // Picks the smallest form. Byte 0 with a one-byte id is used for namespace 0 and
                // id ≤255. Byte 1 is used with a one-byte namespace and a two-byte id. Byte 2
                // otherwise carries a full namespace and a four-byte id. For example, ns=2;i=1000
                // takes the byte-1 form, four bytes in all.
                if (n.Namespace == 0 && n.Numeric <= 255) { _w.Write((byte)0); _w.Write((byte)n.Numeric); }
                else if (n.Namespace <= 255 && n.Numeric <= 65535) { _w.Write((byte)1); _w.Write((byte)n.Namespace); _w.Write((ushort)n.Numeric); }
                else { _w.Write((byte)2); _w.Write(n.Namespace); _w.Write(n.Numeric); }
                break;
            // String and GUID ids always carry a two-byte namespace after their encoding byte.
            case UaIdType.String: _w.Write((byte)3); _w.Write(n.Namespace); String(n.String); break;
            case UaIdType.Guid: _w.Write((byte)4); _w.Write(n.Namespace); Guid(n.Guid); break;
            default: _w.Write((byte)0); _w.Write((byte)0); break;
        }
    }
    /// <summary>
    /// No extra expanded fields are written, so the bytes are those of a plain NodeId.
    /// </summary>
    public void ExpandedNodeId(UaNodeId n) { NodeId(n); }
    public void StatusCode(uint code) { _w.Write(code); }
    public void QualifiedName(ushort ns, string name) { _w.Write(ns); String(name); }

    /// <summary>LocalizedText (přepínače: 0x01 locale, 0x02 text).</summary>
    public void LocalizedText(string text, string locale = null)
    {
        byte flags = 0;
        // An empty locale is left out, but an empty non-null text is still written; text "Pump"
        // with no locale writes flags 0x02 and then the string.
        if (!string.IsNullOrEmpty(locale)) flags |= 0x01;
        if (text != null) flags |= 0x02;
        _w.Write(flags);
        if ((flags & 0x01) != 0) String(locale);
        if ((flags & 0x02) != 0) String(text);
    }

    /// <summary>DiagnosticInfo = 0x00 (nezobrazujeme.)</summary>
    public void DiagnosticInfoNull() => _w.Write((byte)0);

    /// <summary>ExtensionObject s prázdným Body (typeId null).</summary>
    public void ExtensionObjectNull() { _w.Write((byte)0); _w.Write((byte)0); _w.Write((byte)0); }

    public void Variant(UaVariant v)
    {
        // No type or a null value writes only a zero type byte, with no payload.
        if (v.BuiltinType == 0 || v.Value == null) { _w.Write((byte)0); return; }
        byte type = v.BuiltinType;
        // The high bit marks an array; the elements then carry no type byte of their own.
        if (v.IsArray) type |= 0x80;
        _w.Write(type);
        if (v.IsArray)
        {
            // A value that is not an object[] is written as a zero-length array.
            var arr = v.Value as object[] ?? new object[0];
            _w.Write(arr.Length);
            // Each element is converted to the element type, so boxed numbers of other widths are
            // accepted; values out of range throw from Convert.
            foreach (object o in arr) WriteScalar(v.BuiltinType, o);
        }
        else WriteScalar(v.BuiltinType, v.Value);
    }

    private void WriteScalar(byte type, object o)
    {
        switch (type)
        {
            case Ua.VtBoolean: _w.Write(Convert.ToBoolean(o)); break;
            case Ua.VtSByte: _w.Write(Convert.ToSByte(o)); break;
            case Ua.VtByte: _w.Write(Convert.ToByte(o)); break;
            case Ua.VtInt16: _w.Write(Convert.ToInt16(o)); break;
            case Ua.VtUInt16: _w.Write(Convert.ToUInt16(o)); break;
            case Ua.VtInt32: _w.Write(Convert.ToInt32(o)); break;
            case Ua.VtUInt32: _w.Write(Convert.ToUInt32(o)); break;
            case Ua.VtInt64: _w.Write(Convert.ToInt64(o)); break;
            case Ua.VtUInt64: _w.Write(Convert.ToUInt64(o)); break;
            case Ua.VtFloat: _w.Write(Convert.ToSingle(o)); break;
            case Ua.VtDouble: _w.Write(Convert.ToDouble(o)); break;
            case Ua.VtString: String(o?.ToString()); break;
            case Ua.VtDateTime: DateTime(Convert.ToDateTime(o)); break;
            // Needs a boxed Guid; any other object throws InvalidCastException.
            case Ua.VtGuid: Guid((System.Guid)o); break;
            case Ua.VtByteString: ByteString(o as byte[]); break;
            case Ua.VtNodeId: NodeId(o as UaNodeId); break;
            case Ua.VtStatusCode: _w.Write(Convert.ToUInt32(o)); break;
            // Unlisted type codes fall back to the value's text form, encoded as a String.
            default: String(o?.ToString()); break;
        }
    }

    public void DataValue(UaVariant value, uint status, System.DateTime sourceTs)
    {
        // The mask comes first, then the parts in fixed order: value, status, source timestamp.
        _w.Write(Ua.DvValueMask);
        Variant(value);
        _w.Write(status);
        DateTime(sourceTs);
    }
    /// <summary>
    /// Mask 0x02 alone announces just a status code, with no value or timestamps.
    /// </summary>
    public void DataValueStatus(uint status) { _w.Write((byte)0x02); _w.Write(status); }

    // Zkrácené zápisy typové hodnoty Variant (BOOL, UINT32, DOUBLE,...) pro potřeby adresního prostoru.
    public void VarBoolean(bool v) { _w.Write(Ua.VtBoolean); _w.Write(v); }
    public void VarByte(byte v) { _w.Write(Ua.VtByte); _w.Write(v); }
    public void VarInt32(int v) { _w.Write(Ua.VtInt32); _w.Write(v); }
    public void VarUInt32(uint v) { _w.Write(Ua.VtUInt32); _w.Write(v); }
    public void VarDouble(double v) { _w.Write(Ua.VtDouble); _w.Write(v); }
    public void VarNodeId(UaNodeId n) { _w.Write(Ua.VtNodeId); NodeId(n); }
    public void VarQualifiedName(ushort ns, string name) { _w.Write(Ua.VtQualifiedName); _w.Write(ns); String(name); }
    public void VarLocalizedText(string text) { _w.Write(Ua.VtLocalizedText); LocalizedText(text); }
    public void VarDateTime(System.DateTime dt) { _w.Write(Ua.VtDateTime); DateTime(dt); }
    public void VarStringArray(string[] arr)
    {
        // String element type with the array bit set; a null array writes count -1 and no
        // elements.
        _w.Write((byte)(Ua.VtString | 0x80));
        if (arr == null) { _w.Write(-1); return; }
        _w.Write(arr.Length);
        foreach (string s in arr) String(s);
    }
    public void VarExtensionObject(UaNodeId typeId, byte[] body)
    {
        _w.Write(Ua.VtExtensionObject);
        NodeId(typeId);
        _w.Write((byte)0x01); // bajtové tělo
        ByteString(body);
    }
}
