/*
 * Keeps one MQTT 3.1.1 session to a broker over TCP, optionally wrapped in TLS, writing through a
 * locked sender and reading on a background thread. Connect opens the socket, may run a TLS
 * handshake, sends CONNECT and reads CONNACK before it starts ReadLoop and the ping timer.
 * Subscribe and QoS 1 Publish register a ManualResetEventSlim under a new packet id in _pending,
 * send, and block until ReadLoop passes the matching SUBACK or PUBACK to Signal. A read error, end
 * of stream or keep-alive timeout goes through Fail, which closes the connection and raises
 * Disconnected. Public calls report results as returned strings, with null meaning success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Brirevan.Mqtt
{
    /// <summary>
    /// Lehký klient MQTT 3.1.1 nad surovým TCP/TLS.
    ///
    /// Obsluha: Subscribe + Publish + příjem.
    /// Jedno připojení na brokera; odchozí zprávy se sériují zámkem, příjem běží
    /// ve vlastním vlákně.
    /// </summary>
    public sealed class MqttClient : IDisposable
    {
        // ---------------------------------------------------------- stav

        private TcpClient _tcp;
        private Stream _stream;
        private Thread _reader;
        private Timer _ping;
        /// <summary>
        /// Counter behind NextId; Interlocked increments it, so concurrent callers get distinct
        /// values within one 16-bit cycle.
        /// </summary>
        private int _packetId;
        /// <summary>
        /// Volatile because Close sets it while the reader thread and the timer callback read it.
        /// </summary>
        private volatile bool _closed;
        /// <summary>
        /// Seconds value from Connect, reused by PingTick to decide when the broker counts as
        /// silent.
        /// </summary>
        private ushort _keepAlive;
        /// <summary>
        /// Updated by ReadLoop on every received packet, including PINGRESP; PingTick measures
        /// broker silence from it.
        /// </summary>
        private DateTime _lastRx = DateTime.UtcNow;

        /// <summary>
        /// Packet id to waiter for outstanding SUBSCRIBE and QoS 1 PUBLISH. Locking this dictionary
        /// also guards _subAcks.
        /// </summary>
        private readonly Dictionary<ushort, ManualResetEventSlim> _pending =
            new Dictionary<ushort, ManualResetEventSlim>();
        /// <summary>
        /// SUBACK return codes by packet id; Signal stores them before it sets the waiter, so
        /// Subscribe finds them after Wait returns.
        /// </summary>
        private readonly Dictionary<ushort, byte[]> _subAcks = new Dictionary<ushort, byte[]>();

        /// <summary>
        /// Raised on the reader thread; exceptions thrown by handlers are swallowed in ReadLoop.
        /// </summary>
        public event Action<MqttMessage> MessageReceived;
        public event Action<string> Disconnected;

        public bool Connected => !_closed && _tcp != null && _tcp.Connected;

        /// <summary>
        /// Uppercase hex SHA-256 of the broker certificate with colon separators, e.g. "AB:CD:…".
        /// It is filled in during the TLS handshake.
        /// </summary>
        public string ServerCertificateFingerprint { get; private set; }

        // ---------------------------------------------------------- spojení

        /// <summary>
        /// Připojí se k brokeru. Vrací null, jestli se připojení podařilo; jinak český důvod.
        /// </summary>
        public string Connect(string host, int port, string tlsMode, string pin,
                              string clientId, string user, string pass,
                              ushort keepAlive, bool cleanSession,
                              string willTopic, byte[] willPayload, int timeoutMs)
        {
            try
            {
                _keepAlive = keepAlive;

                // ReceiveTimeout 0 means reads block without limit, which the reader thread needs;
                // SendTimeout bounds each write.
                _tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 0, SendTimeout = timeoutMs };
                IAsyncResult ar = _tcp.BeginConnect(host, port, null, null);
                // BeginConnect with WaitOne bounds the connect time, which TcpClient.Connect does
                // not offer; on timeout Close disposes the half-open socket.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    Close();
                    return $"Broker {host}:{port} neodpovídá (časový limit).";
                }
                _tcp.EndConnect(ar);

                Stream stream = _tcp.GetStream();
                // Only "verify", "ignore" and "pin", compared case-insensitively, enable TLS; any
                // other value, null included, leaves plain TCP.
                string mode = (tlsMode ?? "").ToLowerInvariant();
                if (mode == "verify" || mode == "ignore" || mode == "pin")
                {
                    // Normalises the pin to the fingerprint format without separators. For example
                    // "ab:cd ef" becomes "ABCDEF", which is compared with the fingerprint after
                    // its colons are removed.
                    string want = (pin ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
                    var ssl = new SslStream(stream, false, (o, cert, ch, err) =>
                    {
                        // The fingerprint is recorded before the accept decision, so it is
                        // readable even when the handshake is then rejected.
                        if (cert != null)
                        {
                            using (SHA256 sha = SHA256.Create())
                                ServerCertificateFingerprint =
                                    BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", ":");
                        }
                        if (mode == "ignore") return true;
                        // Pin mode ignores chain and name errors and accepts only an exact
                        // fingerprint match; an empty pin rejects every certificate.
                        if (mode == "pin") return want.Length > 0 &&
                                ((ServerCertificateFingerprint ?? "").Replace(":", "") == want);
                        return err == SslPolicyErrors.None;
                    })
                    { ReadTimeout = timeoutMs };
                    // The host name is the expected certificate name in verify mode. The handshake
                    // is bounded by ReadTimeout, which is then lifted so later blocking reads in
                    // ReadLoop do not time out.
                    ssl.AuthenticateAsClient(host);
                    ssl.ReadTimeout = System.Threading.Timeout.Infinite;
                    stream = ssl;
                }
                _stream = stream;

                Send(MqttCodec.Connect(clientId, user, pass, keepAlive, cleanSession,
                                       willTopic, willPayload, true));

                // CONNACK jen s časovým limitem; pak už se dál čte ve vlákně.
                _tcp.ReceiveTimeout = timeoutMs;
                // Read returns null when the stream ends, and that is treated like a missing
                // CONNACK.
                MqttPacket ack = MqttCodec.Read(_stream);
                _tcp.ReceiveTimeout = 0;
                // Byte 0 of the CONNACK body holds the session-present flag and byte 1 the return
                // code; 0 means accepted.
                if (ack == null || ack.Type != MqttPacketType.ConnAck || ack.Body.Length < 2)
                {
                    Close();
                    return "Broker neposlal CONNACK.";
                }
                if (ack.Body[1] != 0)
                {
                    Close();
                    return ConnAckText(ack.Body[1]);
                }

                // Set only after an accepted CONNACK, which clears the flag left by any earlier
                // Close.
                _closed = false;
                _lastRx = DateTime.UtcNow;
                // Background thread, so an open connection does not keep the process alive.
                _reader = new Thread(ReadLoop) { IsBackground = true, Name = "MQTT_rx_" + clientId };
                _reader.Start();

                // The period is keepAlive × 500 ms, half the interval; with keepAlive 60 a PINGREQ
                // goes out every 30 s.
                if (keepAlive > 0)
                    _ping = new Timer(_ => PingTick(), null,
                                      keepAlive * 500, keepAlive * 500); // PINGREQ v půli intervalu
                return null;
            }
            catch (AuthenticationException ex)
            {
                // Reached when the certificate callback returned false.
                Close();
                return $"TLS: certifikát brokeru neprošel kontrolou ({ex.Message}).";
            }
            catch (Exception ex)
            {
                Close();
                return ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Maps CONNACK return codes 1–5 to messages; any other value falls to the generic text
        /// with the number.
        /// </summary>
        public static string ConnAckText(byte code)
        {
            switch (code)
            {
                case 1: return "Broker odmítl verzi protokolu.";
                case 2: return "Broker odmítl Client ID.";
                case 3: return "Broker není dostupný.";
                case 4: return "Chybné jméno nebo heslo.";
                case 5: return "Broker připojení nepovolil (oprávnění).";
                default: return $"Broker odmítl připojení (kód {code}).";
            }
        }

        // ---------------------------------------------------------- odchozí pakety

        /// <summary>Všechno odchozí jde tudy — zámek drží pořadí paketů.</summary>
        private void Send(byte[] packet)
        {
            // Caller threads, the ping timer and the reader thread's acknowledgements all write
            // here; the lock keeps each packet's bytes contiguous on the stream.
            lock (_writeLock)
            {
                // After Close the stream is null, so a late send throws IOException; Publish and
                // PingTick turn that into a reason.
                if (_stream == null) throw new IOException("Nepřipojeno.");
                _stream.Write(packet, 0, packet.Length);
                _stream.Flush();
            }
        }

        private readonly object _writeLock = new object();

        private ushort NextId()
        {
            // Masks to 16 bits and skips 0, which is not a valid packet id: the count 65535 gives
            // 65535, and the next, 65536, masks to 0 and becomes 1.
            int n = Interlocked.Increment(ref _packetId) & 0xFFFF;
            return (ushort)(n == 0 ? 1 : n);
        }

        /// <summary>
        /// Předplatí filtry; vrátí null po potvrzení brokerem, jinak důvod.
        /// SUBACK je jen jeden (na všechny filtry), takže se čeká synchronně.
        /// </summary>
        public string Subscribe(IList<KeyValuePair<string, int>> filters, int timeoutMs)
        {
            // Null or empty filter lists succeed without sending anything.
            if (filters == null || filters.Count == 0) return null;
            ushort id = NextId();
            var wait = new ManualResetEventSlim();
            // The waiter is registered before sending, so a SUBACK that arrives at once still
            // finds it.
            lock (_pending) _pending[id] = wait;
            try
            {
                Send(MqttCodec.Subscribe(id, filters));
                if (!wait.Wait(timeoutMs)) return "Broker nepotvrdil odběr (SUBACK).";

                byte[] codes;
                lock (_pending) _subAcks.TryGetValue(id, out codes);
                var refused = new List<string>();
                // Codes pair with filters by position; 0x80 marks a refused filter. For filters
                // "a","b" and codes [1, 0x80] the result names "b". Missing codes count as
                // accepted.
                for (int i = 0; codes != null && i < codes.Length && i < filters.Count; i++)
                    if (codes[i] == 0x80) refused.Add(filters[i].Key);
                return refused.Count == 0 ? null : "Broker odmítl odběr: " + string.Join(", ", refused);
            }
            finally
            {
                // Runs on success, timeout and send failure, so no waiter stays registered under a
                // reused id.
                lock (_pending) { _pending.Remove(id); _subAcks.Remove(id); }
            }
        }

        /// <summary>Publikuje; vrací důvod, jestli broker QoS 1 nepotvrdil přijetí.</summary>
        public string Publish(string topic, byte[] payload, int qos, bool retain, int timeoutMs)
        {
            try
            {
                // QoS 0 is sent without waiting; any qos above 0 is sent as QoS 1 and waits for
                // PUBACK.
                if (qos <= 0) { Send(MqttCodec.Publish(topic, payload, 0, retain, 0, false)); return null; }

                ushort id = NextId();
                var wait = new ManualResetEventSlim();
                lock (_pending) _pending[id] = wait;
                try
                {
                    Send(MqttCodec.Publish(topic, payload, 1, retain, id, false));
                    return wait.Wait(timeoutMs) ? null : "Broker nepotvrdil zprávu (PUBACK).";
                }
                finally
                {
                    lock (_pending) _pending.Remove(id);
                }
            }
            catch (Exception ex) { return ex.GetBaseException().Message; }
        }

        /// <summary>
        /// Runs on a timer thread and sends a PINGREQ unless the broker has been silent too long.
        /// </summary>
        private void PingTick()
        {
            try
            {
                if (_closed) return;
                // The limit is 1.5 × keepAlive + 5 s; with keepAlive 60, more than 95 s without
                // any received packet ends the connection.
                if ((DateTime.UtcNow - _lastRx).TotalSeconds > _keepAlive * 1.5 + 5)
                { Fail("Broker neodpovídá (keep-alive)."); return; }
                Send(MqttCodec.Encode(MqttPacketType.PingReq, 0, null));
            }
            catch (Exception ex) { Fail(ex.GetBaseException().Message); }
        }

        // ---------------------------------------------------------- příjem

        private void ReadLoop()
        {
            try
            {
                // Read blocks until a packet arrives; the loop ends when Close sets _closed or the
                // stream fails.
                while (!_closed)
                {
                    MqttPacket p = MqttCodec.Read(_stream);
                    if (p == null) { Fail("Broker ukončil spojení."); return; }
                    _lastRx = DateTime.UtcNow;

                    switch (p.Type)
                    {
                        case MqttPacketType.Publish:
                            MqttMessage m = MqttCodec.ParsePublish(p);
                            // QoS 1 gets PUBACK and QoS 2 gets PUBREC before the handler runs. The
                            // broker's later PUBREL is answered with PUBCOMP below, and the
                            // message is delivered only once, at PUBLISH time.
                            if (m.Qos == 1) Send(MqttCodec.Ack(MqttPacketType.PubAck, m.PacketId));
                            else if (m.Qos == 2) Send(MqttCodec.Ack(MqttPacketType.PubRec, m.PacketId));
                            // A throwing handler must not end the reader thread.
                            try { MessageReceived?.Invoke(m); } catch { }
                            break;

                        case MqttPacketType.PubRel:
                            int po = 0;
                            Send(MqttCodec.Ack(MqttPacketType.PubComp, MqttCodec.ReadU16(p.Body, ref po)));
                            break;

                        case MqttPacketType.PubAck:
                        case MqttPacketType.UnsubAck:
                            // PUBACK and UNSUBACK carry only the packet id, which wakes the
                            // matching waiter.
                            int p0 = 0; Signal(MqttCodec.ReadU16(p.Body, ref p0), null);
                            break;

                        case MqttPacketType.SubAck:
                            int s = 0;
                            ushort id = MqttCodec.ReadU16(p.Body, ref s);
                            // Everything after the packet id is one return code per requested
                            // filter.
                            var codes = new byte[p.Body.Length - s];
                            Buffer.BlockCopy(p.Body, s, codes, 0, codes.Length);
                            Signal(id, codes);
                            break;

                        // PINGRESP a ostatní: už se počítá _lastRx, nic dalšího.
                    }
                }
            }
            catch (Exception ex)
            {
                // After Close the disposed stream makes Read throw; that expected error is not
                // reported.
                if (!_closed) Fail(ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Storing the codes and setting the waiter happen under one lock, so a woken Subscribe
        /// sees the codes. Ids with no waiter are ignored.
        /// </summary>
        private void Signal(ushort id, byte[] codes)
        {
            lock (_pending)
            {
                if (codes != null) _subAcks[id] = codes;
                if (_pending.TryGetValue(id, out ManualResetEventSlim w)) w.Set();
            }
        }

        private void Fail(string reason)
        {
            // Returns early once the client is closed, so a failure seen after Close or Dispose
            // raises no Disconnected event.
            if (_closed) return;
            Close();
            try { Disconnected?.Invoke(reason); } catch { }
        }

        private void Close()
        {
            // The flag is set first, so the read error caused by disposing the stream is ignored
            // by ReadLoop and the timer callback returns early.
            _closed = true;
            _ping?.Dispose(); _ping = null;
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Close(); } catch { }
            _stream = null;
        }

        public void Dispose()
        {
            if (!_closed)
            {
                // The DISCONNECT packet is sent only while still open; send errors are ignored
                // because Close follows anyway.
                try { Send(MqttCodec.Encode(MqttPacketType.Disconnect, 0, null)); } catch { }
            }
            Close();
        }
    }
}
