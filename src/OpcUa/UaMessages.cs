/*
 * Gathers as constants in one static class the OPC UA protocol numbers the server works with, and
 * defines the two plain classes that describe its address space. UaDecoder compares the Variant
 * type byte against the Vt values declared here, and QualityToStatus is the only method in this
 * file. A block of Ns, NsAttr_, Good and Bad names near the end reuses earlier constants under a
 * second name, so both names always share one value. UaNode holds one node's attributes together
 * with its list of UaReference entries, each of which points to another node by UaNodeId.
 */
using System.Collections.Generic;

namespace DormeLor.OpcUa;

/// <summary>
/// Constantes OPC UA que este server realmente usa: lo mínimo de la spec
/// para presentarse como Server (Discovery + servicios de atributos)
/// y publicar un espejo de un servidor DA o una red como un Object.
/// </summary>
internal static class Ua
{
    // ------------------------------------------------------------------ Security
    public const string PolicyNone = "http://opcfoundation.org/UA/SecurityPolicy#None";
    /// <summary>
    /// Profile URI naming the binary encoding over the UA TCP transport with UA secure
    /// conversation.
    /// </summary>
    public const string TransportProfileBinary =
        "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";

    public const uint ProtocolVersion = 0;
    /// <summary>
    /// MessageSecurityMode values start at 1 because 0 is the Invalid mode in the standard.
    /// </summary>
    public const int MsgSecModeNone = 1;
    public const int MsgSecModeSign = 2;
    public const int MsgSecModeSignEncrypt = 3;

    // ------------------------------------------------------------------ Attribute ids
    public const uint AttrNodeId = 1;
    /// <summary>
    /// Attribute ids 9 to 11 have no constant here, so a request for one of them matches none of
    /// these names.
    /// </summary>
    public const uint AttrNodeClass = 2;
    public const uint AttrBrowseName = 3;
    public const uint AttrDisplayName = 4;
    public const uint AttrDescription = 5;
    public const uint AttrWriteMask = 6;
    public const uint AttrUserWriteMask = 7;
    public const uint AttrIsAbstract = 8;
    public const uint AttrEventNotifier = 12;
    public const uint AttrValue = 13;
    public const uint AttrDataType = 14;
    public const uint AttrValueRank = 15;
    public const uint AttrArrayDimensions = 16;
    public const uint AttrAccessLevel = 17;
    public const uint AttrUserAccessLevel = 18;
    public const uint AttrMinimumSamplingInterval = 19;
    public const uint AttrHistorizing = 20;

    // ------------------------------------------------------------------ NodeClass
    public const int NodeClassObject = 1;
    /// <summary>
    /// Node classes are powers of two, so several of them can be ORed into one mask, for example
    /// Object plus Variable gives 3.
    /// </summary>
    public const int NodeClassVariable = 2;
    public const int NodeClassMethod = 4;
    public const int NodeClassObjectType = 8;
    public const int NodeClassVariableType = 16;
    public const int NodeClassReferenceType = 32;
    public const int NodeClassDataType = 64;
    public const int NodeClassView = 128;

    // ------------------------------------------------------------------ Variant types (built-ins)
    public const byte VtBoolean = 1;
    /// <summary>
    /// The Vt values are the built-in type ids carried in the low six bits of a Variant encoding
    /// byte. UaDecoder.Variant masks that byte with 0x3F and tests 0x80 for array and 0x40 for
    /// dimensions, so a byte of 0x86 decodes as an Int32 array.
    /// </summary>
    public const byte VtSByte = 2;
    public const byte VtByte = 3;
    public const byte VtInt16 = 4;
    public const byte VtUInt16 = 5;
    public const byte VtInt32 = 6;
    public const byte VtUInt32 = 7;
    public const byte VtInt64 = 8;
    public const byte VtUInt64 = 9;
    public const byte VtFloat = 10;
    public const byte VtDouble = 11;
    public const byte VtString = 12;
    public const byte VtDateTime = 13;
    public const byte VtGuid = 14;
    public const byte VtByteString = 15;
    /// <summary>
    /// Type ids 16 and 18 have no constant in this class, and UaDecoder.ReadScalar matches them by
    /// their literal values.
    /// </summary>
    public const byte VtNodeId = 17;
    public const byte VtStatusCode = 19;
    public const byte VtQualifiedName = 20;
    public const byte VtLocalizedText = 21;
    public const byte VtExtensionObject = 22;
    /// <summary>
    /// Ids 24 and 25 also have no constant, and ReadScalar handles them by their literal values as
    /// well.
    /// </summary>
    public const byte VtDataValue = 23;

    // ------------------------------------------------------------------ Standard NodeIds (ns=0)
    public const uint NodeRoot = 84;
    /// <summary>
    /// Numeric identifiers in namespace 0.
    /// </summary>
    public const uint NodeObjects = 85;
    public const uint NodeTypes = 86;
    public const uint NodeViews = 87;
    /// <summary>
    /// Ids up to 255 in namespace 0, such as 85, fit the two-byte NodeId form that UaDecoder.NodeId
    /// reads as encoding 0x00 followed by one id byte. Ids such as 2253 need the four-byte form
    /// 0x01, which has a namespace byte and a UInt16 id.
    /// </summary>
    public const uint NodeServer = 2253;
    public const uint NodeServerArray = 2254;
    public const uint NodeNamespaceArray = 2255;
    public const uint NodeServerStatus = 2256;
    public const uint NodeServerStatusStartTime = 2257;
    public const uint NodeServerStatusCurrentTime = 2258;
    public const uint NodeServerStatusState = 2259;

    // ------------------------------------------------------------------ Standard TypeDefinitions
    public const uint TypeBaseObjectType = 58;
    public const uint TypeServerType = 2004;
    public const uint TypeServerStatusType = 2138;
    public const uint TypeFolderType = 61;
    public const uint TypeBaseDataVariableType = 63;
    public const uint TypePropertyType = 68;

    // ------------------------------------------------------------------ Standard DataTypes
    public const uint DtString = 12;
    public const uint DtDateTime = 13;
    public const uint DtServerState = 852;
    public const uint DtServerStatusDataType = 862;
    /// <summary>
    /// Encoding NodeId placed in the type field of an ExtensionObject that carries a ServerStatus
    /// body. It is a separate number from the DataType id 862.
    /// </summary>
    public const uint EncServerStatusDataType = 864;

    // ------------------------------------------------------------------ Standard ReferenceTypes
    public const uint RefReferences = 31;
    public const uint RefHierarchical = 33;
    public const uint RefHasChild = 34;
    public const uint RefOrganizes = 35;
    public const uint RefHasTypeDefinition = 40;
    public const uint RefHasComponent = 47;
    public const uint RefHasProperty = 46;

    // ------------------------------------------------------------------ StatusCodes
    public const uint StatusGood = 0x00000000;
    public const uint StatusUncertain = 0x40000000;
    public const uint StatusBad = 0x80000000u;
    /// <summary>
    /// Each Bad code keeps 0x8 in its top nibble and puts its reason in the next bits. For example,
    /// 0x80340000 is the Bad severity with subcode 0x034.
    /// </summary>
    public const uint StatusBadNodeIdUnknown = 0x80340000u;
    public const uint StatusBadAttributeIdInvalid = 0x80350000u;
    public const uint StatusBadNotReadable = 0x803A0000u;
    public const uint StatusBadNotWritable = 0x803B0000u;
    public const uint StatusBadServiceUnsupported = 0x800B0000u;
    /// <summary>
    /// La operación no tenía nada que procesar.
    /// </summary>
    public const uint StatusBadNothingToDo = 0x800F0000u;
    public const uint StatusBadTypeMismatch = 0x80740000u;
    public const uint StatusBadInternalError = 0x80020000u;

    /// <summary>
    /// UserTokenType value for anonymous identity in the standard.
    /// </summary>
    public const int UserTokenAnonymous = 0;

    // ------------------------------------------------------------------ Service request/response ids

    public const uint IdServiceFault = 397;
    /// <summary>
    /// Every request/response pair here and in the subscription block differs by exactly 3, for
    /// example 631 and 634 for Read. Adding a service keeps that step.
    /// </summary>
    public const uint IdOpenSecureChannelRequest = 446;
    public const uint IdOpenSecureChannelResponse = 449;
    public const uint IdCloseSecureChannelRequest = 452;
    public const uint IdCloseSecureChannelResponse = 455;
    public const uint IdFindServersRequest = 422;
    public const uint IdFindServersResponse = 425;
    public const uint IdGetEndpointsRequest = 428;
    public const uint IdGetEndpointsResponse = 431;
    public const uint IdCreateSessionRequest = 461;
    public const uint IdCreateSessionResponse = 464;
    public const uint IdActivateSessionRequest = 467;
    public const uint IdActivateSessionResponse = 470;
    public const uint IdCloseSessionRequest = 473;
    public const uint IdCloseSessionResponse = 476;
    public const uint IdReadRequest = 631;
    public const uint IdReadResponse = 634;
    public const uint IdWriteRequest = 673;
    public const uint IdWriteResponse = 676;
    public const uint IdBrowseRequest = 527;
    public const uint IdBrowseResponse = 530;
    public const uint IdBrowseNextRequest = 533;
    public const uint IdBrowseNextResponse = 536;
    public const uint IdTranslateBrowsePathsRequest = 554;
    public const uint IdTranslateBrowsePathsResponse = 557;
    public const uint IdRegisterNodesRequest = 560;
    public const uint IdRegisterNodesResponse = 563;
    public const uint IdUnregisterNodesRequest = 566;
    public const uint IdUnregisterNodesResponse = 569;

    // Subscription + MonitoredItems
    public const uint IdCreateSubscriptionRequest = 787;
    public const uint IdCreateSubscriptionResponse = 790;
    public const uint IdModifySubscriptionRequest = 793;
    public const uint IdModifySubscriptionResponse = 796;
    public const uint IdSetPublishingModeRequest = 799;
    public const uint IdSetPublishingModeResponse = 802;
    public const uint IdPublishRequest = 826;
    public const uint IdPublishResponse = 829;
    public const uint IdRepublishRequest = 832;
    public const uint IdRepublishResponse = 835;
    public const uint IdDeleteSubscriptionsRequest = 847;
    public const uint IdDeleteSubscriptionsResponse = 850;
    public const uint IdCreateMonitoredItemsRequest = 751;
    public const uint IdCreateMonitoredItemsResponse = 754;
    public const uint IdModifyMonitoredItemsRequest = 763;
    public const uint IdModifyMonitoredItemsResponse = 766;
    public const uint IdSetMonitoringModeRequest = 769;
    public const uint IdSetMonitoringModeResponse = 772;
    public const uint IdDeleteMonitoredItemsRequest = 781;
    public const uint IdDeleteMonitoredItemsResponse = 784;
    // NotificationMessage (el body que viaja dentro de un PublishResponse).
    public const uint IdDataChangeNotification = 811;

    // Subscription/MonitoredItem StatusCodes
    public const uint StatusBadSubscriptionIdInvalid = 0x80280000u;
    public const uint StatusBadMonitoredItemIdInvalid = 0x80420000u;
    /// <summary>
    /// Code used when a requested notification sequence number is no longer held for Republish.
    /// </summary>
    public const uint StatusBadMessageNotAvailable = 0x807B0000u;

    // ------------------------------------------------------------------ Browse direction
    public const int BrowseForward = 0;
    /// <summary>
    /// BrowseDirection values. Forward and Inverse correspond to UaReference.IsForward being true
    /// or false, and Both accepts either.
    /// </summary>
    public const int BrowseInverse = 1;
    public const int BrowseBoth = 2;

    // ------------------------------------------------------------------ Names used by UaNodeManager
    public const uint NsRoot = NodeRoot;
    /// <summary>
    /// Aliases of the constants above, so editing an original value also changes its alias.
    /// </summary>
    public const uint NsObjects = NodeObjects;
    public const uint NsTypes = NodeTypes;
    public const uint NsViews = NodeViews;
    public const uint NsServer = NodeServer;
    public const uint NsServerStatus = NodeServerStatus;
    public const uint NsServerStatus_StartTime = NodeServerStatusStartTime;
    public const uint NsServerStatus_CurrentTime = NodeServerStatusCurrentTime;
    public const uint NsServerStatus_State = NodeServerStatusState;
    public const uint NsServerType = TypeServerType;
    public const uint NsFolderType = TypeFolderType;
    public const uint NsBaseDataVarType = TypeBaseDataVariableType;
    public const uint NsReferences = RefReferences;
    public const uint NsHierarchicalReferences = RefHierarchical;
    public const uint NsHasChild = RefHasChild;
    public const uint NsOrganizes = RefOrganizes;
    /// <summary>
    /// Aggregates and HasSubtype are the only names in this block with their own literal values
    /// rather than aliases.
    /// </summary>
    public const uint NsAggregates = 44;
    public const uint NsHasSubtype = 45;
    public const uint NsHasProperty = RefHasProperty;
    public const uint NsHasComponent = RefHasComponent;
    public const uint NsAttr_NodeId = AttrNodeId;
    public const uint NsAttr_NodeClass = AttrNodeClass;
    public const uint NsAttr_BrowseName = AttrBrowseName;
    public const uint NsAttr_DisplayName = AttrDisplayName;
    public const uint NsAttr_Description = AttrDescription;
    public const uint NsAttr_WriteMask = AttrWriteMask;
    public const uint NsAttr_UserWriteMask = AttrUserWriteMask;
    public const uint NsAttr_IsAbstract = AttrIsAbstract;
    public const uint NsAttr_Value = AttrValue;
    public const uint NsAttr_DataType = AttrDataType;
    public const uint NsAttr_ValueRank = AttrValueRank;
    public const uint NsAttr_ArrayDimensions = AttrArrayDimensions;
    public const uint NsAttr_AccessLevel = AttrAccessLevel;
    public const uint NsAttr_UserAccessLevel = AttrUserAccessLevel;
    public const uint NsAttr_MinimumSamplingInterval = AttrMinimumSamplingInterval;
    public const uint NsAttr_Historizing = AttrHistorizing;
    public const int NsNodeClass_Object = NodeClassObject;
    public const int NsNodeClass_Variable = NodeClassVariable;
    public const int NsNodeClass_ObjectType = NodeClassObjectType;
    public const int NsNodeClass_VariableType = NodeClassVariableType;
    public const int NsNodeClass_ReferenceType = NodeClassReferenceType;
    public const int NsNodeClass_DataType = NodeClassDataType;
    public const int NsNodeClass_View = NodeClassView;
    /// <summary>
    /// Short names for status codes that share the values of the Status constants.
    /// </summary>
    public const uint Good = StatusGood;
    public const uint BadNodeIdUnknown = StatusBadNodeIdUnknown;
    public const uint BadAttributeIdInvalid = StatusBadAttributeIdInvalid;
    public const uint BadNotWritable = StatusBadNotWritable;
    public const uint BadInternalError = StatusBadInternalError;
    /// <summary>
    /// DataValue encoding mask: value, status code and source timestamp follow, in that order
    /// (as UaEncoder.DataValue writes them).
    /// </summary>
    public const byte DvValueMask = 0x01 | 0x02 | 0x04;

    /// <summary>Built-in type ids (the Variant type byte and the ns=0 DataType NodeId).</summary>
    public enum UaBuiltInType : byte
    {
        /// <summary>
        /// Each member equals its Vt constant, so casting a Variant type byte to this enum keeps
        /// the number. Bytes without a member, such as 14 for Guid, become unnamed enum values.
        /// </summary>
        Boolean = VtBoolean,
        SByte = VtSByte,
        Byte = VtByte,
        Int16 = VtInt16,
        UInt16 = VtUInt16,
        Int32 = VtInt32,
        UInt32 = VtUInt32,
        Int64 = VtInt64,
        UInt64 = VtUInt64,
        Float = VtFloat,
        Double = VtDouble,
        String = VtString,
        DateTime = VtDateTime,
        ExtensionObject = VtExtensionObject,
    }

    /// <summary>Convierte la calidad OPC DA (0..192) al StatusCode OPC UA.</summary>
    public static uint QualityToStatus(short daQuality)
    {
        // Only the low byte counts, so 0x01C0 and 0x00C0 both give 0xC0. A quality of -1 becomes
        // 0xFF.
        int q = daQuality & 0xFF;
        // 192 to 255 is Good, 64 to 191 is Uncertain (for example 0x44), and anything below 64 is
        // Bad (for example 0x18).
        if (q >= 0xC0) return StatusGood;
        if (q >= 0x40) return StatusUncertain;
        return StatusBad;
    }
}

/// <summary>Una referencia de un nodo hacia otro — vuelve en los resultados de Browse/TranslateBrowsePaths.</summary>
internal sealed class UaReference
{
    /// <summary>NodeId numérico (ns=0) del ReferenceType.</summary>
    public uint ReferenceType;
    /// <summary>
    /// False means the reference is followed from the target back toward this node.
    /// </summary>
    public bool IsForward;
    public UaNodeId Target;
}

/// <summary>Un nodo del espacio de direcciones que el server presenta.</summary>
internal sealed class UaNode
{
    public UaNodeId NodeId;
    /// <summary>
    /// One of the Ua.NodeClass values, stored as an int.
    /// </summary>
    public int NodeClass;             // Ua.NodeClassXxx
    public ushort BrowseNs;            // namespace del browse name
    public string BrowseName;
    public string DisplayName;
    public uint TypeDefinition;        // NodeId numérico del tipo (ns=0)
    public byte BuiltinType;            // Ua.VtXxx (si la variable es de un tipo built-in simple)
    /// <summary>
    /// Bit 0x01 allows reads and bit 0x02 allows writes, so setting this to 1 makes the value
    /// read-only.
    /// </summary>
    public byte AccessLevel = 3;        // CurrentRead|CurrentWrite
    /// <summary>
    /// A value of 1 means a one-dimensional array.
    /// </summary>
    public int ValueRank = -1;          // -1 escalar, >=1 array
    // Para nodos de datos (Variables) apuntados a un item DA:
    public string? ItemId;
    public SysVal Sys;                   // valor sintético si no hay binding
    /// <summary>
    /// Reported as the DataType attribute. For a built-in type it equals BuiltinType, such as 11
    /// for Double.
    /// </summary>
    public uint DataTypeId;             // para reportar el tipo del atributo DataType
    /// <summary>
    /// The list is readonly, so it is never replaced. References are added to and removed from this
    /// same instance.
    /// </summary>
    public readonly List<UaReference> References = new();
}
