using System;
using System.Text;

namespace DormeLor.OpcUa;

/// <summary>
/// Decodifica lo que un cliente OPC UA le manda a un servidor: ReadRequest, WriteRequest,
/// BrowseRequest, nodeIds, DataValues.
///
/// Es el gemelo de UaEncoder: un bug acá no se ve del lado cliente sino en que la consulta
/// no se entiende o se entiende mal, y entonces se le contesta a otro nodo.
/// </summary>
internal sealed class UaDecoder
{
    private readonly byte[] _b;
    private int _p;

    public UaDecoder(byte[] buffer, int start = 0) { _b = buffer; _p = start; }

    public int Position => _p;
    public int Remaining => _b.Length - _p;

    /// <summary>Un largo o una cantidad leída del mensaje no puede pasar de lo que queda en el buffer.</summary>
    private void EnsureAvailable(int count)
    {
        // A negative count always passes this check. String and ByteString return null before
        // reaching it, and Variant turns a negative count into an empty array.
        if (count > Remaining)
            throw new ArgumentOutOfRangeException(nameof(count), count, "El largo excede los bytes restantes del mensaje.");
    }

    public bool Bool() => _b[_p++] != 0;
    public byte Byte() => _b[_p++];
    public sbyte SByte() => (sbyte)_b[_p++];
    public short Int16() { var v = BitConverter.ToInt16(_b, _p); _p += 2; return v; }
    public ushort UInt16() { var v = BitConverter.ToUInt16(_b, _p); _p += 2; return v; }
    public int Int32() { var v = BitConverter.ToInt32(_b, _p); _p += 4; return v; }
    public uint UInt32() { var v = BitConverter.ToUInt32(_b, _p); _p += 4; return v; }
    public long Int64() { var v = BitConverter.ToInt64(_b, _p); _p += 8; return v; }
    public ulong UInt64() { var v = BitConverter.ToUInt64(_b, _p); _p += 8; return v; }
    public float Float() { var v = BitConverter.ToSingle(_b, _p); _p += 4; return v; }
    public double Double() { var v = BitConverter.ToDouble(_b, _p); _p += 8; return v; }

    /// <summary>String UA: Int32 con el largo (-1 = null) seguido de los bytes UTF8.</summary>
    public string? String()
    {
        int len = Int32();
        if (len < 0) return null;
        EnsureAvailable(len);
        var s = Encoding.UTF8.GetString(_b, _p, len);
        _p += len;
        return s;
    }

    /// <summary>ByteString UA: Int32 con el largo (-1 = null) seguido de los bytes.</summary>
    public byte[]? ByteString()
    {
        int len = Int32();
        if (len < 0) return null;
        EnsureAvailable(len);
        var b = new byte[len];
        Array.Copy(_b, _p, b, 0, len);
        _p += len;
        return b;
    }

    /// <summary>DateTime UA: Int64 con los 100 ns desde 1601-01-01 UTC.</summary>
    public DateTime DateTime()
    {
        long ft = Int64();
        if (ft <= 0) return System.DateTime.MinValue;
        // Ticks outside the FileTime range make FromFileTimeUtc throw. Those, like zero or
        // negative ticks, decode as MinValue instead of failing the message.
        try { return System.DateTime.FromFileTimeUtc(ft); } catch { return System.DateTime.MinValue; }
    }

    /// <summary>Guid UA: 16 bytes.</summary>
    public Guid Guid()
    {
        var g = new byte[16];
        Array.Copy(_b, _p, g, 0, 16);
        _p += 16;
        // The Guid(byte[]) constructor reads the first three fields little-endian, which is the
        // same layout the UA wire uses.
        return new Guid(g);
    }

    /// <summary>NodeId UA.</summary>
    public UaNodeId NodeId()
    {
        // Only the low nibble selects the NodeId form, because the high bits carry the
        // ExpandedNodeId flags. For example, 0x81 is decoded here as 0x01, a one-byte namespace
        // followed by a UInt16 identifier.
        byte enc = (byte)(Byte() & 0x0F);
        switch (enc)
        {
            // In the two-byte form the namespace is always 0 and the identifier fits in a single
            // byte.
            case 0x00: return UaNodeId.FromNumeric(0, Byte());
            case 0x01: { byte ns = Byte(); return UaNodeId.FromNumeric(ns, UInt16()); }
            case 0x02: { var ns = UInt16(); return UaNodeId.FromNumeric(ns, UInt32()); }
            case 0x03: { var ns = UInt16(); return UaNodeId.FromString(ns, String()); }
            case 0x04: { var ns = UInt16(); return UaNodeId.FromGuid(ns, Guid()); }
            // Opaque identifiers are stored as Base64 text in the String field, and a null
            // ByteString becomes an empty string.
            case 0x05: { var ns = UInt16(); var bs = ByteString(); return new UaNodeId { Namespace = ns, IdType = UaIdType.Opaque, String = bs == null ? "" : Convert.ToBase64String(bs) }; }
            default: return UaNodeId.Null;
        }
    }

    /// <summary>ExpandedNodeId: un NodeId con campo URI/ServerIndex opcionales según bits.</summary>
    public UaNodeId ExpandedNodeId()
    {
        // El bit 0x80 indica que hay NamespaceUri y el 0x40 ServerIndex.
        int start = _p;
        byte enc = Byte();
        // Rewind so NodeId reads the same byte again. The copy in enc is used only for the 0x80
        // and 0x40 flags, whose fields follow the NodeId body.
        _p = start;
        var id = NodeId();
        if ((enc & 0x80) != 0) String();   // NamespaceUri — descartado.
        if ((enc & 0x40) != 0) UInt32();   // ServerIndex — descartado.
        return id;
    }

    /// <summary>
    /// ExtensionObject UA: NodeId del tipo + 1 byte de encoding + body.
    /// </summary>
    public void SkipExtensionObject()
    {
        NodeId();
        byte encoding = Byte();
        // Binary (0x01) and XML (0x02) bodies both start with an Int32 length, so ByteString skips
        // either one. With 0x00 no body follows.
        if (encoding == 0x01 || encoding == 0x02) ByteString();
    }

    // ------------------------------------------------------------------
    // Variant / DataValue — el lado "leer" (valores vivos de los nodos)
    // ------------------------------------------------------------------

    /// <summary>
    /// Inversa de UaEncoder.Variant: escalar o array, con o sin dimensiones (las dimensiones
    /// se leen y se descartan).
    /// </summary>
    public UaVariant Variant()
    {
        byte encoding = Byte();
        byte type = (byte)(encoding & 0x3F);
        bool array = (encoding & 0x80) != 0;
        if (type == 0) return UaVariant.Null;

        if (array)
        {
            int count = Int32();
            // Cada elemento ocupa al menos un byte en el mensaje.
            EnsureAvailable(count);
            // A negative count passes the check above and yields an empty array. A count larger
            // than the remaining bytes throws before anything is allocated.
            var values = new object?[count < 0 ? 0 : count];
            for (int i = 0; i < values.Length; i++)
                values[i] = ReadScalar(type);
            var v = new UaVariant { BuiltinType = type, IsArray = true, Value = values };
            // The dimensions follow the elements on the wire, so they must be consumed after the
            // loop even though they are discarded.
            if ((encoding & 0x40) != 0)
            {
                int dims = Int32();
                for (int i = 0; i < dims; i++) UInt32();
            }
            return v;
        }
        return UaVariant.Scalar(type, ReadScalar(type));
    }

    /// <summary>Valor escalar de un tipo UA built-in.</summary>
    private object? ReadScalar(byte type)
    {
        switch (type)
        {
            case Ua.VtBoolean: return Bool();
            case Ua.VtSByte: return SByte();
            case Ua.VtByte: return Byte();
            case Ua.VtInt16: return Int16();
            case Ua.VtUInt16: return UInt16();
            case Ua.VtInt32: return Int32();
            case Ua.VtUInt32: return UInt32();
            case Ua.VtInt64: return Int64();
            case Ua.VtUInt64: return UInt64();
            case Ua.VtFloat: return Float();
            case Ua.VtDouble: return Double();
            case Ua.VtString: return String();
            case Ua.VtDateTime: return DateTime();
            case Ua.VtGuid: return Guid();
            case Ua.VtByteString: return ByteString();
            case Ua.VtStatusCode: return UInt32();
            case Ua.VtNodeId: return NodeId();
            case Ua.VtQualifiedName:
                UInt16();          // NamespaceIndex — descartado.
                return String();
            case Ua.VtLocalizedText:
                // The text is read only to move past it, so a LocalizedText variant always decodes
                // to a null value.
                ReadLocalizedText();
                return null;
            case 16: return String();                       // XmlElement
            case 18: return ExpandedNodeId();
            case Ua.VtExtensionObject: SkipExtensionObject(); return null;
            case Ua.VtDataValue: return DataValueRead();
            case 24: return Variant();
            case 25: SkipDiagnosticInfo(); return null;     // DiagnosticInfo
            default: return null;
        }
    }

    /// <summary>DiagnosticInfo: byte de campos presentes y después los que están; se descarta.</summary>
    private void SkipDiagnosticInfo()
    {
        byte m = Byte();
        if ((m & 0x01) != 0) Int32();              // SymbolicId
        if ((m & 0x02) != 0) Int32();              // NamespaceUri
        if ((m & 0x08) != 0) Int32();              // Locale
        if ((m & 0x04) != 0) Int32();              // LocalizedText
        if ((m & 0x10) != 0) String();             // AdditionalInfo
        if ((m & 0x20) != 0) UInt32();             // InnerStatusCode
        if ((m & 0x40) != 0) SkipDiagnosticInfo(); // InnerDiagnosticInfo
    }

    /// <summary>
    /// LocalizedText: byte de flags (bit 0 = Locale presente, bit 1 = Text presente) y después
    /// los campos presentes, en ese orden (locale primero, siempre). Devuelve sólo el Text;
    /// el Locale se lee y se descarta.
    /// </summary>
    public string? ReadLocalizedText()
    {
        byte flags = Byte();
        string? text = null;
        if ((flags & 1) != 0) String();
        if ((flags & 2) != 0) text = String();
        return text;
    }

    /// <summary>
    /// DataValue: byte de campos presentes y después los que están. Sólo se devuelve el Value;
    /// el resto se lee y se descarta.
    /// </summary>
    public UaVariant DataValueRead()
    {
        byte m = Byte();
        UaVariant value = UaVariant.Null;
        // A field is on the wire only when its bit is set. Every flagged field must be consumed so
        // the position lands on whatever follows the DataValue.
        if ((m & 0x01) != 0) value = Variant();
        if ((m & 0x02) != 0) UInt32();             // StatusCode
        if ((m & 0x04) != 0) DateTime();           // SourceTimestamp
        if ((m & 0x08) != 0) DateTime();           // ServerTimestamp
        if ((m & 0x10) != 0) UInt16();             // SourcePicoSeconds
        if ((m & 0x20) != 0) UInt16();             // ServerPicoSeconds
        return value;
    }

    /// <summary>
    /// Salta el RequestHeader: AuthenticationToken + Timestamp + RequestHandle + ReturnDiagnostics
    /// + AuditEntryId + TimeoutHint + AdditionalHeader. Devuelve el requestHandle (el cliente
    /// lo usa para casar la respuesta con el pedido, así que hay que repetirlo tal cual).
    /// </summary>
    public uint SkipRequestHeader()
    {
        // Every field is read in wire order, even the discarded ones, so the position ends at the
        // start of the request body.
        NodeId();         // AuthenticationToken
        DateTime();       // Timestamp
        uint handle = UInt32();
        UInt32();         // ReturnDiagnostics
        String();         // AuditEntryId
        UInt32();         // TimeoutHint
        SkipExtensionObject();  // AdditionalHeader
        return handle;
    }
}
