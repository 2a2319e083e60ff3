/*
 * Serves several REST endpoints: an audit-trail export that builds a PDF or CSV document, a logout
 * that records the event in the audit trail, resolution of a request's API key into a UserContext,
 * a check of client-reported idle time, and a Modbus connection test. The handlers share _database
 * for users, connections, tags and audit records; the Modbus test also uses _driverManager and
 * stores its outcome in _modbusTestResults. Callers get the user through GetUserContext, which
 * reads the key from the headers and hands it to UserByKey. The Modbus test reads values through
 * ModbusReadRegisters (and ModbusReadCoils), which build a request and check the reply in
 * ModbusReadData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using DormeLor.Data;

namespace DormeLor.Api
{
    public partial class RestApiServer
    {
        // Tisková sestava výpisu auditu — export/tisk zachytí vše až do AuditDocumentMaxRows záznamů.
        // Výstup je PDF nebo CSV.
        private void HandleAuditDocument(ApiResponse resp, ApiRequest req, UserContext userCtx, bool pdf)
        {
            // A maxId that is missing or fails to parse leaves maxId at 0, which every later check
            // (maxId > 0) treats as "no snapshot limit"; a negative value is treated the same way.
            var qs = req.QueryString;
            long.TryParse(qs["maxId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxId);
            DateTime? from = ParseUtc(qs["from"]), to = ParseUtc(qs["to"]);
            // One formatter at whole-second precision serves both the database query and the
            // filter text, so the printed period matches the one queried; an absent bound stays
            // null.
            string FmtUtc(DateTime? t) => t.HasValue ? t.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
            var user = qs["user"];
            var q = qs["q"];
            bool failed = qs["failed"] == "1";
            // Language is normalised to lower case, and anything other than en or de falls back to
            // cs, e.g. "EN" becomes "en" and "fr" becomes "cs"; the value picks the filter labels
            // below and goes into the PDF metadata.
            string lang = (qs["lang"] ?? "cs").ToLowerInvariant();
            if (lang != "en" && lang != "de") lang = "cs";

            // The snapshot ID is passed as maxId + 1 (0 when absent), and both limits ask for one
            // row more than AuditDocumentMaxRows, so getting that extra row back shows the filter
            // matches more than the document may hold.
            var raw = _database.QueryAudit(user, q, failed, FmtUtc(from), FmtUtc(to),
                                           maxId > 0 ? maxId + 1 : 0, AuditDocumentMaxRows + 1, AuditDocumentMaxRows + 1);
            // An oversized result is refused with 413 instead of producing a cut-off document. For
            // example, with a cap of 5000, up to 5001 rows are requested, and 5001 returned rows
            // means the user must narrow the period.
            if (raw.Count > AuditDocumentMaxRows)
            {
                SendJson(resp, 413, ToJson(new Dictionary<string, object> { { "success", false },
                    { "message", $"Výpis by měl víc než {AuditDocumentMaxRows} záznamů – zužte filtr (období od–do)." } }));
                return;
            }

            var rows = new List<DormeLor.Reports.AuditReport.Row>(raw.Count);
            // The loop walks raw from its last element to its first, so rows holds the query
            // result in reverse order, each converted by AuditRow.
            for (int i = raw.Count - 1; i >= 0; i--) rows.Add(AuditRow(raw[i]));   // chronologicky (nejstarší první)

            // Each active filter becomes one label in the chosen language; the joined text appears
            // in the PDF header and in the audit-trail detail of this export.
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(user))   filters.Add((lang == "en" ? "user = " : lang == "de" ? "Benutzer = " : "uživatel = ") + user.Trim());
            // The English label closes with a right double quote, while Czech and German close
            // their low opening quote with the matching high one.
            if (!string.IsNullOrWhiteSpace(q))       filters.Add((lang == "en" ? "text contains “" : lang == "de" ? "Text enthält „" : "text obsahuje „") + q.Trim() + (lang == "en" ? "”" : "“"));
            if (failed)                              filters.Add(lang == "en" ? "failed only" : lang == "de" ? "nur fehlgeschlagene" : "jen neúspěšné");
            if (from.HasValue)                       filters.Add((lang == "en" ? "from " : lang == "de" ? "ab " : "od ") + FmtUtc(from) + " UTC");
            if (to.HasValue)                         filters.Add((lang == "en" ? "to " : lang == "de" ? "bis " : "do ") + FmtUtc(to) + " UTC");
            // The snapshot label uses the same maxId > 0 test as the query, so it appears only
            // when the limit was actually applied.
            if (maxId > 0)                           filters.Add((lang == "en" ? "snapshot up to ID " : lang == "de" ? "Stand bis ID " : "stav do ID ") + maxId);

            // Defaults to the login name and is replaced by the account's full name when a user
            // record with the same ID has a non-blank fullName; all users are scanned to find it.
            string fullName = userCtx.Username;
            foreach (var u in _database.GetUsers())
                if (Convert.ToInt32(u["id"]) == userCtx.UserId && !string.IsNullOrWhiteSpace((string)u["fullName"]))
                    fullName = (string)u["fullName"];

            string docId, sha, filename;
            byte[] data;
            // For PDF, AuditReport.Build returns the bytes together with the document ID and hash;
            // the CSV branch has to derive both itself.
            if (pdf)
            {
                var meta = new DormeLor.Reports.AuditReport.Meta
                {
                    Lang = lang,
                    PrintedByUser = userCtx.Username, PrintedByName = fullName, PrintedByRole = userCtx.RoleName,
                    ServerName = Environment.MachineName, ProductName = "INDUSTRY", Version = Branding.Version,
                    FilterText = string.Join("; ", filters),
                    PrintedAt = DateTimeOffset.Now,
                    Detailed = qs["detail"] == "1",
                };
                // Detailed output is requested with detail=1 and affects only the PDF; the CSV
                // path ignores it.
                data = DormeLor.Reports.AuditReport.Build(rows, meta, out docId, out sha);
                filename = docId + ".pdf";
                resp.ContentType = "application/pdf";
            }
            else
            {
                data = DormeLor.Reports.AuditReport.Csv(rows);
                sha = DormeLor.Reports.AuditReport.Sha256Hex(data);
                // The CSV document ID is "AT-" plus the local time as yyyyMMdd-HHmmss plus the
                // first six hex characters of the content hash in upper case, so two exports from
                // the same second with different content get different IDs.
                docId = "AT-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                        + "-" + sha.Substring(0, 6).ToUpperInvariant();
                filename = docId + ".csv";
                resp.ContentType = "text/csv; charset=utf-8";
            }

            // The export is logged with its row count, filter text and hash before the body is
            // sent, so a downloaded file can be matched to its audit entry through X-Audit-Sha256
            // or X-Audit-Document.
            _database.AddAuditTrail(userCtx.UserId, pdf ? "AUDIT_REPORT_PDF" : "AUDIT_EXPORT_CSV", "AuditTrail", docId,
                $"{rows.Count} records, filter: {(filters.Count == 0 ? "none" : string.Join("; ", filters))}, sha256={sha}",
                ipAddress: userCtx.ClientIp);

            resp.StatusCode = 200;
            resp.AddHeader("Content-Disposition", "attachment; filename=\"" + filename + "\"");
            resp.AddHeader("X-Audit-Sha256", sha);
            resp.AddHeader("X-Audit-Document", docId);
            // Browser scripts on another origin may read only response headers listed here, which
            // lets a web client show the hash and document ID and read the file name.
            resp.AddHeader("Access-Control-Expose-Headers", "X-Audit-Sha256, X-Audit-Document, Content-Disposition");
            // The length is set from the finished byte array before the body is written in one
            // call.
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
        }

        // =====================================================================
        // Logout — zaznamená do audit_trail odhlášení (i automatické z nečinnosti)
        // =====================================================================

        private void HandleLogout(ApiRequest req, ApiResponse resp)
        {
            try
            {
                // Without a valid key userCtx is null: the logout still answers success, but
                // nothing is logged or written to the audit trail.
                var userCtx = GetUserContext(req);
                var body = ReadBody(req);
                // The body is not parsed as JSON; it counts as an idle logout whenever the quoted
                // text "idle" appears anywhere in it, in any letter case.
                bool idle = !string.IsNullOrEmpty(body) && body.IndexOf("\"idle\"", StringComparison.OrdinalIgnoreCase) >= 0;
                if (userCtx != null)
                {
                    ConsoleLogger.Info($"[RestAPI] 👋 User disconnected{(idle ? " (idle)" : "")}: {userCtx.Username} from {userCtx.ClientIp}");
                    // IdleMinutes comes from the account's idle-logout setting loaded in
                    // UserByKey, so the audit text states the configured limit, not a measured
                    // time.
                    _database.AddAuditTrail(userCtx.UserId, idle ? "LOGOUT_IDLE" : "LOGOUT", "User",
                        userCtx.Username, idle ? $"Automatic logout after {userCtx.IdleMinutes} min of inactivity" : "User logout",
                        ipAddress: userCtx.ClientIp);
                }
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    { "success", true },
                    { "message", "Logout successful" }
                }));
            }
            catch (Exception ex)
            {
                // Any exception, including database failures from the lookup or the audit write,
                // is reported as 500 with the exception message.
                SendJson(resp, 500, ToJson(new Dictionary<string, object>
                {
                    { "success", false },
                    { "message", ex.Message }
                }));
            }
        }


        private UserContext GetUserContext(ApiRequest req)
        {
            // While a replay runs, the stored replay user is returned regardless of the request
            // headers.
            if (_replaying && _replayUser != null) return _replayUser;   // replay deleguje s kontextem autorizátora
            // X-Api-Key takes precedence; the Authorization header is consulted only when that
            // header is missing or blank.
            string apiKey = req.Headers["X-Api-Key"];
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                var auth = req.Headers["Authorization"];
                // The prefix is matched case-insensitively and the 7 characters of "Bearer " are
                // removed before trimming, so "bearer  abc " yields "abc".
                if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    apiKey = auth.Substring(7).Trim();
            }
            return UserByKey(apiKey, req);
        }

        private UserContext UserByKey(string apiKey, ApiRequest req)
        {
            // A blank key returns null without a database lookup, and so does a key no account
            // owns.
            if (string.IsNullOrWhiteSpace(apiKey)) return null;
            if (!_database.GetUserByApiKey(apiKey, out int userId, out string username, out string roleName)) return null;
            // The return value is ignored; idle and mins are used as the call leaves them.
            _database.GetUserIdleLogout(userId, out bool idle, out int mins);
            // ClientIp is the remote endpoint as text (address and port), or null when the request
            // has no endpoint. Password, idle and server-management flags are loaded per request.
            return new UserContext { UserId = userId, Username = username, RoleName = roleName, ClientIp = req.RemoteEndPoint?.ToString(),
                                     MustChangePassword = _database.MustChangePassword(userId),
                                     IdleLogout = idle, IdleMinutes = mins,
                                     ManageServer = _database.CanManageServer(userId, roleName) };
        }

        // Je požadavek starší než povolená nečinnost + rezerva? (klient hlásí čas neaktivity hlavičkou X-Idle-Ms)
        private static bool IsIdleExpired(ApiRequest req, UserContext u)
        {
            // Accounts without idle logout never expire here, and a missing or non-numeric
            // X-Idle-Ms header also counts as not expired.
            if (u == null || !u.IdleLogout) return false;
            if (!long.TryParse(req.Headers["X-Idle-Ms"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long idleMs)) return false;
            // Minutes are converted to milliseconds in long arithmetic and given a 15-second
            // margin. For example, IdleMinutes = 10 gives 600000 + 15000 = 615000, so 615000 ms is
            // still allowed and 615001 ms expires.
            return idleMs > u.IdleMinutes * 60000L + 15000L;
        }

        private void HandleModbusTest(ApiResponse resp, string body)
        {
            try
            {
                ConsoleLogger.Header("[ModbusTest] Začátek testu Modbus spojení");

                // Parse incoming data — Host only required, ConnectionId/SlaveId/Port optional (fallback to defaults)
                var json = FromJson<Dictionary<string, object>>(body);
                // A body that does not deserialize into a dictionary gets 400 before any
                // connection work.
                if (json == null)
                {
                    SendJson(resp, 400, "{\"error\":\"Neplatný požadavek – nelze parsovat JSON\"}");
                    return;
                }

                string host = null;
                // Keys are compared case-insensitively by scanning, and the first key matching
                // Host wins.
                foreach (var key in json.Keys)
                {
                    if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)) { host = json[key]?.ToString(); break; }
                }

                if (string.IsNullOrWhiteSpace(host))
                {
                    SendJson(resp, 400, "{\"error\":\"Neplatný požadavek – chybí Host\"}");
                    return;
                }

                // Port, SlaveId, ConnectionId jsou optional – pokud nejsou zadány, použijí se default hodnoty
                int port = 502;
                int slaveId = 1;
                int connectionId = 0;

                // int.TryParse writes 0 on failure, so a present but non-numeric value replaces
                // the default; for example "Port":"abc" gives port 0, not 502.
                foreach (var key in json.Keys)
                {
                    if (key.Equals("Port", StringComparison.OrdinalIgnoreCase)) int.TryParse(json[key]?.ToString(), out port);
                    if (key.Equals("SlaveId", StringComparison.OrdinalIgnoreCase)) int.TryParse(json[key]?.ToString(), out slaveId);
                    if (key.Equals("ConnectionId", StringComparison.OrdinalIgnoreCase)) int.TryParse(json[key]?.ToString(), out connectionId);
                }

                // Transport kanálu se bere z konfigurace, která PATŘÍ k této sběrnici:
                // editor ho posílá explicitně, jinak ho najdeme v uložených spojeních
                // podle ID, případně podle hostu+portu.
                string transportRaw = null;
                // Unlike the Host scan, this loop does not stop at the first match, so among keys
                // that differ only in case the last one wins.
                foreach (var key in json.Keys)
                {
                    if (key.Equals("Transport", StringComparison.OrdinalIgnoreCase)) transportRaw = json[key]?.ToString();
                }
                // With no Transport in the request, the stored connections are searched, by ID
                // when connectionId > 0, otherwise by host (case-insensitive) and port, with a
                // missing stored port taken as 502. The first match supplies its transport text,
                // or "" when it has none.
                if (transportRaw == null)
                {
                    foreach (var ct in _database.GetConnections())
                    {
                        if (!(ct is Dictionary<string, object> c)) continue;
                        int cid = c.ContainsKey("id") ? Convert.ToInt32(c["id"]) : 0;
                        bool same = connectionId > 0
                            ? cid == connectionId
                            : string.Equals(c.ContainsKey("host") ? c["host"]?.ToString() : "", host, StringComparison.OrdinalIgnoreCase)
                              && (c.ContainsKey("port") ? Convert.ToInt32(c["port"]) : 502) == port;
                        if (!same) continue;
                        transportRaw = c.ContainsKey("transport") ? c["transport"]?.ToString() : "";
                        break;
                    }
                }
                // transportRaw may still be null when nothing matched. The display text shows a
                // serial line as the host plus the transport description, and anything else as
                // host:port.
                var transport = Drivers.Input.ModbusTransportSettings.Parse(transportRaw);
                string display = transport.IsSerial ? host + " " + transport.Describe() : host + ":" + port;

                ConsoleLogger.Info($"[ModbusTest] Test spojení → {host}:{port} (SlaveId={slaveId}, ConnectionId={connectionId})");

                // Bez ConnectionId se spojení hledá podle Host+Port+SlaveId
                if (connectionId <= 0)
                {
                    ConsoleLogger.Warn($"[ModbusTest] ConnectionId není zadán, hledám podle Host+Port+SlaveId...");

                    // This second search also requires the slave ID to match, and only serves to
                    // find a connection ID for the tag lookup; if none matches, connectionId stays
                    // at or below 0.
                    var connections = _database.GetConnections();
                    foreach (var cObj in connections)
                    {
                        if (!(cObj is Dictionary<string, object> c)) continue;

                        string cHost = c.ContainsKey("host") ? c["host"]?.ToString() : "";
                        // Missing stored port and slave ID default to 502 and 1, the same defaults
                        // the request uses.
                        int cPort = c.ContainsKey("port") ? Convert.ToInt32(c["port"]) : 502;
                        int cSlaveId = c.ContainsKey("slaveId") ? Convert.ToInt32(c["slaveId"]) : 1;

                        if (string.Equals(cHost, host, StringComparison.OrdinalIgnoreCase) && cPort == port && cSlaveId == slaveId)
                        {
                            connectionId = c.ContainsKey("id") ? Convert.ToInt32(c["id"]) : 0;
                            string instanceName = c.ContainsKey("instanceName") ? c["instanceName"]?.ToString() : "?";
                            ConsoleLogger.Ok($"[ModbusTest] ✓ Nalezeno connection ID={connectionId} ({instanceName})");
                            break;
                        }
                    }

                    if (connectionId <= 0)
                    {
                        ConsoleLogger.Warn($"[ModbusTest] ✘ Connection {host}:{port} (SlaveId={slaveId}) nenalezen v DB");
                    }
                }

                // Načti tagy z DB pro daný connection
                var dbTags = (connectionId > 0) ? _database.GetTagsByConnection(connectionId) : new List<Config.TagConfig>();
                // Without a connection the tag list is empty, so every variable keeps the
                // parameters sent inline.
                ConsoleLogger.Info($"[ModbusTest] Načteno {dbTags.Count} tagů z DB pro connection {connectionId}");

                // Parse variables from request
                var variables = new List<Models.ModbusTestVariable>();
                // Only the first key matching Variables is used, and it must hold a List<object>,
                // otherwise no variables are read; list items that are not dictionaries are
                // skipped.
                foreach (var key in json.Keys)
                {
                    if (!key.Equals("Variables", StringComparison.OrdinalIgnoreCase)) continue;
                    var list = json[key] as List<object>;
                    if (list == null) break;

                    foreach (var item in list)
                    {
                        if (!(item is Dictionary<string, object> vd)) continue;
                        var var = new Models.ModbusTestVariable();
                        int startRegister = 0;
                        int registerCount = 1;
                        // A FunctionCode that fails to parse sets functionCode to 0, which later
                        // takes the register-read path because it is neither 1 nor 2.
                        byte functionCode = 3; // Default Holding Registers
                        string tagName = null;

                        // Properties are applied in key order. Name always sets tagName, while
                        // TagName fills Name only when it is still empty, so with
                        // "TagName":"A","Name":"B" the tag looked up is "B". A null DataType or
                        // ByteOrder falls back to UInt16 or ABCD.
                        foreach (var pk in vd.Keys)
                        {
                            if (pk.Equals("Name", StringComparison.OrdinalIgnoreCase)) { var.Name = vd[pk]?.ToString(); tagName = var.Name; }
                            else if (pk.Equals("TagName", StringComparison.OrdinalIgnoreCase)) { tagName = vd[pk]?.ToString(); if (string.IsNullOrEmpty(var.Name)) var.Name = tagName; }
                            else if (pk.Equals("StartRegister", StringComparison.OrdinalIgnoreCase)) { int.TryParse(vd[pk]?.ToString(), out startRegister); }
                            else if (pk.Equals("RegisterCount", StringComparison.OrdinalIgnoreCase)) { int.TryParse(vd[pk]?.ToString(), out registerCount); }
                            else if (pk.Equals("DataType", StringComparison.OrdinalIgnoreCase)) { var.DataType = vd[pk]?.ToString() ?? "UInt16"; }
                            else if (pk.Equals("FunctionCode", StringComparison.OrdinalIgnoreCase)) { byte.TryParse(vd[pk]?.ToString(), out functionCode); }
                            else if (pk.Equals("ByteOrder", StringComparison.OrdinalIgnoreCase)) { var.ByteOrder = vd[pk]?.ToString() ?? "ABCD"; }
                        }

                        var.StartRegister = startRegister;
                        var.RegisterCount = registerCount;
                        var.FunctionCode = functionCode;

                        // Najdi tag v DB podle TagName (NEBO použij Inline DataType/FunctionCode/ByteOrder jako fallback)
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            // A tag whose OpcItemId equals the name (ignoring case) replaces every
                            // inline parameter. The register count is derived from the tag's data
                            // type and the function code from its register type.
                            var dbTag = dbTags.FirstOrDefault(t => string.Equals(t.OpcItemId, tagName, StringComparison.OrdinalIgnoreCase));
                            if (dbTag != null)
                            {
                                // Tag nalezen v DB - použij parametry z DB
                                var.StartRegister = dbTag.Address;
                                var.RegisterCount = GetRegisterCountFromDataType(dbTag.DataType);
                                var.DataType = dbTag.DataType ?? "UInt16";
                                var.ByteOrder = !string.IsNullOrEmpty(dbTag.ByteOrder) ? dbTag.ByteOrder : "ABCD";
                                var.FunctionCode = ParseFunctionCode(dbTag.RegisterType);
                                ConsoleLogger.Debug($"[ModbusTest]   Tag '{tagName}' z DB → addr={var.StartRegister}, type={var.DataType}, byteOrder={var.ByteOrder}");
                            }
                            else
                            {
                                ConsoleLogger.Warn($"[ModbusTest]   Tag '{tagName}' nenalezen v DB - použiji fallback konfiguraci");
                            }
                        }

                        variables.Add(var);
                    }
                    break;
                }

                int totalVars = variables.Count;
                // With no variables only the connection is tested, and the reply always carries an
                // empty variables list.
                if (totalVars == 0)
                {
                    // ŽÁDNÉ PROMĚNNÉ: pokud už drivery drží aktivní spojení k tomuto hostu,
                    // jen ověřím online stav bez druhého TCP spojení
                    if (_driverManager != null && _driverManager.IsModbusHostConnected(host, port))
                    {
                        // When a driver already holds a connection to this host and port, success
                        // is reported without opening a second connection.
                        ConsoleLogger.Info($"[ModbusTest] Driver již připojen k {host}:{port} – přeskakuji TCP test");
                        SendJson(resp, 200, ToJson(new Dictionary<string, object>
                        {
                            { "success", true },
                            { "message", $"Připojení k {host}:{port} OK (přes driver)" },
                            { "variables", new List<object>() }
                        }));
                        return;
                    }

                    ConsoleLogger.Info($"[ModbusTest] Test spojení → {display}");
                    // The transport is disposed by the using block. A failure to open is still
                    // answered with HTTP 200, but with success false and the error text.
                    using (var tr = Drivers.Input.ModbusTransport.Create(transport, host, port, 3000))
                    {
                        string message;
                        bool success;
                        try
                        {
                            tr.Open();
                            success = true;
                            // Opening a serial port does not show that a slave answers, so one
                            // holding register is read. A ModbusException is ignored because the
                            // slave did respond; any other error goes to the catch below and marks
                            // the test as failed.
                            if (transport.IsSerial)
                            {
                                // u sériové linky zkusíme přečíst jeden holding registr;
                                // výjimková odpověď Modbus znamená, že slave odpověděl
                                try { ModbusReadRegisters(tr, (byte)slaveId, 0, 1, 3); }
                                catch (Drivers.Input.ModbusException) { }
                            }
                            message = $"Připojení k {display} OK";
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            message = $"Nelze se připojit k {display}: {ex.Message}";
                        }
                        ConsoleLogger.Info($"[ModbusTest] {message}");
                        SendJson(resp, 200, ToJson(new Dictionary<string, object>
                        {
                            { "success", success },
                            { "message", message },
                            { "variables", new List<object>() }
                        }));
                    }
                    return;
                }

                // These bounds come from the first and last variable in request order, not from
                // the actual minimum and maximum, and are used only in the log line.
                int minAddr = variables[0].StartRegister;
                int maxAddr = variables[totalVars - 1].StartRegister + variables[totalVars - 1].RegisterCount - 1;

                ConsoleLogger.Info($"[ModbusTest] Čtení {totalVars} proměnných, adresy {minAddr}–{maxAddr}");

                var varResults = new List<Dictionary<string, object>>();

                // Jediné otevřené spojení pro všechny proměnné místo nového spojení pro každý tag
                var modbusHandle = Drivers.Input.ModbusTransport.Create(transport, host, port, 3000);
                try
                {
                    string tcpErr = null;
                    try
                    {
                        modbusHandle.Open();
                    }
                    catch (Exception ex)
                    {
                        tcpErr = ex.Message;
                    }

                    // A failed open is stored as a failed test result with zero good and bad
                    // counts and answered with HTTP 200, success false and an empty variables
                    // list.
                    if (tcpErr != null)
                    {
                        ConsoleLogger.Warn($"[ModbusTest] ✘ Nelze se připojit k {display}: {tcpErr}");
                        var fail = new Api.Models.ModbusTestResult
                        {
                            ConnectionKey = ModbusTestResultStore.MakeConnectionKey(host, port, slaveId),
                            TestTime = DateTime.UtcNow,
                            Success = false,
                            Message = $"Nelze se připojit k {display}",
                            ConnectionId = connectionId,
                            Host = host,
                            Port = port,
                            SlaveId = slaveId,
                            GoodCount = 0,
                            BadCount = 0
                        };
                        _modbusTestResults.StoreResult(fail);
                        SendJson(resp, 200, ToJson(new Dictionary<string, object>
                        {
                            { "success", false },
                            { "message", $"Nelze se připojit k {display}: {tcpErr}" },
                            { "variables", varResults }
                        }));
                        return;
                    }

                    ConsoleLogger.Ok($"[ModbusTest] ✔ Spojení navázáno → {display}");
                    int okTags = 0, errTags = 0;

                    foreach (var v in variables)
                    {
                        var kv = new Dictionary<string, object>
                        {
                            { "name", v.Name ?? "" },
                            { "startRegister", v.StartRegister },
                            { "registerCount", v.RegisterCount },
                            { "dataType", v.DataType ?? "UInt16" },
                            { "functionCode", v.FunctionCode },
                            { "byteOrder", v.ByteOrder ?? "ABCD" }
                        };

                        try
                        {
                            // The register count is clamped to 1–50, e.g. 0 becomes 1 and 120
                            // becomes 50. An exception for one variable is caught below, so the
                            // remaining variables are still read.
                            int count = Math.Min(Math.Max(v.RegisterCount, 1), 50);
                            byte fc = v.FunctionCode;

                            ushort[] registers = null;
                            bool[] booleanVals = null;

                            // Function codes 1 and 2 read bits; every other code, including an
                            // unparsed 0, goes to the register read with that code.
                            if (fc == 1 || fc == 2)
                            {
                                // FC1 = Coils, FC2 = Discrete Inputs → čtení boolean
                                booleanVals = ModbusReadCoils(modbusHandle, (byte)slaveId, (ushort)v.StartRegister, (ushort)count, fc);
                            }
                            else
                            {
                                // FC3 = Holding Registers, FC4 = Input Registers → čtení registry
                                registers = ModbusReadRegisters(modbusHandle, (byte)slaveId, (ushort)v.StartRegister, (ushort)count, fc);
                                // Apply Byte Order swap
                                if (registers != null && registers.Length > 0)
                                {
                                    var bo = v.ByteOrder ?? "ABCD";
                                    // The byte order is applied before parsing, so
                                    // ParseModbusValue and the returned register list both see the
                                    // reordered words.
                                    registers = ApplyModbusByteOrder(registers, bo);
                                    ConsoleLogger.Debug($"[ModbusTest]     Aplikován byte order: {bo}");
                                }
                            }

                            string parsedValue = ParseModbusValue(registers, booleanVals, v.DataType ?? "UInt16");
                            // For bit reads registers is null, so the raw value is "0" and the
                            // bits are reported only in the registers list, as 1 and 0.
                            string rawVal = (registers != null && registers.Length > 0) ? registers[0].ToString() : "0";

                            kv["value"] = parsedValue;
                            kv["rawValue"] = rawVal;

                            // Výstup obsahuje surové registry (nebo bity) - klient je může parsovat podle DataType
                            var regsList = new List<object>();
                            if (registers != null)
                                foreach (var r in registers) regsList.Add((int)r);
                            else if (booleanVals != null)
                                foreach (var b in booleanVals) regsList.Add(b ? 1 : 0);
                            kv["registers"] = regsList;

                            kv["status"] = "Good";
                            kv["error"] = false;
                            ConsoleLogger.Ok($"[ModbusTest]   ✔ '{v.Name ?? "?"}' reg={v.StartRegister} FC{fc} order={v.ByteOrder ?? "ABCD"} → val={parsedValue}");
                            okTags++;
                        }
                        catch (Exception ex)
                        {
                            kv["value"] = null;
                            kv["status"] = ex.Message;
                            kv["error"] = true;
                            ConsoleLogger.Warn($"[ModbusTest]   ✘ '{v.Name ?? "?"}' reg={v.StartRegister} FC{v.FunctionCode} → CHYBA: {ex.Message}");
                            errTags++;
                        }

                        varResults.Add(kv);
                    }

                    if (totalVars > 0)
                    {
                        if (errTags == 0)
                            ConsoleLogger.Ok($"[ModbusTest] ✓ Hotovo – přečteno {okTags}/{okTags} tagů OK");
                        else
                            ConsoleLogger.Warn($"[ModbusTest] Hotovo – OK={okTags}, CHYBA={errTags} z {totalVars} tagů");
                    }

                    // Store test result
                    var result = new Api.Models.ModbusTestResult
                    {
                        ConnectionKey = ModbusTestResultStore.MakeConnectionKey(host, port, slaveId),
                        TestTime = DateTime.UtcNow,
                        Success = true,
                        Message = $"Připojení k {display} OK",
                        ConnectionId = connectionId,
                        Host = host,
                        Port = port,
                        SlaveId = slaveId,
                        GoodCount = okTags,
                        BadCount = errTags
                    };

                    // Add variables to result
                    foreach (var kv in varResults)
                    {
                        // Each response entry is copied into the typed result. Failed entries
                        // carry no rawValue or registers, so RawValue stays null, and Status holds
                        // the exception message.
                        result.Variables.Add(new Api.Models.ModbusVariableResult
                        {
                            Name = kv.ContainsKey("name") ? kv["name"]?.ToString() : "",
                            StartRegister = kv.ContainsKey("startRegister") ? Convert.ToInt32(kv["startRegister"]) : 0,
                            RegisterCount = kv.ContainsKey("registerCount") ? Convert.ToInt32(kv["registerCount"]) : 1,
                            DataType = kv.ContainsKey("dataType") ? kv["dataType"]?.ToString() : "UInt16",
                            FunctionCode = kv.ContainsKey("functionCode") ? Convert.ToByte(kv["functionCode"]) : (byte)3,
                            ByteOrder = kv.ContainsKey("byteOrder") ? kv["byteOrder"]?.ToString() : "ABCD",
                            Value = kv.ContainsKey("value") ? kv["value"]?.ToString() : null,
                            RawValue = kv.ContainsKey("rawValue") ? kv["rawValue"]?.ToString() : null,
                            Status = kv.ContainsKey("status") ? kv["status"]?.ToString() : "Unknown",
                            Error = kv.ContainsKey("error") && Convert.ToBoolean(kv["error"])
                        });
                    }

                    // The stored result is marked successful whenever the connection opened, even
                    // if some variables failed; GoodCount and BadCount tell the two apart.
                    _modbusTestResults.StoreResult(result);

                    ConsoleLogger.Ok($"[ModbusTest] 💾 Výsledek uložen: {result.ConnectionKey} → Good={okTags}, Bad={errTags}");
                }
                finally
                {
                    if (modbusHandle != null) modbusHandle.Dispose();
                }

                // The reply is sent after the finally block has disposed the transport, and it
                // reports success as long as the connection opened.
                SendJson(resp, 200, ToJson(new Dictionary<string, object>
                {
                    { "success", true },
                    { "message", $"Připojení k {display} OK" },
                    { "variables", varResults }
                }));
            }
            catch (Exception ex)
            {
                // Errors outside the per-variable reads, such as bad JSON types or database
                // failures, give 500 with an "error" key instead of the success/message shape.
                ConsoleLogger.Exception("[RestAPI] ModbusTest", ex);
                SendJson(resp, 500, ToJson(new Dictionary<string, object> { { "error", ex.Message } }));
            }
        }

        private static byte[] ModbusReadData(Drivers.Input.ModbusTransport tr, byte slaveId, ushort startAddr, ushort count, byte fc)
        {
            // The request is the function code followed by the start address and count, each as
            // two big-endian bytes. For example, start 40 and count 2 give fc, 0x00, 0x28, 0x00,
            // 0x02; the slave ID is passed to Transact separately.
            byte[] request = new byte[]
            {
                fc,
                (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
                (byte)(count >> 8), (byte)(count & 0xFF)
            };

            byte[] response = tr.Transact(slaveId, request);

            // The reply must be at least two bytes long and echo the requested function code;
            // anything else raises an error showing the received code, or 0 when the reply is
            // empty.
            if (response.Length < 2 || response[0] != fc)
                throw new Exception($"Neočekávaný FC=0x{(response.Length > 0 ? response[0] : 0x0):X2}");

            // The second byte gives the payload length; a reply shorter than 2 + byteCount is
            // rejected, and longer replies are cut to exactly byteCount bytes.
            int byteCount = response[1];
            if (2 + byteCount > response.Length)
                throw new Exception("Neplatná délka odpovědi");

            var data = new byte[byteCount];
            Array.Copy(response, 2, data, 0, byteCount);
            return data;
        }

        private static ushort[] ModbusReadRegisters(Drivers.Input.ModbusTransport tr, byte slaveId, ushort startAddr, ushort count, byte fc)
        {
            var dataBytes = ModbusReadData(tr, slaveId, startAddr, count, fc);
            // Bytes are combined in big-endian pairs, so 0x01, 0x02 gives 258. Integer division
            // drops an odd trailing byte, and fewer bytes than requested give fewer registers.
            var registers = new ushort[dataBytes.Length / 2];

            for (int i = 0; i < registers.Length; i++)
            {
                registers[i] = (ushort)((dataBytes[i * 2] << 8) | dataBytes[i * 2 + 1]);
            }

            return registers;
        }
    }
}
