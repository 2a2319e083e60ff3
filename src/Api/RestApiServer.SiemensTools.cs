/*
 * Implements the Siemens S7 endpoints of the REST server: deleting a stored connection, testing
 * one PLC, reading raw byte ranges, and scanning a range of up to 254 addresses for PLCs. Each
 * handler parses the JSON body into a dictionary and fills defaults for missing fields. The
 * handlers that reach a PLC open their own short-lived S7.Net Plc with bounded timeouts and close
 * it in a finally block. Test and read-bytes build their JSON replies by hand, quoting strings
 * through ProxyJsonString, while delete and scan use ToJson. The scan claims the shared
 * _siemensScanRunning flag so that only one scan runs at a time.
 */
using System.Web;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DormeLor.Config;
using DormeLor.Data;
using DormeLor.Drivers;
using DormeLor.Drivers.Output;
using System.Runtime.InteropServices;

namespace DormeLor.Api
{
    public partial class RestApiServer : IDisposable
    {
        /// <summary>
        /// Deletes the stored connection named by the body's id, then reloads the address space
        /// right away and the Siemens driver on a background task, so the reply does not wait for
        /// the driver reload. A missing id gives 400 and a database refusal returns its error text
        /// with 400. A non-numeric id makes Convert.ToInt32 throw, which lands in the 500 branch.
        /// </summary>
        private void HandleDeleteSiemensConnection(ApiResponse resp, string body)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null || !data.ContainsKey("id"))
                {
                    SendJson(resp, 400, "{\"error\":\"Missing id\"}");
                    return;
                }
                int id = Convert.ToInt32(data["id"]);
                if (_database.DeleteConnection(id, out string deleteError))
                {
                    ConsoleLogger.Ok($"[RestAPI] Siemens connection {id} smazán");
                    // Runs only after a successful delete; the null-conditional skips the reload
                    // when no address space is attached.
                    _addressSpace?.ReloadFromDatabase();
                    // The driver drops the deleted connection, in the background as on upsert.
                    var dm = _driverManager;
                    if (dm != null) Task.Run(() => dm.ReloadSiemensDriver());
                    SendJson(resp, 200, ToJson(new Dictionary<string, object> { { "success", true }, { "message", "Connection smazán" } }));
                }
                else
                {
                    SendJson(resp, 400, ToJson(new Dictionary<string, object> { { "success", false }, { "error", deleteError } }));
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] DeleteSiemensConnection", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }
        /// <summary>
        /// Opens one S7 connection to report whether the PLC answers, its CPU mode, and timings.
        /// Missing port, rack, slot and cpuType fall back to 102, 0, 1 and S71200. A failed
        /// connection still returns 200 with connected false and the error text, so 500 is left for
        /// failures outside the PLC attempt, such as a non-numeric port.
        /// </summary>
        private void HandleSiemensProxyTest(ApiResponse resp, string body)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null)
                { SendJson(resp, 400, "{\"error\":\"Invalid body\"}"); return; }

                string host = data.ContainsKey("host") ? data["host"]?.ToString() : null;
                int port    = data.ContainsKey("port")     ? Convert.ToInt32(data["port"])     : 102;
                int rack    = data.ContainsKey("rack")     ? Convert.ToInt32(data["rack"])     : 0;
                int slot    = data.ContainsKey("slot")     ? Convert.ToInt32(data["slot"])     : 1;
                string cpu  = data.ContainsKey("cpuType")  ? data["cpuType"]?.ToString()       : "S71200";

                if (string.IsNullOrWhiteSpace(host))
                { SendJson(resp, 400, "{\"error\":\"host is required\"}"); return; }

                // Když už driver drží živé spojení na (host, port), druhé
                // paralelní S7 spojení k témuž PLC neotevíráme a rovnou
                // hlásíme aktivní stav.
                if (_driverManager != null && _driverManager.IsSiemensHostConnected(host, port))
                {
                    ConsoleLogger.Info($"[SiemensProxy] Test {host}:{port} → driver already connected, skipping new TCP");
                    // Matches the normal success shape but with a fixed RUN status and zero
                    // timings, and it echoes the requested cpu text rather than the parsed enum
                    // name.
                    string liveResult = $"{{\"connected\":true,\"cpuType\":{ProxyJsonString(cpu)},\"statusByte\":8,\"statusText\":\"RUN\",\"elapsedMs\":0,\"connectMs\":0,\"error\":null}}";
                    SendJson(resp, 200, liveResult);
                    return;
                }

                var cpuType = ProxyParseCpuType(cpu);
                var plc = new S7.Net.Plc(cpuType, host, port, (short)rack, (short)slot);
                plc.ReadTimeout  = 3000;
                plc.WriteTimeout = 3000;

                bool   connected  = false;
                string errorMsg   = null;
                string result;
                var    sw         = System.Diagnostics.Stopwatch.StartNew();

                try
                {
                    plc.Open();
                    // connectMs records only the time taken by Open; elapsedMs below also includes
                    // the status read.
                    long connectMs = sw.ElapsedMilliseconds;
                    byte statusByte = 0;
                    string statusText = "Unknown";
                    connected = plc.IsConnected;
                    string cpuStr = cpuType.ToString();
                    // Reading the status is optional. If ReadStatus throws, the result still
                    // reports the connection state, with statusByte 0 and 'Unknown'.
                    try
                    {
                        statusByte = plc.ReadStatus();
                        statusText = ProxyStatusByteToString(statusByte);
                    }
                    catch { }
                    sw.Stop();
                    result = $"{{\"connected\":{(connected ? "true" : "false")},\"cpuType\":\"{cpuStr}\",\"statusByte\":{statusByte},\"statusText\":\"{statusText}\",\"elapsedMs\":{sw.ElapsedMilliseconds},\"connectMs\":{connectMs},\"error\":null}}";
                }
                catch (Exception innerEx)
                {
                    sw.Stop();
                    // Quotes and line breaks are flattened so the message keeps the log entry on
                    // one line; ProxyJsonString still escapes it for the reply.
                    errorMsg = innerEx.Message.Replace("\"", "'").Replace("\n", " ").Replace("\r", "");
                    // With no separate connect phase to time, connectMs is reported equal to
                    // elapsedMs.
                    result = $"{{\"connected\":false,\"cpuType\":{ProxyJsonString(cpu)},\"statusByte\":0,\"statusText\":\"Error\",\"elapsedMs\":{sw.ElapsedMilliseconds},\"connectMs\":{sw.ElapsedMilliseconds},\"error\":{ProxyJsonString(errorMsg)}}}";
                }
                finally
                {
                    // Close errors are swallowed so they cannot replace the result that has
                    // already been built.
                    try { plc.Close(); } catch { }
                }

                // If Open succeeded but IsConnected was false, errorMsg stays null and the log
                // shows 'nepřipojeno'.
                string status = connected ? "OK" : "SELHALO – " + (string.IsNullOrEmpty(errorMsg) ? "nepřipojeno" : errorMsg);
                ConsoleLogger.Info($"[SiemensProxy] Test {host}:{port} rack={rack} slot={slot} → {sw.ElapsedMilliseconds} ms, {status}");
                SendJson(resp, 200, result);
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SiemensProxyTest", ex);
                SendJson(resp, 500, $"{{\"connected\":false,\"error\":{ProxyJsonString(ex.Message.Replace("\"","'"))}}}");
            }
        }

        /// <summary>
        /// Reads several byte ranges from one PLC over a single connection and returns each range
        /// as an uppercase hex string. The reads field is used only when FromJson produced it as a
        /// List&lt;object&gt;. Any other shape, or an empty list, counts as missing and gets 400.
        /// </summary>
        private void HandleSiemensProxyReadBytes(ApiResponse resp, string body)
        {
            try
            {
                var data = FromJson<Dictionary<string, object>>(body);
                if (data == null)
                { SendJson(resp, 400, "{\"error\":\"Invalid body\",\"results\":[]}"); return; }

                string host = data.ContainsKey("host") ? data["host"]?.ToString() : null;
                int rack    = data.ContainsKey("rack")     ? Convert.ToInt32(data["rack"])     : 0;
                int slot    = data.ContainsKey("slot")     ? Convert.ToInt32(data["slot"])     : 1;
                string cpu  = data.ContainsKey("cpuType")  ? data["cpuType"]?.ToString()       : "S71200";

                if (string.IsNullOrWhiteSpace(host))
                { SendJson(resp, 400, "{\"error\":\"host is required\",\"results\":[]}"); return; }

                List<object> reads = null;
                if (data.ContainsKey("reads"))
                {
                    var rawList = data["reads"] as List<object>;
                    if (rawList != null) reads = rawList;
                }

                if (reads == null || reads.Count == 0)
                { SendJson(resp, 400, "{\"error\":\"reads array required\",\"results\":[]}"); return; }

                var cpuType = ProxyParseCpuType(cpu);
                // The results array is built by hand; first tracks whether a comma is needed
                // before the next element.
                var sb = new System.Text.StringBuilder();
                sb.Append("[");
                bool first = true;

                string overallError = null;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long connectMs = 0;
                int port    = data.ContainsKey("port")     ? Convert.ToInt32(data["port"])     : 102;
                ConsoleLogger.Info($"[SiemensProxy] ReadBytes: host={host}:{port} rack={rack} slot={slot} cpu={cpu} reads={reads.Count}");

                var plc = new S7.Net.Plc(cpuType, host, port, (short)rack, (short)slot);
                plc.ReadTimeout  = 3000;
                plc.WriteTimeout = 3000;

                try
                {
                    // A failure in Open, or anything else thrown outside the per-read try,
                    // discards all partial results. The reply then carries overallError and an
                    // empty results array, still with status 200.
                    plc.Open();
                    connectMs = sw.ElapsedMilliseconds;
                    ConsoleLogger.Debug($"  Connected to {host} in {connectMs} ms");

                    foreach (var rawRead in reads)
                    {
                        if (!first) sb.Append(",");
                        first = false;

                        var readEntry = rawRead as Dictionary<string, object>;
                        // A non-object entry still produces one error element, so each result sits
                        // at the same position as its request.
                        if (readEntry == null) { sb.Append("{\"error\":\"invalid entry\",\"bytes\":null,\"readMs\":0}"); continue; }

                        // Defaults are area DB, db 0, offset 0 and count 1; a null area value also
                        // becomes DB.
                        string area  = readEntry.ContainsKey("area")   ? readEntry["area"]?.ToString() ?? "DB" : "DB";
                        int db       = readEntry.ContainsKey("db")     ? Convert.ToInt32(readEntry["db"])     : 0;
                        int offset   = readEntry.ContainsKey("offset") ? Convert.ToInt32(readEntry["offset"]) : 0;
                        int count    = readEntry.ContainsKey("count")  ? Convert.ToInt32(readEntry["count"])  : 1;

                        var sw2 = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            var dt = ProxyParseArea(area);
                            // Each read has its own catch, so one bad range does not stop later
                            // reads on the same connection.
                            byte[] result = plc.ReadBytes(dt, db, offset, count);
                            sw2.Stop();
                            // Example: bytes 0x01 0xAB become '01-AB' from BitConverter and then
                            // '01AB'. A null result gives an empty string.
                            var hex = result != null ? BitConverter.ToString(result).Replace("-", "") : "";
                            // The log keeps only the first 16 hex characters, which is 8 bytes,
                            // followed by an ellipsis.
                            var hexShort = hex.Length > 16 ? hex.Substring(0, 16) + "…" : hex;
                            ConsoleLogger.Debug($"  READ  area={area} db={db} off={offset} cnt={count} → {sw2.ElapsedMilliseconds} ms  bytes={hexShort}");
                            // The success element reports area, db, offset, hex bytes and timing,
                            // but not the requested count.
                            sb.AppendFormat("{{\"area\":{0},\"db\":{1},\"offset\":{2},\"bytes\":\"{3}\",\"readMs\":{4},\"error\":null}}",
                                ProxyJsonString(area), db, offset, hex, sw2.ElapsedMilliseconds);
                        }
                        catch (Exception rex)
                        {
                            sw2.Stop();
                            var safeMsg = rex.Message.Replace("\"", "'").Replace("\n", " ").Replace("\r", "");
                            ConsoleLogger.Warn($"  READ  area={area} db={db} off={offset} cnt={count} → {sw2.ElapsedMilliseconds} ms  ERR: {safeMsg}");
                            sb.AppendFormat("{{\"area\":{0},\"db\":{1},\"offset\":{2},\"bytes\":null,\"readMs\":{3},\"error\":{4}}}",
                                ProxyJsonString(area), db, offset, sw2.ElapsedMilliseconds, ProxyJsonString(safeMsg));
                        }
                    }
                }
                catch (Exception innerEx)
                {
                    overallError = innerEx.Message.Replace("\"", "'").Replace("\n", " ").Replace("\r", "");
                }
                finally { try { plc.Close(); } catch { } }

                // The total elapsedMs covers connect, all reads and Close, because the stopwatch
                // stops after the finally block.
                sw.Stop();
                sb.Append("]");

                if (overallError != null)
                    SendJson(resp, 200, $"{{\"error\":{ProxyJsonString(overallError)},\"elapsedMs\":{sw.ElapsedMilliseconds},\"connectMs\":{connectMs},\"results\":[]}}");
                else
                    SendJson(resp, 200, $"{{\"error\":null,\"elapsedMs\":{sw.ElapsedMilliseconds},\"connectMs\":{connectMs},\"results\":{sb.ToString()}}}");

                ConsoleLogger.Info($"[SiemensProxy] ReadBytes {reads.Count} reads → {sw.ElapsedMilliseconds} ms (connect {connectMs} ms)");
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SiemensProxyReadBytes", ex);
                SendJson(resp, 500, $"{{\"error\":{ProxyJsonString(ex.Message.Replace("\"", "'"))},\"results\":[]}}");
            }
        }
        // ============================================================
        // SERVISNÍ KONZOLE – hledání Siemens PLC v síti
        // Až 254 adres, 16 souběžně: test portu 102, pak S7 connect +
        // ReadStatus. Jedno hledání = dlouho běžící request na server –
        // proto flag _siemensScanRunning: druhé souběžné hledání se
        // nespustí, aby se nezaplavil server paralelními úlohami.
        // ============================================================
        private void HandleSiemensScan(ApiResponse resp, string body, UserContext userCtx)
        {
            // An unparsable body becomes an empty dictionary, so every option falls back to its
            // default. Num accepts any value whose text parses as an int, so both 5 and "5" work,
            // and it returns the default otherwise.
            var data = FromJson<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            int Num(string k, int def) =>
                data.TryGetValue(k, out var v) && v != null && int.TryParse(v.ToString(), out int n) ? n : def;

            // Trailing dots are trimmed, so '192.168.0.' is accepted. The network must be exactly
            // three octets that each parse as a byte; '10.0.5' scans 10.0.5.from through
            // 10.0.5.to.
            string network = (data.ContainsKey("network") ? data["network"]?.ToString() : null)?.Trim().TrimEnd('.');
            var parts = (network ?? "").Split('.');
            if (parts.Length != 3 || !parts.All(p => byte.TryParse(p, out _)))
            {
                SendJson(resp, 400, ToJson(new Dictionary<string, object> { { "success", false }, { "message", "Zadejte síť ve tvaru 192.168.0" } }));
                return;
            }

            // Clamps keep from in 1–254, to in from–254, rack in 0–7, slot in 0–31 and timeout in
            // 100–1000 ms. Example: from 300 and to 10 give from 254 and to 254, so only one
            // address is scanned.
            int from = Math.Max(1, Math.Min(254, Num("from", 1)));
            int to = Math.Max(from, Math.Min(254, Num("to", 254)));
            int rack = Math.Max(0, Math.Min(7, Num("rack", 0)));
            int slot = Math.Max(0, Math.Min(31, Num("slot", 1)));
            int timeout = Math.Max(100, Math.Min(1000, Num("timeoutMs", 400)));
            string cpu = data.ContainsKey("cpuType") ? data["cpuType"]?.ToString() : "S71200";

            // The flag is claimed atomically before any work, and a second caller sees 1 and gets
            // 409. The finally below resets it, so every path after this point releases it.
            if (Interlocked.CompareExchange(ref _siemensScanRunning, 1, 0) != 0)
            {
                SendJson(resp, 409, ToJson(new Dictionary<string, object>
                {
                    { "success", false },
                    { "message", "Hledání už běží – počkejte na dokončení." }
                }));
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                ConsoleLogger.Info($"[SiemensScan] {userCtx?.Username ?? "?"} hledá PLC v {network}.{from}–{to} (rack {rack}, slot {slot})");
                var found = new System.Collections.Concurrent.ConcurrentBag<Dictionary<string, object>>();
                var cpuType = ProxyParseCpuType(cpu);
                // Example: from 10 and to 12 give three addresses, network.10, network.11 and
                // network.12.
                var ips = Enumerable.Range(from, to - from + 1).Select(i => $"{network}.{i}").ToList();

                // Up to 16 addresses are probed at once. Each iteration either returns early on a
                // closed port or adds one entry to the thread-safe bag.
                System.Threading.Tasks.Parallel.ForEach(ips, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 16 }, ip =>
                {
                    // 1) rychlá fáze – je tam vůbec port 102?
                    var tcpSw = System.Diagnostics.Stopwatch.StartNew();
                    bool tcpOpen = false;
                    try
                    {
                        using var tc = new TcpClient();
                        // Port 102 is the ISO-on-TCP port used by S7. The bounded wait limits each
                        // probe to timeoutMs.
                        var c = tc.ConnectAsync(ip, 102);
                        bool done = c.Wait(timeout);   // mrtvá adresa = TIMEOUT, ne výjimka
                        if (!done)   // nedoběhlý ConnectAsync nesmí zůstat bez pozorovatele
                        {
                            NotificationSender.Observe(c);
                        }

                        // A port counts as open only if the wait finished in time and the client
                        // reports connected. A refused or failed connect throws and is caught as
                        // closed.
                        tcpOpen = done && tc.Connected;
                    }
                    catch { tcpOpen = false; }
                    if (!tcpOpen) return;
                    // tcpMs is the time from the start of the probe to the confirmed TCP connect.
                    long tcpMs = tcpSw.ElapsedMilliseconds;

                    // 2) otevřený port = Siemens PLC – ověř S7 spojení (max ~2.5 s)
                    var entry = new Dictionary<string, object>
                    {
                        { "ip", ip },
                        { "tcpMs", tcpMs },
                        { "s7", false },
                        { "status", "" },
                        { "error", null }
                    };
                    // Unlike the test and read handlers, this constructor is given no port
                    // argument. Its read and write timeouts are shorter, at 1500 ms.
                    var plc = new S7.Net.Plc(cpuType, ip, (short)rack, (short)slot) { ReadTimeout = 1500, WriteTimeout = 1500 };
                    try
                    {
                        // Open runs on a separate task so the wait can give up after 2.5 s, even
                        // if Open itself blocks for longer.
                        var openTask = System.Threading.Tasks.Task.Run(() => plc.Open());
                        if (!openTask.Wait(2500))
                        {
                            throw new TimeoutException("S7 spojení nedokončeno");
                        }
                        if (openTask.IsFaulted) throw openTask.Exception.GetBaseException();
                        // An entry is added for every open port even when S7 fails, with s7 false
                        // and the error text, so the reply lists every address that answered on
                        // 102.
                        entry["s7"] = plc.IsConnected;
                        try { entry["status"] = ProxyStatusByteToString(plc.ReadStatus()); }
                        catch { entry["status"] = "?"; }
                    }
                    catch (Exception ex)
                    {
                        // GetBaseException unwraps the AggregateException that Wait throws for a
                        // faulted Open, so the entry records the underlying message.
                        entry["error"] = (ex.GetBaseException().Message ?? "").Replace("\r", " ").Replace("\n", " ");
                    }
                    finally
                    {
                        try { plc.Close(); } catch { }
                    }
                    found.Add(entry);
                });

                sw.Stop();
                // Sorts numerically by the last octet, so .9 comes before .10; the bag has no
                // order of its own.
                var results = found.OrderBy(r => int.Parse(r["ip"].ToString().Substring(r["ip"].ToString().LastIndexOf('.') + 1))).Cast<object>().ToList();
                ConsoleLogger.Info($"[SiemensScan] hotovo za {sw.ElapsedMilliseconds} ms – port 102 otevřen u {results.Count} adres");
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    { "success", true },
                    { "scanned", ips.Count },
                    { "elapsedMs", sw.ElapsedMilliseconds },
                    { "results", results }
                }));
            }
            catch (Exception ex)
            {
                ConsoleLogger.Exception("[RestAPI] SiemensScan", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "success", false }, { "message", ex.Message } }));
            }
            finally
            {
                Interlocked.Exchange(ref _siemensScanRunning, 0);
            }
        }

        /// <summary>
        /// Normalizes the text by uppercasing it and dropping dashes, underscores and spaces, so
        /// 's7-1500' and 'S7 1500' both map to S71500. Blank or unknown text falls back to S71200
        /// rather than failing.
        /// </summary>
        private static S7.Net.CpuType ProxyParseCpuType(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return S7.Net.CpuType.S71200;
            switch (s.ToUpperInvariant().Replace("-","").Replace("_","").Replace(" ",""))
            {
                case "S7200":   return S7.Net.CpuType.S7200;
                case "S7300":   return S7.Net.CpuType.S7300;
                case "S7400":   return S7.Net.CpuType.S7400;
                case "S71200":  return S7.Net.CpuType.S71200;
                case "S71500":  return S7.Net.CpuType.S71500;
                default:        return S7.Net.CpuType.S71200;
            }
        }

        private static S7.Net.DataType ProxyParseArea(string area)
        {
            // Accepts full names and the letter aliases E/I, A/Q, M, T and C/Z. Anything else,
            // including null, reads a data block.
            switch ((area ?? "DB").ToUpperInvariant())
            {
                case "INPUT": case "E": case "I":   return S7.Net.DataType.Input;
                case "OUTPUT": case "A": case "Q":  return S7.Net.DataType.Output;
                case "MEMORY": case "M":            return S7.Net.DataType.Memory;
                case "TIMER": case "T":             return S7.Net.DataType.Timer;
                case "COUNTER": case "C": case "Z": return S7.Net.DataType.Counter;
                default:                            return S7.Net.DataType.DataBlock;
            }
        }

        private static string ProxyJsonString(string s)
        {
            // Serializing a string yields a quoted and escaped JSON literal. Null becomes an empty
            // string, so this helper never emits JSON null.
            return JsonSerializer.Serialize(s ?? "");
        }

        private static string ProxyStatusByteToString(byte status)
        {
            // CPU mode byte of SZL 0x0424, as the driver reads it: 0x08 RUN, 0x04 STOP.
            if (status == 0x04) return "Stop";
            if (status == 0x08) return "RUN";
            // Other values appear as two-digit hex; for example, 5 gives '0x05'.
            return $"0x{status:X2}";
        }
    }
}
