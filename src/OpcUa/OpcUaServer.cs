/*
 * Runs a minimal OPC UA binary-protocol server over TCP with no message security, backed by a node
 * manager built from the given address space. Start opens a listener whose accept thread spawns
 * one background thread per socket. That thread performs the HEL/ACK handshake, reassembles OPN
 * and MSG chunks into whole requests, and dispatches them by the numeric type id of each request
 * to service handlers, which encode responses and send them back as chunked MSG frames.
 * Subscriptions, monitored items and queued Publish requests live on per-connection state, and
 * both a per-connection timer and each incoming Publish drive sampling, so responses can be
 * written from two threads at once; a per-connection write lock keeps their frames apart. Channel,
 * session, subscription and monitored-item ids come from counters shared by all connections.
 */
using System.Net;
using System.Net.Sockets;

namespace DormeLor.OpcUa;

/// <summary>
/// Minimální OPC UA server (binární protokol, zabezpečený kanál „None“) nad TCP.
/// Implementuje: discovery/session/read/write/browse a binární Subscription service set
/// (CreateSubscription/ModifySubscription/CreateMonitoredItems/Publish → PublishResponse
/// s DataChangeNotification; vzorkování každých 250 ms, odeslání jen při změně hodnoty).
/// <para>Klient musí posílat PublishRequesty; server na ně odpovídá DataChangeNotification
/// s položkami, které se změnily, nebo po MaxKeepAlive ticích bez změny prázdnou keep-alive zprávou.</para>
/// Bezpečnost: SecurityPolicy=None, MessageSecurityMode=None, Anonymous token.
/// </summary>
internal sealed class OpcUaServer
{
    private readonly AddressSpace _addressSpace;
    private readonly UaNodeManager _nodes;
    private readonly int _port;
    /// <summary>
    /// Created in Start. Stop stops it, which makes the blocking accept throw and ends the accept
    /// loop.
    /// </summary>
    private TcpListener? _listener;
    private Thread? _acceptThread;
    /// <summary>
    /// Volatile because the accept thread, connection threads and timer callbacks read it while
    /// Start and Stop set it from another thread.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Incremented with Interlocked from connection threads, so the first channel id handed out is
    /// 1 and numbering continues across all connections.
    /// </summary>
    private int _channelCounter;
    private int _sessionCounter;

    /// <summary>
    /// Counts sockets still in the list: handler threads remove their own socket when they end, and
    /// Stop clears the whole list.
    /// </summary>
    public int ConnectionCount { get { lock (_clientsLock) return _clients.Count; } }
    public int NodeCount => _nodes.NodeCount;

    private readonly object _clientsLock = new object();
    /// <summary>
    /// Guarded by _clientsLock. It holds every accepted socket so that Stop can close them and
    /// unblock their pending reads.
    /// </summary>
    private readonly List<TcpClient> _clients = new();
    /// <summary>
    /// Shared by all connections, so subscription and monitored-item ids are unique server-wide and
    /// start at 1.
    /// </summary>
    private int _subIdCounter, _monIdCounter;

    public OpcUaServer(AddressSpace addressSpace, int port)
    {
        _addressSpace = addressSpace;
        _port = port;
        _nodes = new UaNodeManager(addressSpace);
    }

    public void Start()
    {
        // The node manager's build step runs before the listener opens; Read, Write, Browse and
        // CreateMonitoredItems call it again before they touch nodes.
        _nodes.EnsureBuilt();
        // IPAddress.Any binds every local interface on the configured port.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        _running = true;
        // A background thread does not keep the process alive after the foreground threads end.
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "OpcUaAccept" };
        _acceptThread.Start();
        MyOpcDaServer.Log($"[OPC UA] Server naslouchá na opc.tcp://localhost:{_port}  ({_nodes.NodeCount} uzlů)");
    }

    public void Stop()
    {
        // Cleared before the listener stops, so the exception thrown out of the blocked accept is
        // treated as shutdown and ends the loop instead of being retried.
        _running = false;
        try { _listener?.Stop(); } catch { }
        lock (_clientsLock)
        {
            // Closing each socket makes its handler's pending read fail, which sends that handler
            // into its cleanup; the handler's later Remove finds nothing in the cleared list.
            foreach (var c in _clients) { try { c.Close(); } catch { } }
            _clients.Clear();
        }
        MyOpcDaServer.Log("[OPC UA] Server zastaven.");
    }

    private void AcceptLoop()
    {
        while (_running)
        {
            TcpClient client;
            // While the server is running, a failed accept is simply retried.
            try { client = _listener!.AcceptTcpClient(); }
            catch { if (!_running) break; continue; }
            // The socket is registered before its thread starts, so a Stop at any later point can
            // close it.
            lock (_clientsLock) _clients.Add(client);
            // One thread per connection. The lambda captures the client variable declared inside
            // this loop iteration, so each thread gets its own socket.
            var t = new Thread(() => HandleClient(client)) { IsBackground = true, Name = "OpcUaConn" };
            t.Start();
        }
    }

    // ============================================================
    // Spojení (jedno na klienta) — rámce, sekvence, session
    // ============================================================
    private sealed class Conn
    {
        public NetworkStream Stream = null!;
        /// <summary>
        /// Zero until the first OpenSecureChannel. HandleOpenSecureChannel treats zero as having no
        /// channel yet, even for a Renew.
        /// </summary>
        public uint ChannelId;
        public uint TokenId;
        /// <summary>
        /// Last sequence number used on this connection. NextSeq pre-increments, so the first frame
        /// sent carries 1, and OPN and MSG frames share this counter.
        /// </summary>
        public uint Seq;
        /// <summary>
        /// Largest chunk the client accepts. The default applies until HandleHello replaces it with
        /// the negotiated value, which lies between 8192 and 262144.
        /// </summary>
        public int SendBuffer = 65536;
        /// <summary>
        /// Endpoint URL sent in HEL. EndpointUrl uses it when a request names no URL.
        /// </summary>
        public string? HelloEndpoint;
        public string? Remote;
        public string? ClientName;
        /// <summary>
        /// Set only after a successful HEL/ACK, so the disconnect message is logged only for
        /// connections whose start was logged.
        /// </summary>
        public bool Greeted;

        // Subscriptions
        public readonly object WriteLock = new object();              // serializace celých MSG chunků
        /// <summary>
        /// Held by SampleTick so the timer callback and a Publish on the connection thread never
        /// sample at the same time.
        /// </summary>
        public readonly object SampleLock = new object();             // serializuje SampleTick
        /// <summary>
        /// Every reader and writer locks the list object itself, including FindSub, RemoveSub and
        /// EnsureSampleTimer.
        /// </summary>
        public readonly List<Subscription> Subs = new();              // přístup pod zámkem
        /// <summary>
        /// Each Publish request waits here until SampleTick answers it with a data change or a
        /// keep-alive; requests are answered in the order they arrived.
        /// </summary>
        public readonly Queue<PendingPub> PubQueue = new();           // FIFO PublishRequestů klienta
        /// <summary>
        /// Created at most once, by the first CreateSubscription, and disposed in HandleClient's
        /// cleanup.
        /// </summary>
        public Timer? SampleTimer;                                    // periodické vzorkování + push
        /// <summary>
        /// Volatile because the timer thread reads it to stop sampling once the connection has
        /// ended.
        /// </summary>
        public volatile bool Closed;

        public uint NextSeq() => ++Seq;
    }

    private sealed class Frame
    {
        /// <summary>
        /// Three-letter message type from the header, such as HEL, OPN, MSG or CLO.
        /// </summary>
        public string Type = "";
        /// <summary>
        /// Chunk kind: 'F' marks the final chunk, 'C' an intermediate one and 'A' an abort.
        /// </summary>
        public char ChunkType;
        /// <summary>
        /// Frame bytes after the 8-byte header.
        /// </summary>
        public byte[] Payload = Array.Empty<byte>();
    }

    /// <summary>Horní mez velikosti bufferů dojednávaných v HEL/ACK.</summary>
    private const int OurMaxBuffer = 262_144;

    /// <summary>Maximální přijatá velikost rámce (16 MB).</summary>
    private const uint MaxFrame = 16_777_216;

    // ----------------------------------------------------------
    // TCP I/O
    // ----------------------------------------------------------
    private static byte[] ReadExact(Stream s, int n)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            // Read may return fewer bytes than requested, so the loop repeats until n bytes have
            // arrived. A return of 0 means the peer closed the stream and becomes an IOException.
            int r = s.Read(buf, got, n - got);
            if (r <= 0) throw new IOException("Spojení uzavřeno.");
            got += r;
        }
        return buf;
    }

    private static Frame? ReadFrame(Stream s)
    {
        byte[] hdr;
        // A failure while reading the header is treated as a normal end of stream and yields null.
        // Failures while reading the body propagate to the caller.
        try { hdr = ReadExact(s, 8); }
        catch (IOException) { return null; }

        string type = System.Text.Encoding.ASCII.GetString(hdr, 0, 3);
        char chunk = (char)hdr[3];
        uint len = BitConverter.ToUInt32(hdr, 4);
        // The length field includes the 8 header bytes, so a value below 8 cannot be a frame, and
        // anything over 16 MB is refused before any buffer is allocated.
        if (len < 8 || len > MaxFrame) throw new IOException("Neplatná velikost rámce: " + len);
        // Example: a length of 108 reads a 100-byte payload.
        var payload = ReadExact(s, (int)len - 8);
        return new Frame { Type = type, ChunkType = chunk, Payload = payload };
    }

    private static void SendFrame(Conn conn, string type, char chunk, byte[] payload)
    {
        // The length includes the header. A 100-byte payload gives 108, which is written
        // little-endian as 6C 00 00 00.
        uint len = (uint)(8 + payload.Length);
        var hdr = new byte[8];
        hdr[0] = (byte)type[0]; hdr[1] = (byte)type[1]; hdr[2] = (byte)type[2];
        hdr[3] = (byte)chunk;
        hdr[4] = (byte)(len & 0xFF); hdr[5] = (byte)((len >> 8) & 0xFF);
        hdr[6] = (byte)((len >> 16) & 0xFF); hdr[7] = (byte)((len >> 24) & 0xFF);
        // Header and payload are written under the connection's write lock so a frame from the
        // sampling timer cannot land between them. Monitor locks are reentrant, so SendOpen and
        // SendMsg can already hold this lock when they call here.
        lock (conn.WriteLock)
        {
            conn.Stream.Write(hdr, 0, 8);
            if (payload.Length > 0) conn.Stream.Write(payload, 0, payload.Length);
            conn.Stream.Flush();
        }
    }

    // ----------------------------------------------------------
    // Hlavní smyčka spojení
    // ----------------------------------------------------------
    private void HandleClient(TcpClient client)
    {
        var conn = new Conn();
        try
        {
            // Nagle's algorithm is disabled so small responses go out without delay.
            client.NoDelay = true;
            conn.Stream = client.GetStream();
            // The remote endpoint is used only for logging, so a failure to read it is ignored.
            try { conn.Remote = client.Client.RemoteEndPoint?.ToString(); } catch { }

            // Handshake HEL → ACK
            var f = ReadFrame(conn.Stream);
            // If the first frame is anything other than HEL, the client gets an ERR frame and the
            // finally block closes the connection.
            if (f == null || f.Type != "HEL") { SendError(conn, Ua.StatusBadInternalError, "Expected HEL"); return; }
            HandleHello(conn, f.Payload);
            conn.Greeted = true;
            MyOpcDaServer.Log($"[OPC UA] ▶ Spojení z {conn.Remote ?? "?"}");

            // Sestavování vícerámcové zprávy (chunked Request)
            MemoryStream? reqBuf = null;
            // reqType is taken from the first chunk of a message. reqRequestId is overwritten by
            // every chunk, so the response uses the request id of the final chunk.
            string? reqType = null;
            uint reqRequestId = 0;

            // The loop ends when Stop clears _running, at end of stream, on CLO, on any other
            // unknown message type, or when a handler asks to close.
            while (_running)
            {
                var frm = ReadFrame(conn.Stream);
                if (frm == null) break;
                if (frm.Type == "CLO") break;
                if (frm.Type != "OPN" && frm.Type != "MSG") break;

                var rd = new UaDecoder(frm.Payload);
                // Skips the secure-channel id so the decoder reaches the security header.
                rd.UInt32(); // SecureChannelId
                if (frm.Type == "OPN")
                {
                    // Security header
                    rd.String();           // SecurityPolicyUri
                    rd.ByteString();       // SenderCertificate
                    rd.ByteString();       // ReceiverCertificateThumbprint
                }
                else // MSG
                {
                    // MSG frames carry only the token id as their symmetric security header.
                    rd.UInt32();           // TokenId
                }
                // SequenceHeader (SequenceNumber + RequestId)
                rd.UInt32();
                reqRequestId = rd.UInt32();

                // Everything after the headers is the service body, which is appended to the
                // buffer for the current message.
                int bodyOff = rd.Position;
                if (reqBuf == null)
                {
                    reqBuf = new MemoryStream();
                    reqType = frm.Type;
                }
                reqBuf.Write(frm.Payload, bodyOff, frm.Payload.Length - bodyOff);

                // An abort chunk discards everything gathered so far, including its own body, and
                // the loop waits for a new message.
                if (frm.ChunkType == 'A')           // aborted
                {
                    reqBuf = null; reqType = null;
                    continue;
                }
                // For 'C' chunks the loop keeps collecting.
                if (frm.ChunkType != 'F') continue; // čekáme další chunky

                // Máme celou zprávu
                var body = reqBuf.ToArray();
                reqBuf = null;
                bool close = HandleMessage(conn, reqType!, reqRequestId, body);
                reqType = null;
                if (close) break;
            }
        }
        catch (IOException) { /* odpojení */ }
        catch (Exception ex)
        {
            // Other exceptions are logged. In every case the finally block runs the cleanup.
            MyOpcDaServer.Log("[OPC UA] Spojení chyba: " + ex.Message);
        }
        finally
        {
            // Set first, so a timer callback that is already queued sees Closed and returns
            // without using the closed stream.
            conn.Closed = true;
            // Disposing the timer stops any further periodic sampling for this connection.
            try { conn.SampleTimer?.Dispose(); } catch { }
            lock (_clientsLock) _clients.Remove(client);
            try { client.Close(); } catch { }
            if (conn.Greeted)
                MyOpcDaServer.Log($"[OPC UA] ◀ Odpojeno: {conn.Remote ?? "?"}{(string.IsNullOrEmpty(conn.ClientName) ? "" : " (client='" + conn.ClientName + "')")}");
        }
    }

    private void HandleHello(Conn conn, byte[] payload)
    {
        var rd = new UaDecoder(payload);
        rd.UInt32();                  // ProtocolVersion
        // The client's receive size limits what the server sends, and the client's send size
        // becomes what the server reports it can receive.
        uint cRecv = rd.UInt32();     // ReceiveBufferSize
        uint cSend = rd.UInt32();     // SendBufferSize
        rd.UInt32();                  // MaxMessageSize
        rd.UInt32();                  // MaxChunkCount
        conn.HelloEndpoint = rd.Remaining > 0 ? rd.String() : null;

        // Each limit is clamped to the range 8192 to 262144. A client SendBufferSize of 4096 gives
        // 8192, and a ReceiveBufferSize of 1,000,000 gives 262144.
        uint recvLimit = Math.Min(OurMaxBuffer, Math.Max(8192, cSend));
        uint sendLimit = Math.Min(OurMaxBuffer, Math.Max(8192, cRecv));
        // SendMsg cuts outgoing messages into chunks that fit this size.
        conn.SendBuffer = (int)sendLimit;

        var e = new UaEncoder();
        e.UInt32(0);             // ProtocolVersion = 0
        e.UInt32(recvLimit);     // ReceiveBufferSize (podle SendBufferSize klienta)
        e.UInt32(sendLimit);     // SendBufferSize (podle ReceiveBufferSize klienta)
        e.UInt32(0);             // MaxMessageSize = 0 (bez limitu)
        e.UInt32(0);             // MaxChunkCount = 0 (bez limitu)
        SendFrame(conn, "ACK", 'F', e.ToArray());
    }

    /// <summary>
    /// Builds an ERR frame holding a status code and a reason text. A failure to send it is ignored
    /// because the caller drops the connection right after.
    /// </summary>
    private static void SendError(Conn conn, uint code, string reason)
    {
        var e = new UaEncoder();
        e.UInt32(code);
        e.String(reason);
        try { SendFrame(conn, "ERR", 'F', e.ToArray()); } catch { }
    }

    // ----------------------------------------------------------
    // Chunk builders (MSG / OPN)
    // ----------------------------------------------------------
    private void SendOpen(Conn conn, uint requestId, byte[] body)
    {
        // The write lock covers both taking the sequence number and sending the frame, so sequence
        // numbers go out in the order they are assigned.
        lock (conn.WriteLock)
        {
            var e = new UaEncoder();
            e.UInt32(conn.ChannelId);
            e.String("http://opcfoundation.org/UA/SecurityPolicy#None"); // SecurityPolicyUri
            e.ByteString(null);                              // SenderCertificate
            e.ByteString(null);                              // ReceiverCertificateThumbprint
            e.UInt32(conn.NextSeq());
            e.UInt32(requestId);
            e.Raw(body);
            SendFrame(conn, "OPN", 'F', e.ToArray());
        }
    }

    private void SendMsg(Conn conn, uint requestId, byte[] body)
    {
        // Subtracts the 8-byte message header, the 8 bytes of channel id and token id, and the
        // 8-byte sequence header from the negotiated buffer. Example: 65536 leaves 65512 bytes of
        // body per chunk.
        int room = conn.SendBuffer - 8 - 8 - 8;   // hdr + channel/token + sequence
        // A room below 1024 falls back to 8192.
        if (room < 1024) room = 8192;

        // The whole message is sent under the write lock, so its chunks and their consecutive
        // sequence numbers are never interleaved with another message's chunks from the sampling
        // timer.
        lock (conn.WriteLock)
        {
            int pos = 0;
            // The do-while sends one frame even for an empty body, and that frame is marked final.
            do
            {
                int len = Math.Min(room, body.Length - pos);
                // Example: a 100,000-byte body with a room of 65512 goes out as a 65512-byte 'C'
                // chunk followed by a 34488-byte 'F' chunk, both with the same request id.
                bool final = (pos + len) >= body.Length;
                var e = new UaEncoder();
                e.UInt32(conn.ChannelId);
                e.UInt32(conn.TokenId);
                e.UInt32(conn.NextSeq());
                e.UInt32(requestId);
                if (len > 0)
                {
                    var slice = new byte[len];
                    Array.Copy(body, pos, slice, 0, len);
                    e.Raw(slice);
                }
                SendFrame(conn, "MSG", final ? 'F' : 'C', e.ToArray());
                pos += len;
            } while (pos < body.Length);
        }
    }

    // ----------------------------------------------------------
    // Dispatch jedné zprávy (Request → Response)
    // ----------------------------------------------------------
    /// <summary>Vrací true pokud se spojení má zavřít.</summary>
    private bool HandleMessage(Conn conn, string frameType, uint requestId, byte[] body)
    {
        var rd = new UaDecoder(body);
        // The body begins with the encoded type id of the request, and dispatch uses its numeric
        // part.
        var typeId = rd.NodeId();
        uint typeIdId = typeId.Numeric;

        // OPN bodies go to HandleOpenSecureChannel, which reads the request header itself, so the
        // generic header skip below is not applied to them.
        if (frameType == "OPN")
        {
            HandleOpenSecureChannel(conn, requestId, rd);
            return false;
        }

        // Skips the request header and keeps its request handle. Each response echoes this handle
        // so the client can match it to its request.
        uint handle = rd.SkipRequestHeader();

        switch (typeIdId)
        {
            case Ua.IdGetEndpointsRequest: HandleGetEndpoints(conn, requestId, handle, rd); break;
            case Ua.IdFindServersRequest: HandleFindServers(conn, requestId, handle, rd); break;
            case Ua.IdCreateSessionRequest: HandleCreateSession(conn, requestId, handle, rd); break;
            case Ua.IdActivateSessionRequest: HandleActivateSession(conn, requestId, handle); break;
            case Ua.IdCloseSessionRequest: HandleCloseSession(conn, requestId, handle); break;
            case Ua.IdReadRequest: HandleRead(conn, requestId, handle, rd); break;
            case Ua.IdWriteRequest: HandleWrite(conn, requestId, handle, rd); break;
            case Ua.IdBrowseRequest: HandleBrowse(conn, requestId, handle, rd); break;
            case Ua.IdBrowseNextRequest: HandleBrowseNext(conn, requestId, handle, rd); break;
            case Ua.IdRegisterNodesRequest: HandleRegisterNodes(conn, requestId, handle, rd); break;
            case Ua.IdUnregisterNodesRequest: HandleUnregisterNodes(conn, requestId, handle); break;
            case Ua.IdCreateSubscriptionRequest: HandleCreateSubscription(conn, requestId, handle, rd); break;
            case Ua.IdModifySubscriptionRequest: HandleModifySubscription(conn, requestId, handle, rd); break;
            case Ua.IdSetPublishingModeRequest: HandleSetPublishingMode(conn, requestId, handle, rd); break;
            case Ua.IdDeleteSubscriptionsRequest: HandleDeleteSubscriptions(conn, requestId, handle, rd); break;
            case Ua.IdCreateMonitoredItemsRequest: HandleCreateMonitoredItems(conn, requestId, handle, rd); break;
            case Ua.IdModifyMonitoredItemsRequest: HandleModifyMonitoredItems(conn, requestId, handle, rd); break;
            case Ua.IdSetMonitoringModeRequest: HandleSetMonitoringMode(conn, requestId, handle, rd); break;
            case Ua.IdDeleteMonitoredItemsRequest: HandleDeleteMonitoredItems(conn, requestId, handle, rd); break;
            case Ua.IdPublishRequest: HandlePublish(conn, requestId, handle, rd); break;
            case Ua.IdRepublishRequest:
                // Bez historie notifikací vracíme BadMessageNotAvailable.
                SendServiceFault(conn, requestId, handle, Ua.StatusBadMessageNotAvailable);
                break;
            // CloseSecureChannel gets no reply. Returning true makes the connection loop exit, and
            // the socket is then closed.
            case Ua.IdCloseSecureChannelRequest: return true;
            // Any other type id gets a ServiceFault with BadServiceUnsupported, and the connection
            // stays open.
            default: SendServiceFault(conn, requestId, handle, Ua.StatusBadServiceUnsupported); break;
        }
        return false;
    }

    // ----------------------------------------------------------
    // Konkrétní služby
    // ----------------------------------------------------------
    private void HandleOpenSecureChannel(Conn conn, uint requestId, UaDecoder d)
    {
        uint handle = d.SkipRequestHeader();
        d.UInt32();          // ClientProtocolVersion
        int reqType = d.Int32();   // 0 = Issue, 1 = Renew
        d.Int32();           // SecurityMode
        d.ByteString();      // ClientNonce
        d.UInt32();          // RequestedLifetime

        // An Issue, or a Renew on a connection that has no channel yet, allocates a new
        // server-wide channel id and restarts the token at 1. A Renew on an existing channel keeps
        // the channel id and increments the token, so token 1 becomes 2.
        if (reqType == 0 || conn.ChannelId == 0)
        {
            conn.ChannelId = (uint)Interlocked.Increment(ref _channelCounter);
            conn.TokenId = 1;
        }
        else
        {
            conn.TokenId++;
        }

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdOpenSecureChannelResponse));
        WriteResponseHeader(e, handle, 0);
        e.UInt32(0);                          // ServerProtocolVersion
        e.UInt32(conn.ChannelId);             // SecureChannelId
        e.UInt32(conn.TokenId);               // SecurityTokenId
        e.DateTime(DateTime.UtcNow);          // CreatedAt
        // The revised lifetime is one hour in milliseconds, whatever lifetime was requested.
        e.UInt32(3_600_000);                  // RevisedLifetime
        e.ByteString(new byte[] { 0 });       // ServerNonce (neutrál)
        // This response goes out as an OPN frame, not as MSG.
        SendOpen(conn, requestId, e.ToArray());
    }

    private string EndpointUrl(Conn conn)
    {
        return !string.IsNullOrEmpty(conn.HelloEndpoint) ? conn.HelloEndpoint! : ("opc.tcp://localhost:" + _port);
    }

    /// <summary>
    /// Writes the ApplicationDescription fields in their binary order. The single discovery URL is
    /// whatever endpoint URL the caller passes in.
    /// </summary>
    private void WriteApplicationDescription(UaEncoder e, string endpointUrl)
    {
        e.String("urn:INDUSTRY:OpcUaServer");           // ApplicationUri
        e.String("urn:INDUSTRY:ProductUri");            // ProductUri
        e.LocalizedText("INDUSTRY OPC UA Server");      // ApplicationName
        e.Int32(0);                                     // ApplicationType = Server
        e.String(null);                                 // GatewayServerUri
        e.String(null);                                 // DiscoveryProfileUri
        e.Int32(1);                                     // DiscoveryUrls count
        e.String(endpointUrl);                          // DiscoveryUrl[0]
    }

    /// <summary>
    /// Writes one EndpointDescription with no certificate, security mode None, the None policy, a
    /// single anonymous user-token policy, the UA TCP binary transport profile and security level
    /// 0. The nested application description repeats the same URL.
    /// </summary>
    private void WriteEndpointDescription(UaEncoder e, string endpointUrl)
    {
        e.String(endpointUrl);                                       // EndpointUrl
        WriteApplicationDescription(e, endpointUrl);                 // Server
        e.ByteString(null);                                          // ServerCertificate
        e.Int32(1);                                                  // SecurityMode = None
        e.String("http://opcfoundation.org/UA/SecurityPolicy#None"); // SecurityPolicyUri
        e.Int32(1);                                                  // UserIdentityTokens count
        e.String("anonymous");                                       // PolicyId
        e.Int32(0);                                                  // UserTokenType = Anonymous
        e.String(null);                                              // IssuedTokenType
        e.String(null);                                              // IssuerEndpointUrl
        e.String(null);                                              // SecurityPolicyUri (vlastní)
        e.String("http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary"); // TransportProfileUri
        e.Byte(0);                                                   // SecurityLevel
    }

    private void HandleGetEndpoints(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        // Decode EndpointUrl
        string url = d.String();
        // Echoes the URL the client asked about, or falls back to EndpointUrl when it is empty,
        // inside a response that lists exactly one endpoint. Decoding stops after EndpointUrl
        // because no later request field is needed.
        string clientUrl = string.IsNullOrEmpty(url) ? EndpointUrl(conn) : url;
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdGetEndpointsResponse));
        WriteResponseHeader(e, handle);
        e.Int32(1);
        WriteEndpointDescription(e, clientUrl);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleFindServers(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        string url = d.String();
        // Same URL fallback as GetEndpoints, but the response holds one application description
        // instead of an endpoint.
        string clientUrl = string.IsNullOrEmpty(url) ? EndpointUrl(conn) : url;
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdFindServersResponse));
        WriteResponseHeader(e, handle);
        e.Int32(1);
        WriteApplicationDescription(e, clientUrl);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleCreateSession(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        // The request fields have to be read in order to reach SessionName, so the
        // ClientDescription fields and the ServerUri are decoded and then discarded.
        d.String(); d.String();                  // ClientDescription: ApplicationUri, ProductUri
        string? appName = d.ReadLocalizedText();
        d.Int32();                               // ApplicationType
        d.String(); d.String();                  // GatewayServerUri, DiscoveryProfileUri
        int epArrCount = d.Int32();              // DiscoveryUrls
        // Each DiscoveryUrl is read only to keep the decoder aligned. A negative count reads none.
        for (int i = 0; i < epArrCount; i++) d.String();
        d.String(); string? clientUrl = d.String(); // ServerUri, EndpointUrl
        string? sessionName = d.String();   // SessionName = identifikace klienta
        // The logged client name is the application name if present, otherwise the session name,
        // otherwise a fixed placeholder.
        conn.ClientName = !string.IsNullOrEmpty(appName) ? appName : (!string.IsNullOrEmpty(sessionName) ? sessionName : "(neznámý)");
        MyOpcDaServer.Log($"[OPC UA] ▶ Session: client='{conn.ClientName}' session='{sessionName ?? ""}' ({conn.Remote ?? "?"})");

        // Session ids are numeric, in namespace 1, and offset by 100000, so the first session on
        // the server gets 100001.
        var sessId = UaNodeId.FromNumeric(1, (uint)Interlocked.Increment(ref _sessionCounter) + 100_000);
        // The authentication token is a fresh random GUID in namespace 1.
        var authToken = UaNodeId.FromGuid(1, Guid.NewGuid());
        // The endpoint the client named is echoed back; EndpointUrl is the fallback when it named
        // none.
        string echo = string.IsNullOrEmpty(clientUrl) ? EndpointUrl(conn) : clientUrl!;

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdCreateSessionResponse));
        WriteResponseHeader(e, handle);
        e.NodeId(sessId);
        e.NodeId(authToken);
        // The revised session timeout is one hour in milliseconds.
        e.Double(3_600_000);
        // 32 random bytes from the system cryptographic generator.
        e.ByteString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)); // ServerNonce
        e.ByteString(null);                      // ServerCertificate (anonymous, nepotřebujeme)
        // ServerEndpoints[1]
        e.Int32(1);
        WriteEndpointDescription(e, echo);
        e.Int32(0);                              // ServerSoftwareCertificates count
        e.String(null);                          // ServerSignature.Algorithm
        e.ByteString(null);                      // ServerSignature.Signature
        e.UInt32(0);                             // MaxRequestMessageSize
        SendMsg(conn, requestId, e.ToArray());
    }

    /// <summary>
    /// Answers without decoding the request body: it sends a new 32-byte server nonce with empty
    /// Results and DiagnosticInfos arrays.
    /// </summary>
    private void HandleActivateSession(Conn conn, uint requestId, uint handle)
    {
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdActivateSessionResponse));
        WriteResponseHeader(e, handle);
        e.ByteString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)); // ServerNonce
        e.Int32(0);                            // Results count
        e.Int32(0);                            // DiagnosticInfos count
        SendMsg(conn, requestId, e.ToArray());
    }

    /// <summary>
    /// The response is a bare response header.
    /// </summary>
    private void HandleCloseSession(Conn conn, uint requestId, uint handle)
    {
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdCloseSessionResponse));
        WriteResponseHeader(e, handle);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleRead(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        _nodes.EnsureBuilt();
        // maxAge and tsToReturn are read only to advance the decoder.
        double maxAge = d.Double();
        int tsToReturn = d.Int32();
        int nCount = d.Int32();
        // A negative array length, as used for a null array, is treated as empty.
        if (nCount < 0) nCount = 0;

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdReadResponse));
        WriteResponseHeader(e, handle);
        e.Int32(nCount);
        // Each result is encoded as soon as its ReadValueId is decoded, so results stay in request
        // order and match the count written just above.
        for (int i = 0; i < nCount; i++)
        {
            var node = d.NodeId();
            uint attr = d.UInt32();
            // IndexRange is a string and DataEncoding is a QualifiedName made of a namespace index
            // and a name; both are skipped.
            d.String(); d.UInt16(); d.String(); // IndexRange + DataEncoding
            _nodes.WriteReadValue(e, node, attr);
        }
        e.Int32(0); // DiagnosticInfos
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleWrite(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        _nodes.EnsureBuilt();
        int nCount = d.Int32();
        if (nCount < 0) nCount = 0;
        // One status per WriteValue is collected before the response is encoded, because the count
        // has to precede the statuses.
        var results = new uint[nCount];
        for (int i = 0; i < nCount; i++)
        {
            var node = d.NodeId();
            uint attr = d.UInt32();
            // Skips the IndexRange.
            d.String();
            var value = d.DataValueRead();
            // The node manager applies the value and returns the status reported for this item.
            results[i] = _nodes.ApplyWrite(node, attr, value);
        }
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdWriteResponse));
        WriteResponseHeader(e, handle);
        e.Int32(nCount);
        for (int i = 0; i < nCount; i++) e.StatusCode(results[i]);
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleBrowse(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        _nodes.EnsureBuilt();
        // The view description and the maximum number of references are read and ignored.
        d.NodeId();                 // View.ViewId
        d.DateTime();               // View.Timestamp
        d.UInt32();                 // View.ViewVersion
        d.UInt32();                 // RequestedMaxReferencesPerNode
        int nCount = d.Int32();
        if (nCount < 0) nCount = 0;

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdBrowseResponse));
        WriteResponseHeader(e, handle);
        e.Int32(nCount);

        for (int i = 0; i < nCount; i++)
        {
            var nodeId = d.NodeId();
            int dir = d.Int32();
            var refTypeId = d.NodeId();
            bool includeSub = d.Bool();
            uint nodeClassMask = d.UInt32();
            d.UInt32();             // ResultMask

            // Only a numeric reference type id (IdType 0) is passed on. A null or non-numeric id
            // becomes 0.
            uint refTypeId32 = (refTypeId?.IdType == 0) ? refTypeId.Numeric : 0;
            // The node manager writes the BrowseResult for this description straight into the
            // response, which keeps results in request order.
            _nodes.WriteBrowse(e, nodeId, refTypeId32, includeSub, dir, nodeClassMask);
        }
        e.Int32(0); // DiagnosticInfos
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleBrowseNext(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        // ReleaseContinuationPoints
        bool releaseCPs = d.Bool();
        int nCount = d.Int32();
        if (nCount < 0) nCount = 0;

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdBrowseNextResponse));
        WriteResponseHeader(e, handle);
        e.Int32(nCount);
        // Every continuation point is answered with Good, no references and no new continuation
        // point, whatever the release flag says.
        for (int i = 0; i < nCount; i++)
        {
            d.ByteString();         // ContinuationPoint
            // Response: Results[i] = Good, bez referencí
            e.StatusCode(0);            // Good
            e.ByteString(null);         // ContinuationPoint (null)
            e.Int32(0);                 // References count
        }
        e.Int32(0); // DiagnosticInfos
        SendMsg(conn, requestId, e.ToArray());
    }

    // ==========================================================
    // Subscriptions
    // ==========================================================
    private sealed class Subscription
    {
        /// <summary>
        /// Drawn from the shared counter, so ids are unique across connections.
        /// </summary>
        public uint Id;                       // server přiděluje 1,2,3...
        public double PublishingInterval;     // ms, minimálně 100
        public uint MaxKeepAlive;             // počet ticků bez změny, 1–20 (výchozí 5)
        /// <summary>
        /// Counts ticks with no change since the last response for this subscription. It is reset
        /// only after a data change or a keep-alive is actually sent.
        /// </summary>
        public int KeepAliveCounter;          // čítač ticků do poslání prázdné keep-alive notifikace
        public bool PublishingEnabled = true;
        /// <summary>
        /// Incremented only after a data-change response has been sent.
        /// </summary>
        public uint SeqNum = 1;               // NotificationMessage.SequenceNumber — monotónní v rámci subscription
        /// <summary>
        /// Locked on itself by CreateMonitoredItems, DeleteMonitoredItems and SampleTick.
        /// </summary>
        public readonly List<MonItem> Items = new();
    }

    private sealed class MonItem
    {
        public uint Id;
        /// <summary>
        /// Sent back in each MonitoredItemNotification so the client can tell which of its items
        /// changed.
        /// </summary>
        public uint ClientHandle;
        public UaNodeId NodeId = null!;
        public uint AttributeId;
        public bool HasLast;                  // první sample ⇒ vždy odeslat
        public string? LastSig;               // signatura naposledy odeslané hodnoty
        /// <summary>
        /// Staged by SampleTick and copied to LastSig only after a Publish response carrying it has
        /// gone out. If no Publish is waiting, LastSig keeps its old value and the change is
        /// detected again on the next tick.
        /// </summary>
        public string? PendSig;               // signatura z aktuálního sample ticku
    }

    private sealed class PendingPub
    {
        /// <summary>
        /// The secure-channel request id used when the response is finally sent.
        /// </summary>
        public uint ReqId;
        /// <summary>
        /// The request handle echoed in the response header.
        /// </summary>
        public uint Handle;
        /// <summary>
        /// The number of SubscriptionAcknowledgements in the request. The response carries that
        /// many Good results.
        /// </summary>
        public int AckCount;
    }

    private void HandleRegisterNodes(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        int n = d.Int32(); if (n < 0) n = 0;
        var ids = new UaNodeId[n];
        for (int i = 0; i < n; i++) ids[i] = d.NodeId();
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdRegisterNodesResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        // Each NodeId comes back unchanged as its registered id, so later requests that use these
        // ids resolve to the same nodes.
        for (int i = 0; i < n; i++) e.NodeId(ids[i]);     // vracíme stejná NodeId, registrace ignorována
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleUnregisterNodes(Conn conn, uint requestId, uint handle)
    {
        // The body is not decoded, and the response is a bare header.
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdUnregisterNodesResponse));
        WriteResponseHeader(e, handle);
        SendMsg(conn, requestId, e.ToArray());
    }

    private static Subscription? FindSub(Conn conn, uint id)
    {
        // Linear search under the list lock. It returns null for an unknown id.
        lock (conn.Subs) { foreach (var s in conn.Subs) if (s.Id == id) return s; }
        return null;
    }

    private static bool RemoveSub(Conn conn, uint id)
    {
        lock (conn.Subs)
        {
            // Removes the first subscription with the given id and reports whether one was found.
            for (int i = 0; i < conn.Subs.Count; i++)
                if (conn.Subs[i].Id == id) { conn.Subs.RemoveAt(i); return true; }
        }
        return false;
    }

    private static PendingPub? Dequeue(Conn conn)
    {
        // Returns null when no Publish request is waiting.
        lock (conn.PubQueue) return conn.PubQueue.Count > 0 ? conn.PubQueue.Dequeue() : null;
    }

    private void EnsureSampleTimer(Conn conn)
    {
        lock (conn.Subs)
        {
            // Only the first call on a connection creates the timer.
            if (conn.SampleTimer != null) return;
            int ms = 250;
            var cb = new TimerCallback(_ => SampleTick(conn));
            // The first tick comes after 200 ms and then one every 250 ms. The period is fixed and
            // is the same for all subscriptions on the connection.
            conn.SampleTimer = new Timer(cb, null, 200, ms);
        }
    }

    private void HandleCreateSubscription(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        double pub = d.Double();                 // PublishingInterval
        uint maxLifetimeCount = d.UInt32();      // MaxLifetimeCount
        uint maxKeepAlive = d.UInt32();          // MaxKeepAliveCount
        d.UInt32();                              // MaxNotificationsPerPublish
        bool pubEnabled = d.Bool();              // PublishingEnabled
        d.Byte();                                // Priority
        // Intervals below 100 ms, or NaN, become 250 ms, so 50 becomes 250 while 500 stays 500.
        if (pub < 100 || double.IsNaN(pub)) pub = 250;
        // A keep-alive count outside 1 to 20 becomes 5.
        if (maxKeepAlive < 1 || maxKeepAlive > 20) maxKeepAlive = 5;
        // The lifetime is raised to at least three times the keep-alive count, so with a
        // keep-alive count of 5 a requested 10 becomes 15. This value is only reported back.
        if (maxLifetimeCount < maxKeepAlive * 3) maxLifetimeCount = maxKeepAlive * 3;

        var sub = new Subscription
        {
            Id = (uint)Interlocked.Increment(ref _subIdCounter),
            PublishingInterval = pub,
            MaxKeepAlive = maxKeepAlive,
            PublishingEnabled = pubEnabled,
        };
        lock (conn.Subs) conn.Subs.Add(sub);
        // Sampling for the connection starts with its first subscription.
        EnsureSampleTimer(conn);

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdCreateSubscriptionResponse));
        WriteResponseHeader(e, handle);
        e.UInt32(sub.Id);
        e.Double(pub);                           // RevisedPublishingInterval
        e.UInt32(maxLifetimeCount);              // RevisedLifetimeCount
        e.UInt32(maxKeepAlive);                  // RevisedMaxKeepAliveCount
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleModifySubscription(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        uint subId = d.UInt32();
        double pub = d.Double();
        uint maxLifetimeCount = d.UInt32();
        uint maxKeepAlive = d.UInt32();
        d.UInt32(); d.Byte();
        // An interval below 100 becomes 250, and a keep-alive count outside 1 to 20 becomes 5.
        if (pub < 100) pub = 250;
        if (maxKeepAlive < 1 || maxKeepAlive > 20) maxKeepAlive = 5;
        var sub = FindSub(conn, subId);
        // The stored keep-alive limit changes at once but the running counter is kept. A counter
        // that is already past the new limit therefore sends a keep-alive on the next tick that
        // finds a waiting Publish.
        if (sub != null) { sub.PublishingInterval = pub; sub.MaxKeepAlive = maxKeepAlive; }

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdModifySubscriptionResponse));
        WriteResponseHeader(e, handle);
        e.Double(pub);
        e.UInt32(maxLifetimeCount);
        e.UInt32(maxKeepAlive);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleSetPublishingMode(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        bool enable = d.Bool();
        int n = d.Int32();
        if (n < 0) n = 0;
        var ids = new uint[n];
        var results = new uint[n];
        for (int i = 0; i < n; i++)
        {
            uint id = d.UInt32();
            ids[i] = id;
            var sub = FindSub(conn, id);
            // SampleTick skips disabled subscriptions entirely, so they neither report changes nor
            // count toward a keep-alive.
            if (sub != null) { sub.PublishingEnabled = enable; results[i] = 0; }
            else results[i] = Ua.StatusBadSubscriptionIdInvalid;
        }
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdSetPublishingModeResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        for (int i = 0; i < n; i++) e.StatusCode(results[i]);
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleDeleteSubscriptions(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        int n = d.Int32(); if (n < 0) n = 0;
        var results = new uint[n];
        for (int i = 0; i < n; i++)
        {
            uint id = d.UInt32();
            // Removing a subscription drops its monitored items with it, while the sampling timer
            // keeps running for the connection.
            results[i] = RemoveSub(conn, id) ? Ua.StatusGood : Ua.StatusBadSubscriptionIdInvalid;
        }
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdDeleteSubscriptionsResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        for (int i = 0; i < n; i++) e.StatusCode(results[i]);
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleCreateMonitoredItems(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        _nodes.EnsureBuilt();
        uint subId = d.UInt32();
        d.Int32();                               // TimestampsToReturn
        int n = d.Int32(); if (n < 0) n = 0;
        // The subscription is looked up once for all items.
        var sub = FindSub(conn, subId);

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdCreateMonitoredItemsResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        // Every item is decoded even when the subscription is unknown, so the decoder stays
        // aligned. Such items report BadSubscriptionIdInvalid with id 0.
        for (int i = 0; i < n; i++)
        {
            var nodeId = d.NodeId();
            uint attrId = d.UInt32();
            d.String(); d.UInt16(); d.String();  // IndexRange + DataEncoding
            int monMode = d.Int32();             // MonitoringMode (Reporting=2/Sampling=1/Disabled=0)
            uint clientHandle = d.UInt32();
            double samplingInterval = d.Double();
            // Skips the filter ExtensionObject.
            d.SkipExtensionObject();             // filter
            uint queueSize = d.UInt32();
            d.Bool();                            // discardOldest

            uint monId = 0;
            uint sc = 0;
            if (sub == null) sc = Ua.StatusBadSubscriptionIdInvalid;
            else
            {
                monId = (uint)Interlocked.Increment(ref _monIdCounter);
                // A new item starts with HasLast false, so SampleTick reports its value on the
                // first sample.
                var m = new MonItem { Id = monId, ClientHandle = clientHandle, NodeId = nodeId, AttributeId = attrId };
                lock (sub.Items) sub.Items.Add(m);
            }
            e.StatusCode(sc);
            e.UInt32(monId);
            // Example: a requested 0 is revised to 250, while 1000 stays 1000.
            e.Double(samplingInterval < 100 ? 250 : samplingInterval);   // RevisedSamplingInterval (pod 100 ms → 250 ms)
            // Example: a queue size of 0 is revised to 1.
            e.UInt32(Math.Max(queueSize, 1));           // RevisedQueueSize
            e.ExtensionObjectNull();                    // FilterResult
        }
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleModifyMonitoredItems(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        d.UInt32();
        d.Int32();
        int n = d.Int32(); if (n < 0) n = 0;
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdModifyMonitoredItemsResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        // Only the subscription id, timestamps and count are read. Each item is answered with
        // Good, 250 ms and queue size 1, and the item entries themselves are not decoded.
        for (int i = 0; i < n; i++) { e.StatusCode(0); e.Double(250); e.UInt32(1); e.ExtensionObjectNull(); }
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleSetMonitoringMode(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        d.UInt32();
        d.Int32();
        int n = d.Int32(); if (n < 0) n = 0;
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdSetMonitoringModeResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        // Each item is answered with Good.
        for (int i = 0; i < n; i++) e.StatusCode(0);
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandleDeleteMonitoredItems(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        uint subId = d.UInt32();
        int n = d.Int32(); if (n < 0) n = 0;
        var ids = new uint[n];
        // All ids are read before the subscription is looked up.
        for (int i = 0; i < n; i++) ids[i] = d.UInt32();
        var sub = FindSub(conn, subId);
        var results = new uint[n];
        for (int i = 0; i < n; i++)
        {
            results[i] = 0;
            if (sub != null)
            {
                lock (sub.Items)
                {
                    // Removes the first item whose id matches. Each result is written as Good.
                    for (int j = 0; j < sub.Items.Count; j++)
                        if (sub.Items[j].Id == ids[i]) { sub.Items.RemoveAt(j); break; }
                }
            }
        }
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdDeleteMonitoredItemsResponse));
        WriteResponseHeader(e, handle);
        e.Int32(n);
        for (int i = 0; i < n; i++) e.StatusCode(results[i]);
        e.Int32(0);
        SendMsg(conn, requestId, e.ToArray());
    }

    private void HandlePublish(Conn conn, uint requestId, uint handle, UaDecoder d)
    {
        int n = d.Int32(); if (n < 0) n = 0;
        // Each acknowledgement is a subscription id followed by a sequence number. They are
        // skipped and only counted.
        for (int i = 0; i < n; i++) { d.UInt32(); d.UInt32(); }
        lock (conn.PubQueue)
        {
            // No response is sent here; the request waits in the queue until SampleTick answers
            // it.
            conn.PubQueue.Enqueue(new PendingPub { ReqId = requestId, Handle = handle, AckCount = n });
        }
        // An immediate tick lets a change that is already pending answer this Publish without
        // waiting for the timer. Errors are ignored so the connection loop carries on.
        try { SampleTick(conn); } catch { }   // vzorkovat i po každém Publish
    }

    /// <summary>Vzorkování a push. Běží na timeru (250 ms) a po každém Publish: pro každou povolenou
    /// subscription čte signaturu hodnoty (AttributeId=13, Value) monitorovaných uzlů, porovná ji s LastSig
    /// a při změně (nebo prvním vzorku) odpoví na čekající PublishRequest z fronty DataChangeNotification.
    /// Bez změn se po MaxKeepAlive ticích pošle prázdná keep-alive notifikace.</summary>
    private void SampleTick(Conn conn)
    {
        // Timer callbacks can still fire after cleanup or Stop; this check makes them return
        // early.
        if (conn.Closed || !_running) return;
        lock (conn.SampleLock)   // 1 sample najednou
        {
            try
            {
                List<Subscription> subs;
                // The lists are copied under their own locks and iterated outside them, so other
                // handlers can add or remove entries while responses are being sent.
                lock (conn.Subs) subs = new List<Subscription>(conn.Subs);
                foreach (var sub in subs)
                {
                    if (!sub.PublishingEnabled) continue;
                    List<MonItem> items;
                    lock (sub.Items) items = new List<MonItem>(sub.Items);
                    var changed = new List<MonItem>();
                    foreach (var m in items)
                    {
                        if (m.AttributeId != Ua.AttrValue) continue;   // sledujeme jen atribut Value
                        // An item whose signature cannot be read is skipped for this tick and
                        // counts as unchanged.
                        if (!_nodes.TryMonitorSignature(m.NodeId, out var sig)) continue;
                        // The first sample always counts as a change because HasLast is false.
                        // After that, only a signature that differs from LastSig counts.
                        if (!m.HasLast || m.LastSig != sig)
                        {
                            m.PendSig = sig;
                            changed.Add(m);
                        }
                    }
                    if (changed.Count > 0)
                    {
                        // One waiting Publish is used per subscription that has changes. With two
                        // changed subscriptions and one waiting Publish, the first subscription in
                        // list order is answered and the other tries again on the next tick.
                        var pp = Dequeue(conn);
                        if (pp != null)
                        {
                            SendDataChange(conn, sub, pp, changed);
                            // Signatures are committed only after the response has been sent.
                            foreach (var m in changed) { m.HasLast = true; m.LastSig = m.PendSig; }
                            sub.KeepAliveCounter = 0;
                        }
                        // jinak klient zatím neposlal Publish; signatura zůstane nezměněna
                        // ⇒ změna se odešle při dalším Publish
                    }
                    else
                    {
                        // Every tick without a change counts, whether it came from the timer or
                        // from a Publish. With MaxKeepAlive 5 and only timer ticks, a keep-alive
                        // follows five quiet ticks, about 1.25 s.
                        sub.KeepAliveCounter++;
                        if (sub.KeepAliveCounter >= sub.MaxKeepAlive)
                        {
                            var pp = Dequeue(conn);
                            // If no Publish is waiting, the counter is not reset. It stays at or
                            // above the limit, and the keep-alive is sent as soon as a Publish
                            // arrives.
                            if (pp != null)
                            {
                                SendKeepAlive(conn, sub, pp);
                                sub.KeepAliveCounter = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MyOpcDaServer.Log("[OPC UA] SampleTick: " + ex.Message); }
        }
    }

    private void SendDataChange(Conn conn, Subscription sub, PendingPub pp, List<MonItem> changed)
    {
        // Tělo DataChangeNotification
        var body = new UaEncoder();
        // The notification body lists the ClientHandle and DataValue of each changed item,
        // followed by an empty DiagnosticInfos array.
        body.Int32(changed.Count);
        foreach (var m in changed)
        {
            body.UInt32(m.ClientHandle);
            _nodes.WriteMonitoredDataValue(body, m.NodeId);
        }
        body.Int32(0); // DiagnosticInfos[]

        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdPublishResponse));
        WriteResponseHeader(e, pp.Handle);
        e.UInt32(sub.Id);                       // SubscriptionId
        // AvailableSequenceNumbers lists only the message being sent.
        e.Int32(1);                             // AvailableSequenceNumbers count
        e.UInt32(sub.SeqNum);                   // AvailableSequenceNumbers[0]
        e.Bool(false);                          // MoreNotifications
        // NotificationMessage
        e.UInt32(sub.SeqNum);                   // SequenceNumber
        e.DateTime(DateTime.UtcNow);            // PublishTime
        e.Int32(1);                             // NotificationData count
        // The body is wrapped as an ExtensionObject: the type id, encoding byte 1, then the body
        // as a length-prefixed ByteString.
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdDataChangeNotification));
        e.Byte(1);                              // ExtensionObject encoding = ByteString body
        e.ByteString(body.ToArray());
        // Results[AckCount] = Good
        e.Int32(pp.AckCount);
        // One Good result for each acknowledgement in the request.
        for (int i = 0; i < pp.AckCount; i++) e.StatusCode(0);
        e.Int32(0); // DiagnosticInfos
        SendMsg(conn, pp.ReqId, e.ToArray());
        // Incremented after sending, so the first data change of a subscription carries 1 and the
        // next carries 2.
        sub.SeqNum++;
    }

    private void SendKeepAlive(Conn conn, Subscription sub, PendingPub pp)
    {
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdPublishResponse));
        WriteResponseHeader(e, pp.Handle);
        e.UInt32(sub.Id);
        e.Int32(0);  // AvailableSequenceNumbers prázdné
        e.Bool(false);
        // Carries the current SeqNum, which is the number the next data-change notification will
        // use.
        e.UInt32(sub.SeqNum);
        e.DateTime(DateTime.UtcNow);
        e.Int32(0);  // NotificationData prázdné = keepalive
        e.Int32(pp.AckCount);
        for (int i = 0; i < pp.AckCount; i++) e.StatusCode(0);
        e.Int32(0);
        SendMsg(conn, pp.ReqId, e.ToArray());
        // Po keepalive nezvyšujeme SeqNum.
    }

    // ----------------------------------------------------------
    private static void WriteResponseHeader(UaEncoder e, uint requestHandle, uint serviceResult = 0)
    {
        // Writes the ResponseHeader: current time, the echoed request handle, the service result
        // (Good by default), a null DiagnosticInfo, an empty string table and a null additional
        // header.
        e.DateTime(DateTime.UtcNow);
        e.UInt32(requestHandle);
        e.StatusCode(serviceResult);
        e.DiagnosticInfoNull();
        e.Int32(0);              // StringTable count
        e.ExtensionObjectNull();
    }

    /// <summary>
    /// A ServiceFault body is only a response header carrying the bad status.
    /// </summary>
    private void SendServiceFault(Conn conn, uint requestId, uint requestHandle, uint serviceResult)
    {
        var e = new UaEncoder();
        e.NodeId(UaNodeId.FromNumeric(0, Ua.IdServiceFault));
        WriteResponseHeader(e, requestHandle, serviceResult);
        SendMsg(conn, requestId, e.ToArray());
    }
}
