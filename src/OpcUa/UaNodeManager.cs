/*
 * Publishes an OPC UA address space built from the tags in AddressSpace, and answers Browse, Read,
 * Write and monitoring requests against it. EnsureBuilt compares a signature of the tag counts and
 * SignalVersion with the last one and, when it differs, Rebuild creates a fresh node dictionary:
 * the standard root folders, type nodes and reference-type nodes, the Server status nodes, and a
 * folder tree split from each tag's ItemId. Every lookup reads the shared _nodes dictionary under
 * _lock. Responses are then encoded outside the lock. Tag values, qualities and timestamps are
 * always fetched live from AddressSpace, while the system nodes compute their values when read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DormeLor.OpcUa;

/// <summary>
/// Adresní prostor OPC UA = zrcadlo AddressSpace:
///   /Objects/Server                                  — systémové uzly (StartTime, CurrentTime, State…)
///   /Objects/INDUSTRY/…                              — tagy AddressSpace, foldery podle částí ItemId (oddělovač '.')
/// Žádné tagy se neukládají stranou — prostor se po změně podpisu (počty tagů, SignalVersion)
/// znovu postaví z AddressSpace.
/// Hodnoty vždy přímo z AddressSpace (kvalita, timestamp).
/// </summary>
internal sealed class UaNodeManager
{
    /// <summary>
    /// Source of tags for Rebuild and of live values for Read, Write and monitoring; the node tree
    /// never stores tag values itself.
    /// </summary>
    private readonly AddressSpace _addressSpace;
    /// <summary>
    /// Guards _nodes and _lastSignature; Rebuild swaps the whole dictionary while holding it, so
    /// readers see either the old or the new tree.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by node id, so a second node with the same id replaces the first in NewNode.
    /// </summary>
    private Dictionary<UaNodeId, UaNode> _nodes = new();
    /// <summary>
    /// Starts at -1 so the first EnsureBuilt call does not take the early return, whatever the
    /// signature is.
    /// </summary>
    private int _lastSignature = -1;  // prázdný (chybně) buildnutý prostor se nikdy neřekne „aktuální"
        /// <summary>
        /// Captured once per manager instance and reported unchanged as StartTime, both alone and
        /// inside ServerStatus.
        /// </summary>
        private readonly DateTime _startTime = DateTime.UtcNow;

        public UaNodeManager(AddressSpace addressSpace)
        {
            _addressSpace = addressSpace;
        }

        /// <summary>
        /// Podpis stavu prostoru: počty systémových, DB a připojení tagů + SignalVersion
        /// (nemění se jednotlivým zápisem hodnot).
        /// Mění se jen při add/remove tagu nebo změně signálu → prostor se regeneruje.
        /// </summary>
        private int Signature()
            => _addressSpace.SystemTagCount * 1_000_000
               + _addressSpace.DbTagCount * 1_000
               + _addressSpace.ConnectionTagCount
               + _addressSpace.SignalVersion * 7919;

        /// <summary>
        /// Callers must run this before the other public methods, because until the first rebuild
        /// _nodes is empty and every lookup reports an unknown node.
        /// </summary>
        public void EnsureBuilt()
        {
            // Computed outside the lock; the counts are read straight from AddressSpace. Example:
            // 5 system, 20 DB and 3 connection tags with SignalVersion 2 give 5,000,000 + 20,000 +
            // 3 + 15,838 = 5,035,841.
            int sig = Signature();
            lock (_lock)
            {
                // The Count check forces a rebuild whenever the dictionary is empty, even if the
                // signature has not changed.
                if (sig == _lastSignature && _nodes.Count > 0) return;   // prostor je aktuální
                    Rebuild();
                    // Stored only after Rebuild returns, so if Rebuild throws, the next call tries
                    // again.
                    _lastSignature = sig;
            }
        }

        /// <summary>
        /// Registers the node in _nodes and, when typeDef is nonzero, adds a forward
        /// HasTypeDefinition reference only. Browse therefore shows no inverse link from the type
        /// node back to its instances.
        /// </summary>
        private UaNode NewNode(UaNodeId id, int nodeClass, ushort ns, string name, uint typeDef)
        {
            var n = new UaNode { NodeId = id, NodeClass = nodeClass, BrowseNs = ns,
                                 BrowseName = name, DisplayName = name, TypeDefinition = typeDef };
            _nodes[id] = n;
            if (typeDef != 0)
                n.References.Add(new UaReference { ReferenceType = Ua.RefHasTypeDefinition, IsForward = true,
                                                   Target = UaNodeId.FromNumeric(0, typeDef) });
            return n;
        }

        /// <summary>
        /// Reference-type nodes are plain entries in namespace 0, so Browse and Read can resolve
        /// the numeric reference-type ids used in references.
        /// </summary>
        private void NewRefType(uint id, string name)
            => NewNode(UaNodeId.FromNumeric(0, id), 32, 0, name, 0 /*ReferenceType nemá type def*/);

        /// <summary>Obousměrná reference (dopředná i inverzní — vždy kompletní pár).</summary>
        private void Link(UaNode parent, UaNode child, uint refType)
        {
            // Writing both halves lets Browse answer forward, inverse and both-direction requests
            // from the same node's own reference list.
            parent.References.Add(new UaReference { ReferenceType = refType, IsForward = true,  Target = child.NodeId });
            child .References.Add(new UaReference { ReferenceType = refType, IsForward = false, Target = parent.NodeId });
        }

        /// <summary>
        /// Called only from EnsureBuilt while _lock is held. It starts from an empty dictionary, so
        /// tags removed from AddressSpace disappear from the tree.
        /// </summary>
        private void Rebuild()
        {
            _nodes = new();

            // ===== Spec. uzly (namespace 0 — standardní) =====
            var root    = NewNode(UaNodeId.FromNumeric(0, Ua.NsRoot),    1, 0, "Root",    Ua.NsFolderType);
            var objects = NewNode(UaNodeId.FromNumeric(0, Ua.NsObjects), 1, 0, "Objects", Ua.NsFolderType);
            var types   = NewNode(UaNodeId.FromNumeric(0, Ua.NsTypes),   1, 0, "Types",   Ua.NsFolderType);
            var views   = NewNode(UaNodeId.FromNumeric(0, Ua.NsViews),   1, 0, "Views",   Ua.NsFolderType);
            Link(root, objects, Ua.NsOrganizes);
            Link(root, types,   Ua.NsOrganizes);
            Link(root, views,   Ua.NsOrganizes);

            // Type nodes are given ids and names only, with no references among them, so browsing
            // Types from Root does not reach them.
            NewNode(UaNodeId.FromNumeric(0, 58),   8, 0, "BaseObjectType",     0);
            NewNode(UaNodeId.FromNumeric(0, 61),   8, 0, "FolderType",         0);
            NewNode(UaNodeId.FromNumeric(0, 2004), 8, 0, "ServerType",         0);
            NewNode(UaNodeId.FromNumeric(0, 63),   16, 0, "BaseDataVariableType", 0);
            NewNode(UaNodeId.FromNumeric(0, 68),   16, 0, "PropertyType",      0);
            NewNode(UaNodeId.FromNumeric(0, 2138), 16, 0, "ServerStatusType",  0);
            // These ids are the values RefMatches and WriteReferenceDescription compare against
            // and emit as referenceTypeId.
            NewRefType(31,  "References");
            NewRefType(33,  "HierarchicalReferences");
            NewRefType(34,  "HasChild");
            NewRefType(35,  "Organizes");
            NewRefType(40,  "HasTypeDefinition");
            NewRefType(46,  "HasProperty");
            NewRefType(47,  "HasComponent");
            NewRefType(44,  "Aggregates");
            NewRefType(45,  "HasSubtype");

            // The Server subtree must exist before the tag tree; both hang from the same Objects
            // node.
            BuildServerNodes(objects);

            // ===== Vlastní adresní prostor — mirror AddressSpace =====
            var industry = NewNode(UaNodeId.FromString(1, "f:"), 1, 1, "INDUSTRY", Ua.NsFolderType);
            Link(objects, industry, Ua.NsOrganizes);
            // Tags are added in the order GetAllTags returns them; on a duplicate ItemId, the
            // first tag's variable wins.
            foreach (var tag in _addressSpace.GetAllTags())
                if (tag != null && !string.IsNullOrEmpty(tag.ItemId))
                    AddTagPath(industry, tag);
        }

        // ================== Systémové uzly Server objektu ==================

        private UaNode NewSysVar(UaNodeId id, string name, byte builtin, SysVal sys,
                                  uint dataTypeId, int valueRank)
        {
            // System variables are read-only Variables of the base data variable type. The Sys
            // marker sends their Value reads to WriteSystemValue instead of AddressSpace.
            var n = NewNode(id, 2 /*Variable*/, 0, name, Ua.NsBaseDataVarType);
            n.BuiltinType  = builtin;
            n.AccessLevel  = 1;       // read only
            n.Sys          = sys;
            n.DataTypeId   = dataTypeId;
            n.ValueRank    = valueRank;
            return n;
        }

        /// <summary>
        /// /Objects/Server: Server + ServerArray + NamespaceArray + ServerStatus{StartTime, CurrentTime, State}.
        /// </summary>
        private void BuildServerNodes(UaNode objects)
        {
            var server = NewNode(UaNodeId.FromNumeric(0, Ua.NsServer), 1, 0, "Server", Ua.NsServerType);
            Link(objects, server, Ua.NsOrganizes);

            // ValueRank 1 marks a one-dimensional array, matching the string arrays
            // WriteSystemValue returns for this node and NamespaceArray.
            var serverArray = NewSysVar(UaNodeId.FromNumeric(0, Ua.NodeServerArray), "ServerArray",
                                        (byte)Ua.UaBuiltInType.String, SysVal.ServerArray,
                                        (uint)Ua.UaBuiltInType.String, 1 /*OneDimension*/);
            Link(server, serverArray, Ua.NsHasProperty);
            var nsArray = NewSysVar(UaNodeId.FromNumeric(0, Ua.NodeNamespaceArray), "NamespaceArray",
                                    (byte)Ua.UaBuiltInType.String, SysVal.NamespaceArray,
                                    (uint)Ua.UaBuiltInType.String, 1);
            Link(server, nsArray, Ua.NsHasProperty);

            // ServerStatus is a component of Server and itself holds StartTime, CurrentTime and
            // State as components. Clients can read the whole structure or each field on its own.
            var status = NewSysVar(UaNodeId.FromNumeric(0, Ua.NsServerStatus), "ServerStatus",
                                   (byte)Ua.UaBuiltInType.ExtensionObject, SysVal.ServerStatus,
                                   Ua.DtServerStatusDataType, -1 /*Scalar*/);
            Link(server, status, Ua.NsHasComponent);
            var startTime = NewSysVar(UaNodeId.FromNumeric(0, Ua.NsServerStatus_StartTime), "StartTime",
                                      (byte)Ua.UaBuiltInType.DateTime, SysVal.StartTime,
                                      (uint)Ua.UaBuiltInType.DateTime, -1);
            Link(status, startTime, Ua.NsHasComponent);
            var currentTime = NewSysVar(UaNodeId.FromNumeric(0, Ua.NsServerStatus_CurrentTime), "CurrentTime",
                                        (byte)Ua.UaBuiltInType.DateTime, SysVal.CurrentTime,
                                        (uint)Ua.UaBuiltInType.DateTime, -1);
            Link(status, currentTime, Ua.NsHasComponent);
            var state = NewSysVar(UaNodeId.FromNumeric(0, Ua.NsServerStatus_State), "State",
                                  (byte)Ua.UaBuiltInType.Int32, SysVal.ServerState,
                                  Ua.DtServerState, -1);
            Link(status, state, Ua.NsHasComponent);
        }

        /// <summary>
        /// Walks the dot-separated ItemId, creating or reusing one folder per prefix, and puts the
        /// variable under the last folder. Example: "Line1.Motor.Speed" yields folders "f:Line1"
        /// and "f:Line1.Motor" and the variable "Line1.Motor.Speed" named "Speed". An ItemId with
        /// no dot becomes a variable directly under the root folder.
        /// </summary>
        private void AddTagPath(UaNode rootFolder, TagDefinition tag)
        {
            var itemId = tag.ItemId;
            var parts = itemId.Split('.');
            var current = rootFolder;
            string pathSoFar = "";

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                bool isLeaf = i == parts.Length - 1;
                // pathSoFar grows one segment per step, so each folder id is built from the full
                // prefix, not just its own name; "Motor" under two different lines gives two
                // folders.
                pathSoFar = pathSoFar.Length == 0 ? part : pathSoFar + "." + part;

                if (isLeaf)
                {
                    // Proměnná = tag (ItemId = string NodeId v témže namespace)
                    var leafId = UaNodeId.FromString(1, itemId);
                    // If the id already exists, nothing is replaced and no extra link is made, so
                    // the earlier node keeps its settings.
                    if (_nodes.ContainsKey(leafId)) return;     // již existuje (duplicita cesty)
                    var v = NewNode(leafId, 2 /*Variable*/, 1, part, Ua.NsBaseDataVarType);
                    v.ItemId       = itemId;
                    v.BuiltinType  = MapVarEnum(tag.DataType);
                    // Only the two low bits are kept. AccessRights 3 gives 3 (read and write);
                    // AccessRights 4 gives 0, which the next line raises to 1, read-only.
                    v.AccessLevel  = (byte)(tag.AccessRights & 0x03);
                    if (v.AccessLevel == 0) v.AccessLevel = 1;
                    Link(current, v, Ua.NsHasComponent);
                }
                else
                {
                    var folderId = UaNodeId.FromString(1, "f:" + pathSoFar);
                    // Folders shared by several tags are created once; later tags reuse the
                    // existing node and its single link to the parent.
                    if (!_nodes.TryGetValue(folderId, out var folder))
                    {
                        folder = NewNode(folderId, 1 /*Object*/, 1, part, Ua.NsFolderType);
                        Link(current, folder, Ua.NsOrganizes);
                    }
                    current = folder;
                }
            }
        }

        /// <summary>
        /// Maps the COM VARIANT type to an OPC UA built-in type number for tag variables. VT_INT
        /// and VT_UINT share the 32-bit types, and any type not listed, including VT_EMPTY or
        /// VT_DECIMAL, is published as String.
        /// </summary>
        public static byte MapVarEnum(VarEnum vt) => vt switch
        {
            VarEnum.VT_BOOL            => (byte)Ua.UaBuiltInType.Boolean,
            VarEnum.VT_I1              => (byte)Ua.UaBuiltInType.SByte,
            VarEnum.VT_UI1             => (byte)Ua.UaBuiltInType.Byte,
            VarEnum.VT_I2              => (byte)Ua.UaBuiltInType.Int16,
            VarEnum.VT_UI2             => (byte)Ua.UaBuiltInType.UInt16,
            VarEnum.VT_I4 or VarEnum.VT_INT   => (byte)Ua.UaBuiltInType.Int32,
            VarEnum.VT_UI4 or VarEnum.VT_UINT => (byte)Ua.UaBuiltInType.UInt32,
            VarEnum.VT_I8              => (byte)Ua.UaBuiltInType.Int64,
            VarEnum.VT_UI8             => (byte)Ua.UaBuiltInType.UInt64,
            VarEnum.VT_R4              => (byte)Ua.UaBuiltInType.Float,
            VarEnum.VT_R8              => (byte)Ua.UaBuiltInType.Double,
            VarEnum.VT_DATE            => (byte)Ua.UaBuiltInType.DateTime,
            VarEnum.VT_BSTR or VarEnum.VT_LPSTR or VarEnum.VT_LPWSTR => (byte)Ua.UaBuiltInType.String,
            _                          => (byte)Ua.UaBuiltInType.String,
        };

        // ================== Browse ==================

        public void WriteBrowse(UaEncoder e, UaNodeId nodeId, uint refFilter,
                                bool includeSubtypes, int direction, uint nodeClassMask)
        {
            // References are copied into refs under the lock and encoded after it is released, so
            // the encoder never runs while _lock is held.
            UaNode? node;
            List<UaReference> refs = new();
            lock (_lock)
            {
                _nodes.TryGetValue(nodeId, out node);
                if (node != null)
                    foreach (var r in node.References)
                    {
                        // Filtr směru (BrowseDirection: 0 forward, 1 inverse, 2 both)
                        bool dirOk = direction switch { 0 => r.IsForward, 1 => !r.IsForward, 2 => true, _ => false };
                        if (!dirOk || !RefMatches(r.ReferenceType, refFilter, includeSubtypes)) continue;
                        // Filtr NodeClass (0 = všechny uzly)
                        if (nodeClassMask != 0)
                        {
                            // Node class values used here (1, 2, 8, 16, 32) are single bits, so a
                            // bitwise AND with the mask tests membership. A target not found in
                            // _nodes counts as 0 and is always dropped when a mask is given.
                            int tc = _nodes.TryGetValue(r.Target, out var t) ? t.NodeClass : 0;
                            if ((nodeClassMask & tc) == 0) continue;
                        }
                        refs.Add(r);
                    }
            }

            if (node == null)
            {
                // Unknown node: a bad status, a null continuation point and an empty reference
                // list, so the response layout is the same as in the success path.
                e.StatusCode(Ua.BadNodeIdUnknown);
                e.ByteString(null);
                e.Int32(0);
                return;
            }

            e.StatusCode(Ua.Good);
            // Always null: every matching reference goes into this one response, and there is no
            // paging.
            e.ByteString(null);             // continuation point
            e.Int32(refs.Count);
            foreach (var r in refs)
                WriteReferenceDescription(e, r);
        }

        /// <summary>
        /// Looks the target up again under the lock to fill in its names, class and type
        /// definition. A target missing from _nodes is still described, using its id text as the
        /// names, node class 0 and a null type definition.
        /// </summary>
        private void WriteReferenceDescription(UaEncoder e, UaReference r)
        {
            UaNode? t;
            lock (_lock) _nodes.TryGetValue(r.Target, out t);

            e.NodeId(UaNodeId.FromNumeric(0, r.ReferenceType));   // referenceTypeId
            e.Bool(r.IsForward);                                   // isForward
            e.ExpandedNodeId(r.Target);                            // nodeId
            if (t != null)
            {
                e.QualifiedName(t.BrowseNs, t.BrowseName);         // browseName
                e.LocalizedText(t.DisplayName);                    // displayName
                e.Int32(t.NodeClass);                              // nodeClass
                e.ExpandedNodeId(t.TypeDefinition != 0
                    ? UaNodeId.FromNumeric(0, t.TypeDefinition)
                    : UaNodeId.Null);                              // typeDefinition
            }
            else
            {
                e.QualifiedName(0, r.Target?.ToString());
                e.LocalizedText(r.Target?.ToString());
                e.Int32(0);
                e.ExpandedNodeId(UaNodeId.Null);
            }
        }

        /// <summary>Filtr referenčních typů — References (31) zahrnuje vše,
        /// s includeSubtypes platí i podtypy HierarchicalReferences, HasChild a Aggregates.</summary>
        private static bool RefMatches(uint refType, uint filter, bool includeSubtypes)
        {
            // A zero filter accepts every reference type. Otherwise, an exact match is accepted
            // before the subtype table is consulted.
            if (filter == 0) return true;
            if (refType == filter) return true;
            if (!includeSubtypes) return false;
            // The subtype table is fixed here. Example: filter HierarchicalReferences with
            // includeSubtypes accepts Organizes and HasProperty but rejects HasTypeDefinition;
            // with includeSubtypes false, only HierarchicalReferences itself matches.
            return filter switch
            {
                Ua.NsReferences                => true,
                Ua.NsHierarchicalReferences    => refType == Ua.NsHasChild || refType == Ua.NsOrganizes
                                                  || refType == Ua.NsHasComponent || refType == Ua.NsHasProperty
                                                  || refType == Ua.NsAggregates || refType == Ua.NsHasSubtype,
                Ua.NsHasChild                  => refType == Ua.NsHasComponent || refType == Ua.NsHasProperty
                                                  || refType == Ua.NsAggregates || refType == Ua.NsHasSubtype,
                Ua.NsAggregates                => refType == Ua.NsHasComponent || refType == Ua.NsHasProperty,
                _                              => false,
            };
        }

        // ================== Read ==================

        public void WriteReadValue(UaEncoder e, UaNodeId nodeId, uint attributeId)
        {
            // The lock covers only the lookup; the node's fields are read afterwards from the node
            // object obtained here, so a concurrent Rebuild does not change it.
            UaNode? node;
            lock (_lock) _nodes.TryGetValue(nodeId, out node);

            if (node == null)
            {
                e.DataValueStatus(Ua.BadNodeIdUnknown);
                return;
            }
            // One timestamp is taken for the whole call and used as the source time of every
            // attribute answered here.
            var now = DateTime.UtcNow;
            bool isVariable = node.NodeClass == Ua.NsNodeClass_Variable;

            switch (attributeId)
            {
                case Ua.NsAttr_NodeId:
                    // Each successful attribute is written the same way: mask byte, variant value,
                    // Good status and the time. Failures write only a status-bearing DataValue
                    // through DataValueStatus.
                    e.Byte(Ua.DvValueMask); e.VarNodeId(node.NodeId);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_NodeClass:
                    e.Byte(Ua.DvValueMask); e.VarInt32(node.NodeClass);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_BrowseName:
                    e.Byte(Ua.DvValueMask); e.VarQualifiedName(node.BrowseNs, node.BrowseName);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_DisplayName:
                    e.Byte(Ua.DvValueMask); e.VarLocalizedText(node.DisplayName);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_Description:
                    e.Byte(Ua.DvValueMask); e.VarLocalizedText("");
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_WriteMask:
                case Ua.NsAttr_UserWriteMask:
                    e.Byte(Ua.DvValueMask); e.VarUInt32(0);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_IsAbstract:
                    // IsAbstract exists only for type-like node classes and is always reported as
                    // false. For Object and Variable nodes the call answers BadAttributeIdInvalid.
                    if (node.NodeClass is not (Ua.NsNodeClass_ObjectType or Ua.NsNodeClass_VariableType
                                               or Ua.NsNodeClass_ReferenceType or Ua.NsNodeClass_DataType))
                    { e.DataValueStatus(Ua.BadAttributeIdInvalid); return; }
                    e.Byte(Ua.DvValueMask); e.VarBoolean(false);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case 12:   // EventNotifier
                    // Object and View nodes report an EventNotifier of 0, meaning they raise no
                    // events; other classes reject the attribute.
                    if (node.NodeClass == Ua.NsNodeClass_Object || node.NodeClass == Ua.NsNodeClass_View)
                    {
                        e.Byte(Ua.DvValueMask); e.VarByte(0);
                        e.StatusCode(Ua.Good); e.DateTime(now);
                    }
                    else e.DataValueStatus(Ua.BadAttributeIdInvalid);
                    break;
                case Ua.NsAttr_Value:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    // System variables never touch AddressSpace; tag variables do, through
                    // WriteTagValue, which may still fail if the tag was removed since the last
                    // rebuild.
                    if (node.Sys != SysVal.None) { WriteSystemValue(e, node, now); break; }
                    WriteTagValue(e, node);
                    break;
                case Ua.NsAttr_DataType:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    e.Byte(Ua.DvValueMask);
                    // Tag variables leave DataTypeId at 0, so their data type node id is the
                    // built-in type number itself. Example: a VT_R8 tag maps to Double and reports
                    // that number as a namespace 0 id.
                    e.VarNodeId(UaNodeId.FromNumeric(0, node.DataTypeId != 0
                        ? node.DataTypeId : (uint)node.BuiltinType));
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_ValueRank:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    e.Byte(Ua.DvValueMask); e.VarInt32(node.ValueRank);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_ArrayDimensions:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    // The status alone is written, with no value.
                    e.DataValueStatus(Ua.Good);     // prázdné pole
                    break;
                case Ua.NsAttr_AccessLevel:
                case Ua.NsAttr_UserAccessLevel:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    e.Byte(Ua.DvValueMask); e.VarByte(node.AccessLevel);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_MinimumSamplingInterval:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    e.Byte(Ua.DvValueMask); e.VarDouble(0.0);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                case Ua.NsAttr_Historizing:
                    if (!isVariable) { e.DataValueStatus(Ua.BadAttributeIdInvalid); break; }
                    e.Byte(Ua.DvValueMask); e.VarBoolean(false);
                    e.StatusCode(Ua.Good); e.DateTime(now);
                    break;
                default:
                    e.DataValueStatus(Ua.BadAttributeIdInvalid);
                    break;
            }
        }

        /// <summary>Systémové uzly (NamespaceArray/ServerStatus…) — vždy Good.</summary>
        private void WriteSystemValue(UaEncoder e, UaNode node, DateTime now)
        {
            // The mask byte is written first because every branch below emits exactly one variant,
            // followed by the shared status and timestamp.
            e.Byte(Ua.DvValueMask);
            switch (node.Sys)
            {
                case SysVal.NamespaceArray:
                    e.VarStringArray(new[] { "http://opcfoundation.org/UA/", "urn:INDUSTRY:OpcUaServer" });
                    break;
                case SysVal.ServerArray:
                    e.VarStringArray(new[] { "urn:INDUSTRY:OpcUaServer" });
                    break;
                case SysVal.ServerState:
                    e.VarInt32(0);      // ServerState_Running
                    break;
                case SysVal.CurrentTime:
                    e.VarDateTime(now);
                    break;
                case SysVal.StartTime:
                    e.VarDateTime(_startTime);
                    break;
                case SysVal.ServerStatus:
                    // The body bytes come from BuildServerStatus using the same now, so
                    // CurrentTime inside the structure matches the DataValue timestamp.
                    e.VarExtensionObject(UaNodeId.FromNumeric(0, 864 /*ServerStatusDataType binary encoding*/),
                                         BuildServerStatus(now));
                    break;
                default:
                    // A Sys value without its own branch gets an Int32 zero rather than an error.
                    e.VarInt32(0);
                    break;
            }
            e.StatusCode(Ua.Good);
            e.DateTime(now);
        }

        /// <summary>Binární ServerStatusDataType jako tělo ExtensionObjectu.</summary>
        private byte[] BuildServerStatus(DateTime now)
        {
            // A separate encoder produces the raw structure bytes. The fields must be written in
            // this exact order, since the binary body carries no field names.
            var b = new UaEncoder();
            b.DateTime(_startTime);                                 // StartTime
            b.DateTime(now);                                        // CurrentTime
            b.Int32(0);                                             // ServerState = Running
            // BuildInfo
            b.String("urn:INDUSTRY:OpcUaServer");                   // ProductUri
            b.String("brirevan");                                    // ManufacturerName
            b.String("INDUSTRY OPC UA Server");                     // ProductName
            b.String(Branding.Version);                             // SoftwareVersion
            b.String("1");                                          // BuildNumber
            b.DateTime(Branding.ReleaseDate);                       // BuildDate
            b.UInt32(0);                                            // SecondsTillShutdown
            b.LocalizedText(null);                                  // ShutdownReason
            return b.ToArray();
        }

        private void WriteTagValue(UaEncoder e, UaNode node)
        {
            // The ItemId stored at rebuild time is looked up again, so values, quality and
            // timestamp always reflect the current AddressSpace state.
            var tag = _addressSpace.GetTag(node.ItemId!);
            if (tag == null)
            {
                e.DataValueStatus(Ua.BadNodeIdUnknown);
                return;
            }
            uint status = Ua.QualityToStatus(tag.Quality);
            // A tag that has never been updated has a default timestamp; the current time is sent
            // instead of year one.
            var ts = tag.Timestamp == default ? DateTime.UtcNow : tag.Timestamp;
            // The value is wrapped using the built-in type chosen at rebuild time, not one derived
            // from the runtime type of tag.Value.
            var variant = UaVariant.Scalar(node.BuiltinType, tag.Value);
            e.Byte(Ua.DvValueMask);
            e.Variant(variant);
            e.StatusCode(status);
            e.DateTime(ts);
        }

        // ================== Write ==================

        public uint ApplyWrite(UaNodeId nodeId, uint attributeId, UaVariant value)
        {
            // The checks below run in order, so the first failing one decides the status. Example:
            // writing DisplayName on a tag returns BadNotWritable before access rights are
            // examined.
            UaNode? node;
            lock (_lock) _nodes.TryGetValue(nodeId, out node);

            if (node == null) return Ua.BadNodeIdUnknown;
            if (attributeId != Ua.NsAttr_Value) return Ua.BadNotWritable;
            // System variables have no ItemId, so they are rejected here even though they are
            // Variables.
            if (node.NodeClass != Ua.NsNodeClass_Variable || node.ItemId == null)
                return Ua.BadNotWritable;
            // Bit 0x02 comes from the tag's AccessRights at rebuild time; a tag whose rights
            // changed keeps its old level until the next rebuild.
            if ((node.AccessLevel & 0x02) == 0) return Ua.BadNotWritable;
            // A write carrying an empty variant or a null value is refused without calling
            // AddressSpace.
            if (value.BuiltinType == 0 || value.Value == null) return Ua.StatusBadNothingToDo;

            try
            {
                // The value is handed over as received from the client, and the string names the
                // source of the write. The new value becomes visible on the next Read or
                // monitoring check.
                _addressSpace.WriteValue(node.ItemId, value.Value, "OPC UA");
                return Ua.Good;
            }
            catch (Exception ex)
            {
                // Any exception from AddressSpace is logged with the ItemId and turned into a
                // status, so a failed write never escapes to the session.
                MyOpcDaServer.Log($"[OPC UA] Write '{node.ItemId}' selhal: {ex.Message}");
                return Ua.BadInternalError;
            }
        }

        // ================== Monitoring ==================

        /// <summary>
        /// Aktuální podpis hodnoty uzlu (false pokud uzel neexistuje / není proměnná).
        /// Monitored item pošle notifikaci jen při změně podpisu.
        /// </summary>
        public bool TryMonitorSignature(UaNodeId nodeId, out string? sig)
        {
            sig = null;
            UaNode? node;
            lock (_lock) _nodes.TryGetValue(nodeId, out node);
            if (node == null || node.NodeClass != Ua.NsNodeClass_Variable) return false;

            if (node.Sys != SysVal.None)
            {
                // Constant strings mean the static system nodes notify only once. CurrentTime and
                // ServerStatus embed the time to the second, so they change at most once per
                // second.
                sig = node.Sys switch
                {
                    SysVal.ServerState => "state=0",
                    SysVal.StartTime   => "start",
                    SysVal.NamespaceArray => "nsarr",
                    SysVal.ServerArray => "srvarr",
                    SysVal.CurrentTime => "ct=" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
                    SysVal.ServerStatus=> "ss=" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
                    _                  => "sys",
                };
                return true;
            }

            // A tag removed from AddressSpace yields the fixed signature "bad", which triggers one
            // notification and then stays unchanged.
            var tag = _addressSpace.GetTag(node.ItemId!);
            if (tag == null) { sig = "bad"; return true; }
            // Status in hex plus the value text, for example "00000000|42". A change in timestamp
            // alone does not change the signature, and a null value is shown as "∅".
            sig = Ua.QualityToStatus(tag.Quality).ToString("X8") + "|" + (tag.Value?.ToString() ?? "∅");
            return true;
        }

        /// <summary>DataValue (stejný formát jako WriteReadValue/Value) pro Publish notifikaci.</summary>
        public void WriteMonitoredDataValue(UaEncoder e, UaNodeId nodeId)
        {
            // Shares WriteSystemValue and WriteTagValue with Read, so a notification carries the
            // same DataValue a Read of the Value attribute would return.
            UaNode? node;
            lock (_lock) _nodes.TryGetValue(nodeId, out node);
            if (node == null) { e.DataValueStatus(Ua.BadNodeIdUnknown); return; }
            if (node.Sys != SysVal.None) { WriteSystemValue(e, node, DateTime.UtcNow); return; }
            WriteTagValue(e, node);
        }

        /// <summary>
        /// Read under the lock so it never observes the dictionary mid-swap; the count includes
        /// standard, type and Server nodes, not just tags.
        /// </summary>
        public int NodeCount { get { lock (_lock) return _nodes.Count; } }
    }
