/*
 * Reads and writes rows of the Connections table for Modbus TCP and Siemens S7 drivers, joined to
 * Drivers through driver_id and picked by type_code. Readers return loosely typed dictionaries for
 * the UI and fill defaults where a column is NULL. The two upsert methods check that instance_name
 * is unused, then update by id or insert, and report expected failures through the errorMessage
 * out parameter. Siemens rack, slot and PLC type live in the JSON text of config_json, a Modbus
 * transport description in connection_string, and DeleteConnection removes a connection with its
 * tags in one transaction.
 */
#nullable disable
namespace DormeLor.Data
{
    using System;
    using System.Collections.Generic;
    using global::DormeLor.Api.Models;
    using global::DormeLor.Config;
    using Microsoft.Data.Sqlite;
    using DormeLor.Data.Sqlite;

    /// <summary>
    /// ConfigDatabase extension methods pro connection management
    /// </summary>
    public static partial class ConfigDatabaseExtensions
    {
        /// <summary>
        /// Získej všechny Modbus connections
        /// </summary>
        public static List<object> GetConnections(this ConfigDatabase db)
        {
            // Returned as List<object> holding dictionaries; only connections whose driver
            // type_code is exactly ModbusTcp are included, ordered by instance name.
            var connections = new List<object>();

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // The transport value is connection_string, or an empty string when NULL;
                // UpsertConnection stores an empty string for TCP mode, so an empty value stands
                // for plain TCP.
                using var cmd = new SQLiteCommand(@"
                    SELECT 
                        c.id,
                        c.driver_id,
                        c.instance_name,
                        c.host,
                        c.port,
                        c.slave_id,
                        c.poll_interval,
                        c.timeout_ms,
                        c.retry_count,
                        c.active,
                        c.simulation_mode,
                        COALESCE(c.connection_string, '') AS transport
                    FROM Connections c
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code = 'ModbusTcp'
                    ORDER BY c.instance_name
                ", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Defaults for NULL columns: port 502, slave 1, poll 10000 ms, timeout 5000 ms
                    // and 3 retries. active and simulationMode are true only when the stored value
                    // is exactly 1, so a stored 2 reads as false.
                    connections.Add(new Dictionary<string, object>
                    {
                        ["id"] = reader["id"] != DBNull.Value ? Convert.ToInt32(reader["id"]) : 0,
                        ["driverId"] = reader["driver_id"] != DBNull.Value ? Convert.ToInt32(reader["driver_id"]) : 0,
                        ["instanceName"] = reader["instance_name"]?.ToString() ?? "",
                        ["host"] = reader["host"]?.ToString() ?? "",
                        ["port"] = reader["port"] != DBNull.Value ? Convert.ToInt32(reader["port"]) : 502,
                        ["slaveId"] = reader["slave_id"] != DBNull.Value ? Convert.ToInt32(reader["slave_id"]) : 1,
                        ["pollInterval"] = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 10000,
                        ["timeoutMs"] = reader["timeout_ms"] != DBNull.Value ? Convert.ToInt32(reader["timeout_ms"]) : 5000,
                        ["retryCount"] = reader["retry_count"] != DBNull.Value ? Convert.ToInt32(reader["retry_count"]) : 3,
                        ["active"] = reader["active"] != DBNull.Value && Convert.ToInt32(reader["active"]) == 1,
                        ["simulationMode"] = reader["simulation_mode"] != DBNull.Value && Convert.ToInt32(reader["simulation_mode"]) == 1,
                        ["transport"] = reader["transport"]?.ToString() ?? ""
                    });
                }
            }

            return connections;
        }

        /// <summary>
        /// Get all Siemens/S7 connections from database
        /// </summary>
        public static List<Dictionary<string, object>> GetSiemensConnections(this ConfigDatabase db)
        {
            // Siemens connections may carry any of the driver type codes S7, Siemens or SiemensS7,
            // and all three are listed.
            var connections = new List<Dictionary<string, object>>();

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Rack, slot and PLC type are pulled from config_json with json_extract. COALESCE
                // turns a missing key into 0 or an empty string, so a connection whose JSON has no
                // slot reports slot 0.
                using var cmd = new SQLiteCommand(@"
                    SELECT
                        c.id,
                        c.instance_name,
                        c.host,
                        c.port,
                        c.poll_interval,
                        c.active,
                        COALESCE(json_extract(c.config_json, '$.rack'), 0) as rack,
                        COALESCE(json_extract(c.config_json, '$.slot'), 0) as slot,
                        COALESCE(json_extract(c.config_json, '$.plcType'), '') as plc_type
                    FROM Connections c
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code IN ('S7', 'Siemens', 'SiemensS7')
                    ORDER BY c.instance_name
                ", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Defaults for NULL columns here are port 102 and poll 1000 ms; active is true
                    // only for a stored 1.
                    connections.Add(new Dictionary<string, object>
                    {
                        ["id"] = reader["id"] != DBNull.Value ? Convert.ToInt32(reader["id"]) : 0,
                        ["instanceName"] = reader["instance_name"]?.ToString() ?? "",
                        ["host"] = reader["host"]?.ToString() ?? "",
                        ["port"] = reader["port"] != DBNull.Value ? Convert.ToInt32(reader["port"]) : 102,
                        ["rack"] = reader["rack"] != DBNull.Value ? Convert.ToInt32(reader["rack"]) : 0,
                        ["slot"] = reader["slot"] != DBNull.Value ? Convert.ToInt32(reader["slot"]) : 1,
                        ["plcType"] = reader["plc_type"]?.ToString() ?? "",
                        ["pollInterval"] = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 1000,
                        ["active"] = reader["active"] != DBNull.Value && Convert.ToInt32(reader["active"]) == 1
                    });
                }
            }

            return connections;
        }

        /// <summary>
        /// Get all connections (Modbus + Siemens) in unified format
        /// </summary>
        public static List<Dictionary<string, object>> GetAllConnectionsUnified(this ConfigDatabase db)
        {
            // Both families come back in one list with the same keys, so a single grid can show
            // them; keys that do not apply to a family still carry defaults.
            var connections = new List<Dictionary<string, object>>();

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // CAST turns rack and slot into integers even when config_json stores them as
                // text, so a stored slot of "1" reads as 1. A NULL status reads as stopped, and
                // NULL error and last-connection texts read as empty strings.
                using var cmd = new SQLiteCommand(@"
                    SELECT
                        c.id,
                        c.driver_id,
                        d.type_code,
                        c.instance_name,
                        c.host,
                        c.port,
                        c.slave_id,
                        c.poll_interval,
                        c.timeout_ms,
                        c.retry_count,
                        c.active,
                        c.simulation_mode,
                        COALESCE(c.status, 'stopped') as status,
                        COALESCE(c.error_message, '') as error_message,
                        COALESCE(c.last_connection, '') as last_connection,
                        COALESCE(CAST(json_extract(c.config_json, '$.rack') AS INTEGER), 0) as rack,
                        COALESCE(CAST(json_extract(c.config_json, '$.slot') AS INTEGER), 0) as slot,
                        COALESCE(json_extract(c.config_json, '$.plcType'), '') as plc_type,
                        COALESCE(c.connection_string, '') AS transport
                    FROM Connections c
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code IN ('ModbusTcp', 'S7', 'Siemens', 'SiemensS7')
                    ORDER BY d.type_code, c.instance_name
                ", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string typeCode = reader["type_code"]?.ToString() ?? "";
                    // Every row that is not ModbusTcp is labelled Siemens, which matches the WHERE
                    // clause limiting rows to the two families.
                    string connType = typeCode == "ModbusTcp" ? "Modbus" : "Siemens";
                    string status = reader["status"]?.ToString() ?? "stopped";
                    // isOnline is true only for the status texts running and connected; any other
                    // text, stopped included, reads offline.
                    bool isOnline = status == "running" || status == "connected";
                    // The default port depends on the family, so a NULL port reads 502 on a Modbus
                    // row and 102 on an S7 row.
                    int defaultPort = typeCode == "ModbusTcp" ? 502 : 102;

                    // transport is blanked for Siemens rows, so only Modbus connections expose a
                    // non-TCP transport description.
                    connections.Add(new Dictionary<string, object>
                    {
                        ["id"] = reader["id"] != DBNull.Value ? Convert.ToInt32(reader["id"]) : 0,
                        ["driverId"] = reader["driver_id"] != DBNull.Value ? Convert.ToInt32(reader["driver_id"]) : 0,
                        ["type"] = connType,
                        ["typeCode"] = typeCode,
                        ["instanceName"] = reader["instance_name"]?.ToString() ?? "",
                        ["host"] = reader["host"]?.ToString() ?? "",
                        ["port"] = reader["port"] != DBNull.Value ? Convert.ToInt32(reader["port"]) : defaultPort,
                        ["slaveId"] = reader["slave_id"] != DBNull.Value ? Convert.ToInt32(reader["slave_id"]) : 1,
                        ["pollInterval"] = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 1000,
                        ["timeoutMs"] = reader["timeout_ms"] != DBNull.Value ? Convert.ToInt32(reader["timeout_ms"]) : 5000,
                        ["retryCount"] = reader["retry_count"] != DBNull.Value ? Convert.ToInt32(reader["retry_count"]) : 3,
                        ["active"] = reader["active"] != DBNull.Value && Convert.ToInt32(reader["active"]) == 1,
                        ["simulationMode"] = reader["simulation_mode"] != DBNull.Value && Convert.ToInt32(reader["simulation_mode"]) == 1,
                        ["status"] = status,
                        ["isOnline"] = isOnline,
                        ["errorMessage"] = reader["error_message"]?.ToString() ?? "",
                        ["lastConnection"] = reader["last_connection"]?.ToString() ?? "",
                        ["rack"] = reader["rack"] != DBNull.Value ? Convert.ToInt32(reader["rack"]) : 0,
                        ["slot"] = reader["slot"] != DBNull.Value ? Convert.ToInt32(reader["slot"]) : 0,
                        ["plcType"] = reader["plc_type"]?.ToString() ?? "",
                        ["transport"] = typeCode == "ModbusTcp" ? (reader["transport"]?.ToString() ?? "") : ""
                    });
                }
            }

            return connections;
        }

        /// <summary>
        /// Create or update Modbus connection
        /// </summary>
        public static bool UpsertConnection(this ConfigDatabase db, Dictionary<string, object> data, out string errorMessage)
        {
            // Returns true after the update or insert, or false with errorMessage set when the
            // instance name is taken; other failures propagate as exceptions, as this method has
            // no catch.
            errorMessage = null;

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Each field is optional and falls back to the same defaults the readers use.
                // Values go through Convert, so text such as abc for port throws, and
                // Convert.ToBoolean takes true or false text and numbers but not the text 1.
                int? id = data.ContainsKey("id") && data["id"] != null ? Convert.ToInt32(data["id"]) : (int?)null;
                int driverId = data.ContainsKey("driverId") ? Convert.ToInt32(data["driverId"]) : 0;
                string instanceName = data.ContainsKey("instanceName") ? data["instanceName"]?.ToString() : "";
                string host = data.ContainsKey("host") ? data["host"]?.ToString() : "";
                int port = data.ContainsKey("port") ? Convert.ToInt32(data["port"]) : 502;
                int slaveId = data.ContainsKey("slaveId") ? Convert.ToInt32(data["slaveId"]) : 1;
                int pollInterval = data.ContainsKey("pollInterval") ? Convert.ToInt32(data["pollInterval"]) : 10000;
                int timeoutMs = data.ContainsKey("timeoutMs") ? Convert.ToInt32(data["timeoutMs"]) : 5000;
                int retryCount = data.ContainsKey("retryCount") ? Convert.ToInt32(data["retryCount"]) : 3;
                bool active = data.ContainsKey("active") && Convert.ToBoolean(data["active"]);
                bool simulationMode = data.ContainsKey("simulationMode") && Convert.ToBoolean(data["simulationMode"]);
                // setTransport records whether the key was sent at all; the UPDATE uses it to
                // leave connection_string alone when it was not.
                bool setTransport = data.ContainsKey("transport");
                string transport = null;
                if (setTransport)
                {
                    // The transport text is normalised through ModbusTransportSettings: TCP mode
                    // is stored as an empty string, any other mode as the settings' own string
                    // form.
                    var ts = DormeLor.Drivers.Input.ModbusTransportSettings.Parse(data["transport"]?.ToString());
                    transport = ts.Mode == DormeLor.Drivers.Input.ModbusMode.Tcp ? "" : ts.ToString();
                }

                // Check for duplicate
                using var checkCmd = new SQLiteCommand(@"
                    SELECT COUNT(*) FROM Connections 
                    WHERE instance_name = @instanceName 
                    AND (@id IS NULL OR id != @id)
                ", conn);
                // The name check spans connections of every driver, not only Modbus ones. When
                // editing, the row's own id is excluded, so saving unchanged data passes; with no
                // id, @id IS NULL makes every row with that name count.
                checkCmd.Parameters.AddWithValue("@instanceName", instanceName);
                checkCmd.Parameters.AddWithValue("@id", id.HasValue ? (object)id.Value : DBNull.Value);

                if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                {
                    errorMessage = $"Connection s názvem '{instanceName}' již existuje";
                    return false;
                }

                // Only a positive id updates; an id of 0 or below takes the insert path, and its
                // duplicate check excluded a row id that does not exist.
                if (id.HasValue && id.Value > 0)
                {
                    // updated_at comes from SQLite datetime('now'), which is UTC. Every field is
                    // overwritten from data, so a key missing from data writes its default rather
                    // than keeping the stored value; only connection_string is kept when its key
                    // is absent.
                    using var updateCmd = new SQLiteCommand(@"
                        UPDATE Connections SET
                            driver_id = @driverId,
                            instance_name = @instanceName,
                            host = @host,
                            port = @port,
                            slave_id = @slaveId,
                            poll_interval = @pollInterval,
                            timeout_ms = @timeoutMs,
                            retry_count = @retryCount,
                            active = @active,
                            simulation_mode = @simulationMode,
                            connection_string = CASE WHEN @setTransport = 1 THEN @transport ELSE connection_string END,
                            updated_at = datetime('now')
                        WHERE id = @id
                    ", conn);
                    // The CASE chooses between the new transport and the stored one; @transport
                    // may be NULL, but only when the key is absent, and then the CASE does not use
                    // it.
                    updateCmd.Parameters.AddWithValue("@setTransport", setTransport ? 1 : 0);
                    updateCmd.Parameters.AddWithValue("@transport", (object)transport ?? DBNull.Value);
                    updateCmd.Parameters.AddWithValue("@id", id.Value);
                    updateCmd.Parameters.AddWithValue("@driverId", driverId);
                    updateCmd.Parameters.AddWithValue("@instanceName", instanceName);
                    updateCmd.Parameters.AddWithValue("@host", host);
                    updateCmd.Parameters.AddWithValue("@port", port);
                    updateCmd.Parameters.AddWithValue("@slaveId", slaveId);
                    updateCmd.Parameters.AddWithValue("@pollInterval", pollInterval);
                    updateCmd.Parameters.AddWithValue("@timeoutMs", timeoutMs);
                    updateCmd.Parameters.AddWithValue("@retryCount", retryCount);
                    updateCmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                    updateCmd.Parameters.AddWithValue("@simulationMode", simulationMode ? 1 : 0);
                    updateCmd.ExecuteNonQuery();
                }
                else
                {
                    // created_at and updated_at start equal, and connection_string holds an empty
                    // string rather than NULL when no transport was sent.
                    using var insertCmd = new SQLiteCommand(@"
                        INSERT INTO Connections (
                            driver_id, instance_name, host, port, slave_id,
                            poll_interval, timeout_ms, retry_count, active, simulation_mode,
                            connection_string, created_at, updated_at
                        ) VALUES (
                            @driverId, @instanceName, @host, @port, @slaveId,
                            @pollInterval, @timeoutMs, @retryCount, @active, @simulationMode,
                            @transport, datetime('now'), datetime('now')
                        )
                    ", conn);
                    insertCmd.Parameters.AddWithValue("@transport", transport ?? "");
                    insertCmd.Parameters.AddWithValue("@driverId", driverId);
                    insertCmd.Parameters.AddWithValue("@instanceName", instanceName);
                    insertCmd.Parameters.AddWithValue("@host", host);
                    insertCmd.Parameters.AddWithValue("@port", port);
                    insertCmd.Parameters.AddWithValue("@slaveId", slaveId);
                    insertCmd.Parameters.AddWithValue("@pollInterval", pollInterval);
                    insertCmd.Parameters.AddWithValue("@timeoutMs", timeoutMs);
                    insertCmd.Parameters.AddWithValue("@retryCount", retryCount);
                    insertCmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                    insertCmd.Parameters.AddWithValue("@simulationMode", simulationMode ? 1 : 0);
                    insertCmd.ExecuteNonQuery();
                }

                return true;
            }
        }

        /// <summary>
        /// Create or update Siemens connection
        /// </summary>
        public static bool UpsertSiemensConnection(this ConfigDatabase db, Dictionary<string, object> data, out string errorMessage)
        {
            // Same contract as UpsertConnection: false with errorMessage for a name clash or a
            // missing Siemens driver, true after the write, exceptions otherwise.
            errorMessage = null;

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Only an id above 0 counts; 0 or a negative id is treated as absent and takes the
                // insert path.
                int? id = data.ContainsKey("id") && data["id"] != null && Convert.ToInt32(data["id"]) > 0
                    ? Convert.ToInt32(data["id"]) : (int?)null;
                string instanceName = data.ContainsKey("instanceName") ? data["instanceName"]?.ToString() ?? "" : "";
                string host = data.ContainsKey("host") ? data["host"]?.ToString() ?? "" : "";
                int port = data.ContainsKey("port") ? Convert.ToInt32(data["port"]) : 102;
                int rack = data.ContainsKey("rack") ? Convert.ToInt32(data["rack"]) : 0;
                int slot = data.ContainsKey("slot") ? Convert.ToInt32(data["slot"]) : 1;
                // A missing or null plcType becomes S7-1200, and that default is written into
                // config_json.
                string plcType = data.ContainsKey("plcType") ? data["plcType"]?.ToString() ?? "S7-1200" : "S7-1200";
                int pollInterval = data.ContainsKey("pollInterval") ? Convert.ToInt32(data["pollInterval"]) : 1000;
                int timeoutMs = data.ContainsKey("timeoutMs") ? Convert.ToInt32(data["timeoutMs"]) : 5000;
                int retryCount = data.ContainsKey("retryCount") ? Convert.ToInt32(data["retryCount"]) : 3;
                // active is true when the key is absent and otherwise follows Convert.ToBoolean;
                // the Modbus upsert treats an absent key as false.
                bool active = !data.ContainsKey("active") || Convert.ToBoolean(data["active"]);

                // config_json is rebuilt whole from rack, slot and plcType, so any other keys it
                // held are dropped on update. Backslashes and quotes in plcType are escaped. For
                // example, rack 0, slot 1, "S7-1500" gives
                // {"rack":0,"slot":1,"plcType":"S7-1500"}.
                string configJson = $"{{\"rack\":{rack},\"slot\":{slot},\"plcType\":\"{plcType.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";

                // Check for duplicate
                using var checkCmd = new SQLiteCommand(@"
                    SELECT COUNT(*) FROM Connections
                    WHERE instance_name = @instanceName AND (@id IS NULL OR id != @id)
                ", conn);
                // Siemens names go through the same check as Modbus names, since the query ignores
                // the driver, so a Siemens connection cannot reuse a Modbus connection's name.
                checkCmd.Parameters.AddWithValue("@instanceName", instanceName);
                checkCmd.Parameters.AddWithValue("@id", id.HasValue ? (object)id.Value : DBNull.Value);

                if (Convert.ToInt32(checkCmd.ExecuteScalar()) > 0)
                {
                    errorMessage = $"Connection s názvem '{instanceName}' již existuje";
                    return false;
                }

                if (id.HasValue)
                {
                    // driver_id is not in the SET list, so an existing connection keeps the driver
                    // it was created with.
                    using var updateCmd = new SQLiteCommand(@"
                        UPDATE Connections SET
                            instance_name = @instanceName,
                            host          = @host,
                            port          = @port,
                            poll_interval = @pollInterval,
                            timeout_ms    = @timeoutMs,
                            retry_count   = @retryCount,
                            active        = @active,
                            config_json   = @configJson,
                            updated_at    = datetime('now')
                        WHERE id = @id
                    ", conn);
                    updateCmd.Parameters.AddWithValue("@id", id.Value);
                    updateCmd.Parameters.AddWithValue("@instanceName", instanceName);
                    updateCmd.Parameters.AddWithValue("@host", host);
                    updateCmd.Parameters.AddWithValue("@port", port);
                    updateCmd.Parameters.AddWithValue("@pollInterval", pollInterval);
                    updateCmd.Parameters.AddWithValue("@timeoutMs", timeoutMs);
                    updateCmd.Parameters.AddWithValue("@retryCount", retryCount);
                    updateCmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                    updateCmd.Parameters.AddWithValue("@configJson", configJson);
                    updateCmd.ExecuteNonQuery();
                }
                else
                {
                    // Get Siemens driver ID
                    int driverId = 0;
                    // A new connection takes the driver with the lowest id among the three Siemens
                    // type codes.
                    using (var driverCmd = new SQLiteCommand(
                        "SELECT id FROM Drivers WHERE type_code IN ('S7','Siemens','SiemensS7') ORDER BY id LIMIT 1", conn))
                    {
                        object driverResult = driverCmd.ExecuteScalar();
                        if (driverResult != null && driverResult != DBNull.Value)
                            driverId = Convert.ToInt32(driverResult);
                    }

                    // driverId stays 0 when no Siemens driver row exists, and the insert is
                    // refused with a message.
                    if (driverId == 0)
                    {
                        errorMessage = "Siemens driver nebyl nalezen v databázi";
                        return false;
                    }

                    using var insertCmd = new SQLiteCommand(@"
                        INSERT INTO Connections
                            (driver_id, instance_name, host, port, poll_interval, timeout_ms, retry_count, active, config_json, created_at, updated_at)
                        VALUES
                            (@driverId, @instanceName, @host, @port, @pollInterval, @timeoutMs, @retryCount, @active, @configJson, datetime('now'), datetime('now'))
                    ", conn);
                    insertCmd.Parameters.AddWithValue("@driverId", driverId);
                    insertCmd.Parameters.AddWithValue("@instanceName", instanceName);
                    insertCmd.Parameters.AddWithValue("@host", host);
                    insertCmd.Parameters.AddWithValue("@port", port);
                    insertCmd.Parameters.AddWithValue("@pollInterval", pollInterval);
                    insertCmd.Parameters.AddWithValue("@timeoutMs", timeoutMs);
                    insertCmd.Parameters.AddWithValue("@retryCount", retryCount);
                    insertCmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                    insertCmd.Parameters.AddWithValue("@configJson", configJson);
                    insertCmd.ExecuteNonQuery();
                }
            }

            return true;
        }

        /// <summary>
        /// Smaže connection a všechny její tagy
        /// </summary>
        public static bool DeleteConnection(this ConfigDatabase db, int connectionId, out string errorMessage)
        {
            // Returns false with errorMessage for an unknown id or any exception. The outer catch
            // covers failures before the transaction exists, such as opening the database; the
            // inner one rolls back.
            errorMessage = null;

            try
            {
                using (var conn = new SQLiteConnection(db.ConnectionString))
                {
                    conn.Open();

                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // 1. Smaž všechny tagy spojené s connection
                            int deletedTags;
                            // Tags are removed with a real DELETE here, unlike DeleteTag, which
                            // only clears active; the count is kept for the log line.
                            using (var cmd = new SQLiteCommand(@"
                                DELETE FROM Tags WHERE connection_id = @connectionId
                            ", conn))
                            {
                                cmd.Parameters.AddWithValue("@connectionId", connectionId);
                                deletedTags = cmd.ExecuteNonQuery();
                            }

                            // 2. Smaž connection
                            using (var cmd = new SQLiteCommand(@"
                                DELETE FROM Connections WHERE id = @connectionId
                            ", conn))
                            {
                                cmd.Parameters.AddWithValue("@connectionId", connectionId);
                                int rows = cmd.ExecuteNonQuery();

                                // Zero rows means the connection id does not exist. Rolling back
                                // also restores any tags removed in the first step, so an unknown
                                // id leaves the database unchanged.
                                if (rows == 0)
                                {
                                    errorMessage = "Connection nenalezen";
                                    transaction.Rollback();
                                    return false;
                                }
                            }

                            transaction.Commit();
                            // Logged only after the commit, so the message describes stored
                            // changes.
                            ConsoleLogger.Ok($"[ConfigDB] Connection {connectionId} smazán včetně {deletedTags} tagů");
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // A failure in either delete undoes both, and the exception text is
                            // returned in errorMessage.
                            transaction.Rollback();
                            errorMessage = $"Chyba při mazání: {ex.Message}";
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Chyba databáze: {ex.Message}";
                return false;
            }
        }
    }
}
