/*
 * Creates, reads, updates and soft-deletes rows of the Tags table for Modbus, Siemens S7 and HTTP
 * drivers. Outside callers name a tag by its full item id, built in SQL as
 * Drivers.type_code.Connections.instance_name.Tags.tag_name, and FindTagRowIdByOpcItemId maps it
 * back to Tags.id. The Modbus and Siemens creates run in a transaction, resolve or create the
 * owning connection, check name and alias clashes, then insert only columns the schema reports.
 * Updates go through UpdateTagRow, which builds its SET list the same way, and readers map rows to
 * config objects or dictionaries with defaults for NULLs.
 */
using DormeLor.Config;
using DormeLor.Config.TimeSync;

#nullable disable
namespace DormeLor.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Text.RegularExpressions;
    using global::DormeLor.Api.Models;
    using Microsoft.Data.Sqlite;
    using DormeLor.Data.Sqlite;

    /// <summary>
    /// ConfigDatabase extension methods pro tag management
    /// </summary>
    public static partial class ConfigDatabaseExtensions
    {
        // Full OpcItemId (typeCode.connInstance.tagName) of a tag being inserted,
        // resolved from @ConnectionId and @TagName.
        private const string OpcItemIdExpr = "(SELECT COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || @TagName FROM Connections c LEFT JOIN Drivers d ON d.id = c.driver_id WHERE c.id = @ConnectionId)";

        /// <summary>
        /// Smaže tag (soft delete - nastaví active = false)
        /// Porovnává se OpcItemId místo TagName
        /// </summary>
        public static void DeleteTag(this ConfigDatabase db, string tagId)
        {
            // The argument is a full item id, matched without regard to ASCII case against every
            // tag whose connection and driver rows exist. Inactive tags match too, so deleting an
            // already deactivated tag still counts its row.
            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();

            using var cmd = new SQLiteCommand(
                $@"
                    UPDATE Tags SET active = 0
                    WHERE id IN (
                        SELECT t.id FROM Tags t
                        JOIN Connections c ON c.id = t.connection_id
                        JOIN Drivers d ON d.id = c.driver_id
                        WHERE COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') = @tagId COLLATE NOCASE
                    )
                ", conn);

            // A null id is bound as an empty string, which matches no tag, because every rebuilt
            // id contains two dots.
            cmd.Parameters.AddWithValue("@tagId", tagId ?? "");
            int rows = cmd.ExecuteNonQuery();

            // An unknown id raises no error; the outcome reaches only the log.
            if (rows == 0)
            {
                ConsoleLogger.Warn($"[DB] DeleteTag: žádný tag nenalezen pro id='{tagId}'");
            }
            else
            {
                ConsoleLogger.Ok($"[DB] DeleteTag: deaktivováno {rows} tagů (id='{tagId}')");
            }
        }

        /// <summary>
        /// Checks the instance-scoped alias namespace (full OpcItemId =
        /// typeCode.connInstance.alias); returns a ready DUPLICATE_TAG result when an active alias
        /// already occurs, or null when free. Alias must be unique per connection instance.
        /// </summary>
        private static TagOperationResult AliasClash(
            SQLiteConnection conn, int connectionId, string tagName)
        {
            // Builds the would-be full id through OpcItemIdExpr, for example ModbusTcp.PLC1.Temp
            // for tag Temp on connection PLC1 of a ModbusTcp driver, and hands it to
            // SignalStore.AliasConflict.
            string full;
            using (var exists = new SQLiteCommand("SELECT " + OpcItemIdExpr, conn))
            {
                exists.Parameters.AddWithValue("@TagName", tagName ?? "");
                exists.Parameters.AddWithValue("@ConnectionId", connectionId);
                full = Convert.ToString(exists.ExecuteScalar());
            }
            // A non-null string from AliasConflict is used as the message of the DUPLICATE_TAG
            // result; null means the alias is free and the caller goes on.
            var conflict = SignalStore.AliasConflict(conn,
                full, excludeTagId: -1);   // alias namespace (insert): check whole instance
            return conflict == null
                ? null
                : new TagOperationResult {
                    Success = false,
                    Message = conflict,
                    ErrorCode = "DUPLICATE_TAG",
                    TagName = tagName
                };
        }

        private static int FindTagRowIdByOpcItemId(
            SQLiteConnection conn,
            string opcItemId)
        {
            // Inner joins mean a tag whose connection or driver row is missing cannot be found.
            // The comparison ignores ASCII case, so modbustcp.plc1.temp finds ModbusTcp.PLC1.Temp,
            // and LIMIT 1 returns a single id even if several active tags differ only in case.
            using var cmd = new SQLiteCommand(@"
                SELECT t.id FROM Tags t
                JOIN Connections c ON c.id = t.connection_id
                JOIN Drivers d ON d.id = c.driver_id
                WHERE COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') = @k COLLATE NOCASE
                  AND t.active = 1
                LIMIT 1",
                conn);
            cmd.Parameters.AddWithValue("@k", opcItemId ?? "");
            object v = cmd.ExecuteScalar();
            // -1 signals no match; every caller shown tests for a negative value before using the
            // id.
            return v != null && v != DBNull.Value ? Convert.ToInt32(v) : -1;
        }

        // Introspect the actual Tags columns once, so optional / legacy schemas
        // (status, initial_value, …) don't produce "no such column" SQL errors.
        private static HashSet<string> GetTableColumns(
            SQLiteConnection conn, string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand(
                $"PRAGMA table_info({table})", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) set.Add(r["name"]?.ToString() ?? "");
            return set;
        }

        // OpcItemId's last segment is the tag's current name (OPC lineage:
        // driver.instance.name); used as fallback when name wasn't supplied.
        private static string LastSegment(string itemId)
        {
            // For ModbusTcp.PLC1.Temp this returns Temp; text without a dot comes back whole, and
            // null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(itemId)) return itemId;
            int i = itemId.LastIndexOf('.');
            return i < 0 ? itemId : itemId.Substring(i + 1);
        }

        private static bool TagNameExists(
            SQLiteConnection conn, string tagName, int excludeId, string typeCodesInClause)
        {
            // typeCodesInClause is pasted into the IN list as SQL text, for example
            // 'ModbusTcp','Modbus', so it must arrive already quoted. The count spans all
            // connections of those drivers, skips the row excludeId, counts only active tags and
            // ignores ASCII case in names.
            using var cmd = new SQLiteCommand($@"
                SELECT COUNT(*) FROM Tags t
                JOIN Connections c ON c.id = t.connection_id
                JOIN Drivers d ON d.id = c.driver_id
                WHERE d.type_code IN ({typeCodesInClause})
                  AND t.tag_name = @Name COLLATE NOCASE
                  AND t.id <> @Id AND t.active = 1", conn);
            cmd.Parameters.AddWithValue("@Name", tagName ?? "");
            cmd.Parameters.AddWithValue("@Id", excludeId);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        private static TagOperationResult UpdateTagRow(
            ConfigDatabase db, string lookupKey, string newTagName, bool rename,
            string duplicateTypeCodes,
            IDictionary<string, object> columnValues)
        {
            // newTagName is what a rename writes and what the messages quote; a blank value stops
            // before the database is opened.
            if (string.IsNullOrWhiteSpace(newTagName))
                return new TagOperationResult { Success = false, Message = "OpcItemId je prázdné", ErrorCode = "VALIDATION_ERROR" };
            try
            {
                using var conn = new SQLiteConnection(db.ConnectionString);
                conn.Open();
                // The column set is read first, so both the rename and the SET list can skip
                // columns the schema lacks.
                var cols = GetTableColumns(conn, "Tags");

                // The row is found by lookupKey, which is the old full id on a rename and the
                // current one otherwise, and only among active tags.
                int id = FindTagRowIdByOpcItemId(conn, lookupKey);
                if (id < 0)
                    return new TagOperationResult { Success = false, Message = $"Tag '{lookupKey}' nenalezen",
                        ErrorCode = "NOT_FOUND", TagName = lookupKey };
                // The name check runs only on renames and only when callers pass driver codes; it
                // compares the bare tag name across all connections of those drivers, not just the
                // tag's own.
                if (rename && cols.Contains("tag_name") && !string.IsNullOrEmpty(duplicateTypeCodes) &&
                    TagNameExists(conn, newTagName, id, duplicateTypeCodes))
                    return new TagOperationResult { Success = false, Message = $"Tag '{newTagName}' již existuje",
                        ErrorCode = "DUPLICATE_TAG", TagName = newTagName };
                if (rename && cols.Contains("tag_name"))
                {
                    // The alias to check keeps the lookup key's prefix and swaps in the new name:
                    // lookupKey ModbusTcp.PLC1.Temp with newTagName Temp2 checks
                    // ModbusTcp.PLC1.Temp2. A key without a dot checks the bare new name.
                    int dot0 = lookupKey.LastIndexOf('.');
                    string aliasCheck = (dot0 >= 0 ? lookupKey.Substring(0, dot0 + 1) : "") + newTagName;
                    string c = SignalStore.AliasConflict(conn, aliasCheck, excludeTagId: id);
                    if (c != null)
                        return new TagOperationResult { Success = false, Message = c,
                            ErrorCode = "DUPLICATE_TAG", TagName = newTagName };
                }

                // Each value whose key is an existing column becomes a column=@column pair; keys
                // the schema lacks are dropped without error and null values are written as NULL.
                // Keys become SQL text, so they must be column names, as the callers' literal keys
                // are.
                var sets = new List<string>();
                using var cmd = new SQLiteCommand { Connection = conn };
                cmd.Parameters.AddWithValue("@id", id);
                if (rename && cols.Contains("tag_name")) { sets.Add($"tag_name=@tag_name"); cmd.Parameters.AddWithValue("@tag_name", newTagName); }
                foreach (var kv in columnValues)
                {
                    if (cols.Contains(kv.Key))
                    { sets.Add($"{kv.Key}=@{kv.Key}"); cmd.Parameters.AddWithValue($"@{kv.Key}", kv.Value ?? DBNull.Value); }
                }
                // An empty SET list happens only when the schema has none of the supplied columns
                // and no rename applies.
                if (sets.Count == 0)
                    return new TagOperationResult { Success = false, Message = "Žádné sloupce k aktualizaci",
                        ErrorCode = "VALIDATION_ERROR", TagName = newTagName };

                cmd.CommandText = $"UPDATE Tags SET {string.Join(", ", sets)} WHERE id=@id";
                // Zero changed rows means no row with that id existed when the UPDATE ran.
                if (cmd.ExecuteNonQuery() == 0)
                    return new TagOperationResult { Success = false, Message = "Tag nebyl aktualizován",
                        ErrorCode = "NOT_FOUND", TagName = newTagName };

                return new TagOperationResult { Success = true, Message = $"Tag '{newTagName}' aktualizován", TagName = newTagName };
            }
            catch (Exception ex)
            {
                // Any exception inside the try is logged and returned as a DATABASE_ERROR result
                // instead of propagating.
                ConsoleLogger.Exception("[DB] UpdateTagRow", ex);
                return new TagOperationResult { Success = false, Message = ex.Message,
                    ErrorCode = "DATABASE_ERROR", TagName = newTagName };
            }
        }

        /// <summary>
        /// Update Modbus tag (by query key) with the same schema mapping CreateModbusTag uses.
        /// </summary>
        public static TagOperationResult UpdateModbusTag(this ConfigDatabase db, ModbusTagConfig config)
        {
            // A non-blank OriginalOpcItemId marks a rename: the row is looked up by that old id
            // and the new name is the last segment of OpcItemId. Without it the row is looked up
            // by OpcItemId and tag_name is left as is.
            bool rename = !string.IsNullOrWhiteSpace(config.OriginalOpcItemId);
            string lookupKey = rename ? config.OriginalOpcItemId : config.OpcItemId;

            string typeSpecific = null;
            // type_specific carries the string length for STRING, CHAR and WSTRING when above 0,
            // or the given bit text for BOOL; every other case stores NULL and so clears an
            // earlier value.
            string dt = config.DataType?.ToUpperInvariant() ?? "";
            if ((dt == "STRING" || dt == "CHAR" || dt == "WSTRING") && config.StringLength > 0)
                typeSpecific = config.StringLength.ToString();
            else if (dt == "BOOL" && !string.IsNullOrEmpty(config.TypeSpecific))
                typeSpecific = config.TypeSpecific;

            // A count of 0 or below counts as one register. One register stores the byte order
            // (default "AB"); several registers store the word order (default "ABCD") in the same
            // byte_order column, upper-cased. For example, count 2 with WordOrder "cdab" stores
            // "CDAB". word_order receives the same word order, or NULL for one register.
            int registerCount = config.RegisterCount > 0 ? config.RegisterCount : 1;
            string endian = registerCount == 1
                ? (!string.IsNullOrEmpty(config.ByteOrder) ? config.ByteOrder.ToUpperInvariant() : "AB")
                : (!string.IsNullOrEmpty(config.WordOrder) ? config.WordOrder.ToUpperInvariant() : "ABCD");

            // Keys are matched to columns case-insensitively and dropped when absent. Scale 0
            // becomes 1.0, a poll interval of 0 or below becomes 1000, is_simulated is 1 unless
            // IsSimulated is false, and access_rights is RW only for AccessRights 3.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["register_type"] = config.RegisterType ?? "Holding Register",
                ["address"] = config.Address,
                ["scale"] = config.Scale != 0 ? config.Scale : 1.0,
                ["offset"] = config.Offset,
                ["data_type"] = config.DataType ?? "Float32",
                ["poll_interval"] = config.PollIntervalMs > 0 ? config.PollIntervalMs : 1000,
                ["is_simulated"] = config.IsSimulated != false ? 1 : 0,
                ["access_rights"] = config.AccessRights == 3 ? "RW" : "RO",
                ["initial_value"] = (object)config.InitialValue ?? DBNull.Value,
                ["type_specific"] = (object)typeSpecific ?? DBNull.Value,
                ["byte_order"] = endian,
                ["word_order"] = registerCount > 1 ? endian : DBNull.Value,
                ["register_count"] = registerCount,
                ["string_length"] = config.StringLength > 0 ? config.StringLength : 0
            };

            // Duplicate names are looked for among tags of ModbusTcp and Modbus drivers only.
            return UpdateTagRow(db, lookupKey, LastSegment(config.OpcItemId), rename, "'ModbusTcp','Modbus'", values);
        }

        /// <summary>
        /// Update Siemens tag (by query key) with the same schema mapping CreateSiemensTag uses.
        /// </summary>
        public static TagOperationResult UpdateSiemensTag(this ConfigDatabase db, SiemensTagConfig config)
        {
            // Rename detection works as in UpdateModbusTag, with EffectiveItemId standing for the
            // current id.
            bool rename = !string.IsNullOrWhiteSpace(config.OriginalOpcItemId);
            string lookupKey = rename ? config.OriginalOpcItemId : config.EffectiveItemId;

            // register_type holds the trimmed TIA address when one is given, otherwise the area
            // name; an Address of DB10.DBD4 with spaces around it is stored as DB10.DBD4, and a
            // blank Address with no area gives DB.
            string area = string.IsNullOrWhiteSpace(config.Address) ?
                (config.EffectiveArea ?? "DB") : config.Address.Trim();

            // type_specific stores the bit number as text, or NULL when BitNumber is negative.
            // description is overwritten from Note, NULL included, and a blank initial value
            // becomes NULL.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["register_type"] = area,
                ["address"] = config.EffectiveOffset,
                ["data_type"] = config.DataType ?? "Word",
                ["db_number"] = config.EffectiveDbNumber,
                ["scale"] = config.Scale != 0 ? config.Scale : 1.0,
                ["offset"] = config.ScaleOffset,
                ["poll_interval"] = config.EffectivePollIntervalMs,
                ["access_rights"] = config.AccessRights == 3 ? "RW" : "RO",
                ["type_specific"] = (object)(config.BitNumber < 0 ? (string)null : config.BitNumber.ToString()) ?? DBNull.Value,
                ["string_length"] = config.StringLength > 0 ? config.StringLength : 0,
                ["description"] = (object)config.Note ?? DBNull.Value,
                ["is_simulated"] = config.IsSimulated != false ? 1 : 0,
                ["initial_value"] = !string.IsNullOrWhiteSpace(config.InitialValue) ? config.InitialValue : (object)DBNull.Value
            };

            return UpdateTagRow(db, lookupKey, LastSegment(config.EffectiveItemId), rename, "'S7','Siemens','SiemensS7'", values);
        }

        /// <summary>
        /// Získej všechny HTTP tagy z SQLite (pro Manager API GET /tags/http)
        /// </summary>
        public static List<HttpTagConfig> GetHttpTags(this ConfigDatabase db)
        {
            // Only active Http tags with a non-empty URL are returned. The poll interval comes
            // from the connection, and NULL columns read as 1000 ms, scale 1.0, offset 0.0, method
            // GET and type Float32.
            var tags = new List<HttpTagConfig>();

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                using var cmd = new SQLiteCommand(@"
                    SELECT
                        COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id,
                        t.url, t.http_method, t.json_path, c.poll_interval,
                        t.scale, t.offset, t.data_type
                    FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code = 'Http' AND t.active = 1 AND t.url IS NOT NULL AND t.url != ''
                ", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    tags.Add(new HttpTagConfig
                    {
                        OpcItemId = reader["opc_item_id"]?.ToString() ?? "",
                        Url = reader["url"]?.ToString() ?? "",
                        Method = reader["http_method"]?.ToString() ?? "GET",
                        JsonPath = reader["json_path"]?.ToString() ?? "",
                        PollIntervalMs = reader["poll_interval"] != DBNull.Value
                            ? Convert.ToInt32(reader["poll_interval"])
                            : 1000,
                        Scale = reader["scale"] != DBNull.Value
                            ? Convert.ToDouble(reader["scale"])
                            : 1.0,
                        Offset = reader["offset"] != DBNull.Value
                            ? Convert.ToDouble(reader["offset"])
                            : 0.0,
                        DataType = reader["data_type"]?.ToString() ?? "Float32"
                    });
                }
            }

            return tags;
        }

        /// <summary>
        /// Vytvoř nový HTTP tag v SQLite (legacy method)
        /// </summary>
        public static void CreateHttpTag(this ConfigDatabase db, HttpTagConfig config)
        {
            // The item id names the active Http connection and the tag: Http.<instance_name>.<tag_name>.
            // The row is saved as a gateway tag (URL as its topic), then gets its method.
            string[] parts = (config.OpcItemId ?? "").Split('.', 3);
            // Split with a limit of 3 keeps later dots in the tag name: Http.Weather.Temp.Max
            // gives connection Weather and tag Temp.Max. The prefix and connection name match
            // without regard to case, and the first matching connection from
            // LoadGatewayConnections wins.
            var owner = parts.Length == 3 && string.Equals(parts[0], "Http", StringComparison.OrdinalIgnoreCase)
                ? db.LoadGatewayConnections("Http").FirstOrDefault(c => string.Equals(c.Name, parts[1], StringComparison.OrdinalIgnoreCase))
                : null;
            // A wrong prefix, fewer than three parts or no matching connection end here with an
            // exception, before anything is written.
            if (owner == null)
                throw new InvalidOperationException($"Http connection for '{config.OpcItemId}' not found or inactive");
            // The URL goes into the gateway tag's Topic and the JSON path into Path, and a scale
            // of 0 is replaced by 1.0.
            var tag = new DormeLor.Drivers.Gateway.GatewayTag
            {
                ConnectionId = owner.Id, Name = parts[2], Topic = config.Url, Path = config.JsonPath,
                Type = DormeLor.Drivers.Gateway.ValueConverter.ParseType(config.DataType),
                Scale = config.Scale != 0 ? config.Scale : 1.0, Offset = config.Offset
            };
            int id = db.SaveGatewayTag(tag, null, out string error);
            // SaveGatewayTag signals failure with a negative id, and its error text becomes the
            // exception message.
            if (id < 0) throw new InvalidOperationException(error);

            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("UPDATE Tags SET http_method = @Method WHERE id = @Id", conn);
            // A blank method becomes GET; any other is trimmed and upper-cased, so post with
            // surrounding spaces is stored as POST.
            cmd.Parameters.AddWithValue("@Method", string.IsNullOrWhiteSpace(config.Method) ? "GET" : config.Method.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Získej všechny Modbus tagy z SQLite (pro Manager API GET /tags/modbus)
        /// </summary>
        public static List<ModbusTagConfig> GetModbusTags(this ConfigDatabase db)
        {
            var tags = new List<ModbusTagConfig>();

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Zjisti, zda jsou v tabulce nové sloupce
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Optional columns are detected once per call and only those present are selected;
                // the SafeGet readers below return defaults for the others.
                using (var checkCmd = new SQLiteCommand("PRAGMA table_info(Tags)", conn))
                using (var checkReader = checkCmd.ExecuteReader())
                    while (checkReader.Read()) columns.Add(checkReader["name"]?.ToString() ?? "");

                // Optional sloupce jen pokud existují (legacy schéma je nemusí mít)
                var selectCols = new List<string> {
                    @"COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id",
                    "c.host", "c.port", "c.slave_id", "t.register_type", "t.address",
                    "t.data_type", @"COALESCE(t.poll_interval, c.poll_interval, 1000) AS poll_interval",
                    "t.scale", "t.offset"
                };
                if (columns.Contains("is_simulated")) selectCols.Add("t.is_simulated");
                if (columns.Contains("access_rights")) selectCols.Add("t.access_rights");
                if (columns.Contains("initial_value")) selectCols.Add("t.initial_value");
                if (columns.Contains("type_specific")) selectCols.Add("t.type_specific");
                if (columns.Contains("byte_order")) selectCols.Add("t.byte_order");
                if (columns.Contains("word_order")) selectCols.Add("t.word_order");
                if (columns.Contains("register_count")) selectCols.Add("t.register_count");
                if (columns.Contains("string_length")) selectCols.Add("t.string_length");

                // Rows need a ModbusTcp or Modbus driver, an active flag and a non-empty
                // register_type. The poll interval is the tag's, else the connection's, else 1000
                // ms.
                using var cmd = new SQLiteCommand($@"
                    SELECT {string.Join(", ", selectCols)}
                    FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code IN ('ModbusTcp', 'Modbus') AND t.active = 1
                      AND t.register_type IS NOT NULL AND t.register_type != ''
                ", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var dataType = reader["data_type"]?.ToString() ?? "Float32";
                    var typeSpecific = SafeGetString(reader, columns, "type_specific", null);
                    var byteOrder = SafeGetString(reader, columns, "byte_order", "AB");
                    var wordOrder = SafeGetString(reader, columns, "word_order", "CDAB");
                    // Without a register_count column or value the count is derived from the data
                    // type, for example 2 for Float32.
                    var registerCount = SafeGetInt(reader, columns, "register_count",
                        GetRegisterCountFromDataType(dataType, typeSpecific));
                    var stringLength = SafeGetInt(reader, columns, "string_length", 0);

                    // SafeGetString already turns NULL and missing columns into AB and CDAB, so
                    // this branch runs only when a stored order is an empty string.
                    if (string.IsNullOrEmpty(byteOrder) || string.IsNullOrEmpty(wordOrder))
                    {
                        // The data type test here is case-sensitive, so only String matches; a
                        // length that does not parse sets stringLength to 0.
                        if (dataType == "String" && !string.IsNullOrEmpty(typeSpecific))
                        {
                            int.TryParse(typeSpecific, out stringLength);
                        }
                        else if (IsMultiByteType(dataType))
                        {
                            // For 32- and 64-bit types a non-empty type_specific is taken as the
                            // byte order.
                            if (!string.IsNullOrEmpty(typeSpecific))
                            {
                                byteOrder = typeSpecific;
                            }
                        }
                    }

                    // NULL connection columns read as port 502 and slave 1; access rights map
                    // through ParseAccessRightsToInt, so RW and WO read 3 and anything else 1, and
                    // a schema without is_simulated reads false.
                    tags.Add(new ModbusTagConfig
                    {
                        OpcItemId = reader["opc_item_id"]?.ToString() ?? "",
                        Host = reader["host"]?.ToString() ?? "",
                        Port = reader["port"] != DBNull.Value ? Convert.ToInt32(reader["port"]) : 502,
                        SlaveId = reader["slave_id"] != DBNull.Value ? Convert.ToInt32(reader["slave_id"]) : 1,
                        RegisterType = reader["register_type"]?.ToString() ?? "",
                        Address = reader["address"] != DBNull.Value ? Convert.ToInt32(reader["address"]) : 0,
                        DataType = dataType,
                        PollIntervalMs = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 1000,
                        Scale = reader["scale"] != DBNull.Value ? Convert.ToDouble(reader["scale"]) : 1.0,
                        Offset = reader["offset"] != DBNull.Value ? Convert.ToDouble(reader["offset"]) : 0.0,
                        RegisterCount = registerCount,
                        ByteOrder = byteOrder,
                        WordOrder = wordOrder,
                        StringLength = stringLength,
                        TypeSpecific = typeSpecific,
                        IsSimulated = SafeGetBool(reader, columns, "is_simulated"),
                        AccessRights = ParseAccessRightsToInt(SafeGetString(reader, columns, "access_rights", "RO")),
                        InitialValue = SafeGetString(reader, columns, "initial_value", null)
                    });
                }
            }

            return tags;
        }

        private static int GetRegisterCountFromDataType(string dataType, string typeSpecific)
        {
            // Counts 16-bit registers by the upper-cased type name; unknown or null types count as
            // 1.
            switch (dataType?.ToUpperInvariant())
            {
                case "BOOL":
                case "INT16":
                case "UINT16":
                    return 1;
                case "INT32":
                case "UINT32":
                case "FLOAT32":
                    return 2;
                case "INT64":
                case "UINT64":
                case "FLOAT64":
                    return 4;
                case "STRING":
                    // A string of len characters takes (len + 1) / 2 registers with a minimum of
                    // 1: length 10 gives 5, length 5 gives 3 and length 0 gives 1. A missing or
                    // non-numeric length gives 16.
                    if (!string.IsNullOrEmpty(typeSpecific) && int.TryParse(typeSpecific, out int len))
                    {
                        return Math.Max(1, (len + 1) / 2);
                    }
                    return 16;
                default:
                    return 1;
            }
        }

        private static bool IsMultiByteType(string dataType)
        {
            // True for the six 32- and 64-bit integer and float names, compared after
            // upper-casing; BOOL, 16-bit and string types return false.
            var dt = dataType?.ToUpperInvariant();
            return dt == "INT32" || dt == "UINT32" || dt == "FLOAT32" ||
                   dt == "INT64" || dt == "UINT64" || dt == "FLOAT64";
        }
        /// <summary>
        /// Vytvoř nový Modbus tag v SQLite s transakcí
        /// </summary>
        public static TagOperationResult CreateModbusTag(this ConfigDatabase db, ModbusTagConfig config)
        {
            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Zjisti, zda jsou v tabulce nové sloupce
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Column detection runs on the same connection before the transaction starts, so
                // the INSERT below names only existing columns.
                using (var checkCmd = new SQLiteCommand("PRAGMA table_info(Tags)", conn))
                using (var checkReader = checkCmd.ExecuteReader())
                    while (checkReader.Read()) columns.Add(checkReader["name"]?.ToString() ?? "");

                // Everything below shares one transaction, so a connection created for this tag
                // and the tag itself are stored together or not at all.
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // 1. Zkontroluj, zda tag již existuje
                        using var checkCmd = new SQLiteCommand(@"
                            SELECT COUNT(*) FROM Tags t
                            INNER JOIN Connections c ON t.connection_id = c.id
                            INNER JOIN Drivers d ON c.driver_id = d.id
                            WHERE d.type_code IN ('ModbusTcp', 'Modbus') 
                              AND t.tag_name = @TagName AND t.active = 1
                        ", conn, transaction);
                        // The whole OpcItemId from the config is both what this check compares and
                        // what the insert stores as tag_name; the check spans active tags of every
                        // ModbusTcp and Modbus connection.
                        checkCmd.Parameters.AddWithValue("@TagName", config.OpcItemId ?? "");
                        if (Convert.ToInt32(checkCmd.ExecuteScalar() ?? 0) > 0)
                        {
                            return new TagOperationResult
                            {
                                Success = false,
                                Message = $"Tag '{config.OpcItemId}' již existuje v databázi",
                                ErrorCode = "DUPLICATE_TAG",
                                TagName = config.OpcItemId
                            };
                        }

                        int connectionId;

                        // 2. Zkontroluj, zda je zadáno ConnectionId
                        if (config.ConnectionId.HasValue && config.ConnectionId.Value > 0)
                        {
                            // A supplied id above 0 must name an active connection; otherwise the
                            // exception thrown below is caught at the end and returned as a
                            // DATABASE_ERROR result.
                            connectionId = config.ConnectionId.Value;

                            // Ověř, že tato connection skutečně existuje
                            using var verifyConnCmd = new SQLiteCommand(
                                "SELECT COUNT(*) FROM Connections WHERE id = @Id AND active = 1", conn, transaction);
                            verifyConnCmd.Parameters.AddWithValue("@Id", connectionId);

                            int connCount = Convert.ToInt32(verifyConnCmd.ExecuteScalar() ?? 0);
                            if (connCount == 0)
                            {
                                throw new InvalidOperationException($"Connection with ID {connectionId} not found or inactive");
                            }
                        }
                        else
                        {
                            // 3. Pokud není ConnectionId zadáno, zkuste najít existující
                            using var connCmd = new SQLiteCommand(@"
                                SELECT c.id FROM Connections c
                                INNER JOIN Drivers d ON c.driver_id = d.id
                                WHERE d.type_code IN ('ModbusTcp', 'Modbus') 
                                  AND c.host = @Host AND c.port = @Port AND c.active = 1
                                LIMIT 1
                            ", conn, transaction);
                            // Without an id, an active Modbus connection with the same host and
                            // port is reused, and the first one the query returns wins.
                            connCmd.Parameters.AddWithValue("@Host", config.Host ?? "");
                            connCmd.Parameters.AddWithValue("@Port", config.Port);

                            object connResult = connCmd.ExecuteScalar();
                            if (connResult != null && connResult != DBNull.Value)
                            {
                                connectionId = Convert.ToInt32(connResult);
                            }
                            else
                            {
                                // Vytvoř novou Modbus connection
                                using var driverCmd = new SQLiteCommand(@"
                                        SELECT id FROM Drivers WHERE type_code IN ('ModbusTcp', 'Modbus') LIMIT 1
                                    ", conn, transaction);
                                // A new connection needs a Modbus driver row; without one the
                                // create fails through the exception path.
                                object driverResult = driverCmd.ExecuteScalar();
                                if (driverResult == null || driverResult == DBNull.Value)
                                {
                                    throw new InvalidOperationException("Modbus driver not found in database");
                                }
                                int driverId = Convert.ToInt32(driverResult);

                                // Pojmenování podle typu: serial connection má svou identitu, ne fiktivní Host:Port
                                var transport = DormeLor.Drivers.Input.ModbusTransportSettings.Parse(config.Transport);
                                // Serial transports are named after the file name of Host, with
                                // characters other than letters, digits, underscore and dash
                                // replaced by underscores, so /dev/ttyUSB0 gives Modbus_ttyUSB0.
                                // Other transports use host and port, so plc1 on 502 gives
                                // Modbus_plc1_502.
                                string instanceName = transport.IsSerial
                                    ? "Modbus_" + System.Text.RegularExpressions.Regex.Replace(
                                        System.IO.Path.GetFileName(config.Host ?? ""), @"[^A-Za-z0-9_-]", "_")
                                    : $"Modbus_{config.Host}_{config.Port}";
                                using var createConnCmd = new SQLiteCommand(@"
                                        INSERT INTO Connections (driver_id, instance_name, host, port, slave_id, poll_interval, connection_string, active)
                                        VALUES (@DriverId, @InstanceName, @Host, @Port, @SlaveId, @PollInterval, @Transport, 1);
                                        SELECT last_insert_rowid();
                                    ", conn, transaction);
                                // Transport is stored as an empty string for TCP and as the parsed
                                // settings' text otherwise, the same rule UpsertConnection
                                // applies; slave 0 or below becomes 1 and poll 0 or below 1000.
                                createConnCmd.Parameters.AddWithValue("@Transport", transport.Mode == DormeLor.Drivers.Input.ModbusMode.Tcp ? "" : transport.ToString());
                                createConnCmd.Parameters.AddWithValue("@DriverId", driverId);
                                createConnCmd.Parameters.AddWithValue("@InstanceName", instanceName);
                                createConnCmd.Parameters.AddWithValue("@Host", config.Host ?? "");
                                createConnCmd.Parameters.AddWithValue("@Port", config.Port);
                                createConnCmd.Parameters.AddWithValue("@SlaveId", config.SlaveId > 0 ? config.SlaveId : 1);
                                createConnCmd.Parameters.AddWithValue("@PollInterval", config.PollIntervalMs > 0 ? config.PollIntervalMs : 1000);
                                connectionId = Convert.ToInt32(createConnCmd.ExecuteScalar() ?? 0);
                            }
                        }

                        // 4-6. Vytvoř tag — only columns the actual schema has
                        //      (status/initial_value/type_specific/... are optional)
                        var cols = new List<string> { "connection_id", "tag_name", "register_type",
                            "address", "scale", "offset", "data_type", "active" };
                        var vals = new List<string> { "@ConnectionId", "@TagName", "@RegisterType",
                            "@Address", "@Scale", "@Offset", "@DataType", "1" };
                        // The full item id column, when present, is filled by the OpcItemIdExpr
                        // subquery at insert time, so it reflects the connection settled above.
                        if (columns.Contains("opc_item_id")) { cols.Add("opc_item_id"); vals.Add(OpcItemIdExpr); }
                        if (columns.Contains("poll_interval")) { cols.Add("poll_interval"); vals.Add("@PollIntervalMs"); }
                        if (columns.Contains("is_simulated")) { cols.Add("is_simulated"); vals.Add("@IsSimulated"); }
                        if (columns.Contains("access_rights")) { cols.Add("access_rights"); vals.Add("@AccessRights"); }
                        if (columns.Contains("initial_value")) { cols.Add("initial_value"); vals.Add("@InitialValue"); }
                        if (columns.Contains("type_specific")) { cols.Add("type_specific"); vals.Add("@TypeSpecific"); }
                        if (columns.Contains("byte_order")) { cols.Add("byte_order"); vals.Add("@ByteOrder"); }
                        if (columns.Contains("word_order")) { cols.Add("word_order"); vals.Add("@WordOrder"); }
                        if (columns.Contains("register_count")) { cols.Add("register_count"); vals.Add("@RegisterCount"); }
                        if (columns.Contains("string_length")) { cols.Add("string_length"); vals.Add("@StringLength"); }

                        // Alias collision check (insert path has no id to exclude)
                        var aliasClash = AliasClash(conn, connectionId, config.OpcItemId);
                        // The alias check runs after the connection is settled because the full id
                        // depends on its driver and instance. A clash returns before the insert,
                        // and disposing the uncommitted transaction drops any connection created
                        // in this call.
                        if (aliasClash != null) return aliasClash;

                        using var insertCmd = new SQLiteCommand(
                            $"INSERT INTO Tags ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})",
                            conn, transaction);

                        // Parameters are added only for columns placed in the statement, keeping
                        // placeholders and values in step; the base columns and their values are
                        // always present.
                        insertCmd.Parameters.AddWithValue("@ConnectionId", connectionId);
                        insertCmd.Parameters.AddWithValue("@TagName", config.OpcItemId ?? "");
                        insertCmd.Parameters.AddWithValue("@RegisterType", config.RegisterType ?? "Holding Register");
                        insertCmd.Parameters.AddWithValue("@Address", config.Address);
                        // Scale 0 is stored as 1.0, the same substitution UpdateModbusTag makes.
                        insertCmd.Parameters.AddWithValue("@Scale", config.Scale != 0 ? config.Scale : 1.0);
                        insertCmd.Parameters.AddWithValue("@Offset", config.Offset);
                        insertCmd.Parameters.AddWithValue("@DataType", config.DataType ?? "Float32");

                        if (columns.Contains("poll_interval"))
                            insertCmd.Parameters.AddWithValue("@PollIntervalMs", config.PollIntervalMs > 0 ? config.PollIntervalMs : 1000);
                        if (columns.Contains("is_simulated"))
                            insertCmd.Parameters.AddWithValue("@IsSimulated", config.IsSimulated != false ? 1 : 0);
                        if (columns.Contains("access_rights"))
                        {
                            // AccessRights 3 maps to RW; every other number, 2 included, is stored
                            // as RO.
                            string accessStr = config.AccessRights == 3 ? "RW" : "RO";
                            insertCmd.Parameters.AddWithValue("@AccessRights", accessStr);
                        }
                        if (columns.Contains("initial_value"))
                            insertCmd.Parameters.AddWithValue("@InitialValue", (object)config.InitialValue ?? DBNull.Value);

                        // TypeSpecific - POUZE pro STRING (délka) a BOOL (bit), pro Int32/UInt32/Float32 se NEPLNÍ
                        if (columns.Contains("type_specific"))
                        {
                            string typeSpecificValue = null;

                            if (config.DataType != null && config.DataType.ToUpperInvariant() == "STRING" && config.StringLength > 0)
                            {
                                typeSpecificValue = config.StringLength.ToString();
                            }
                            else if (config.DataType != null && config.DataType.ToUpperInvariant() == "BOOL" &&
                                     !string.IsNullOrEmpty(config.TypeSpecific))
                            {
                                // Pouze pro BOOL bit indexu (0-15) - pokud je zadáno
                                typeSpecificValue = config.TypeSpecific;
                            }

                            insertCmd.Parameters.AddWithValue("@TypeSpecific", (object)typeSpecificValue ?? DBNull.Value);
                        }

                        // Jeden registr: byte_order = ByteOrder (AB/BA),
                        // více registrů: byte_order = WordOrder (ABCD/CDAB/...).
                        int registerCount = config.RegisterCount > 0 ? config.RegisterCount : 1;
                        string byteOrder = (registerCount == 1) ?
                            (!string.IsNullOrEmpty(config.ByteOrder) ? config.ByteOrder.ToUpperInvariant() : "AB") :
                            (!string.IsNullOrEmpty(config.WordOrder) ? config.WordOrder.ToUpperInvariant() : "ABCD");

                        // The chosen order goes into byte_order; word_order receives the same word
                        // order for several registers, else NULL (GetModbusTags reads it as "CDAB").
                        if (columns.Contains("byte_order"))
                            insertCmd.Parameters.AddWithValue("@ByteOrder", (object)byteOrder ?? DBNull.Value);
                        if (columns.Contains("word_order"))
                            insertCmd.Parameters.AddWithValue("@WordOrder", registerCount > 1 ? byteOrder : DBNull.Value);
                        // register_count follows the same rule as the order choice above: 0 or
                        // below is stored as 1.
                        if (columns.Contains("register_count"))
                            insertCmd.Parameters.AddWithValue("@RegisterCount", config.RegisterCount > 0 ? config.RegisterCount : 1);
                        if (columns.Contains("string_length"))
                            insertCmd.Parameters.AddWithValue("@StringLength", config.StringLength > 0 ? config.StringLength : 0);

                        insertCmd.ExecuteNonQuery();

                        // The commit happens only after the insert succeeds, and the result
                        // carries the connection id, which is new when one was created.
                        transaction.Commit();

                        return new TagOperationResult
                        {
                            Success = true,
                            Message = $"Tag '{config.OpcItemId}' úspěšně vytvořen",
                            TagName = config.OpcItemId,
                            ConnectionId = connectionId
                        };
                    }
                    catch (Exception ex)
                    {
                        // Rollback also discards a connection created in this call, and the
                        // exception is returned inside the result instead of being thrown.
                        transaction.Rollback();
                        return new TagOperationResult
                        {
                            Success = false,
                            Message = $"ČHYBA při vytváření tagu '{config.OpcItemId}': {ex.Message}",
                            ErrorCode = "DATABASE_ERROR",
                            TagName = config.OpcItemId,
                            Exception = ex
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Získej všechny Siemens tagy z SQLite (pro Manager API GET /tags/siemens)
        /// </summary>
        public static List<Dictionary<string, object>> GetSiemensTags(this ConfigDatabase db)
        {
            var tags = new List<Dictionary<string, object>>();
            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Area reads DB when NULL, and string length, access rights, simulation, scale and
                // offset get defaults in SQL. The scale offset is returned as scaleOffset, apart
                // from the byte offset read from address.
                using var cmd = new SQLiteCommand(@"
                    SELECT
                        c.id as connection_id,
                        c.instance_name as connection_name,
                        COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id,
                        t.tag_name,
                        c.host,
                        COALESCE(json_extract(c.config_json, '$.rack'), 0) as rack,
                        COALESCE(json_extract(c.config_json, '$.slot'), 0) as slot,
                        t.db_number, t.address as start_byte, t.data_type, c.poll_interval,
                        t.type_specific, COALESCE(t.register_type, 'DB') as area,
                        COALESCE(t.string_length, 0) as string_length,
                        COALESCE(t.access_rights, 'RO') as access_rights,
                        COALESCE(t.is_simulated, 0) as is_simulated,
                        t.initial_value,
                        COALESCE(t.scale, 1.0) as scale,
                        COALESCE(t.offset, 0.0) as scale_offset,
                        t.description as note
                    FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code IN ('S7', 'Siemens', 'SiemensS7') AND t.active = 1
                    ORDER BY c.instance_name, t.tag_name
                ", conn);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // type_specific holds the bit number as text; anything that is not an integer,
                    // NULL included, gives -1.
                    int bitNumber = Int32.TryParse(reader["type_specific"]?.ToString(), out int bn) ? bn : -1;
                    string area = reader["area"]?.ToString() ?? "DB";
                    int dbNum = reader["db_number"] != DBNull.Value ? Convert.ToInt32(reader["db_number"]) : 0;

                    // Extract n from DB## in area if not available
                    if (dbNum == 0 && area.Length > 2 && area.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
                    {
                        // When db_number is 0 or NULL the number is read from the area text:
                        // DB14.DBW38 gives 14. Area text with no dot after the digits, such as
                        // DB14, leaves it at 0.
                        int dotIdx = area.IndexOf('.');
                        if (dotIdx > 2)
                            Int32.TryParse(area.Substring(2, dotIdx - 2), out dbNum);
                    }

                    // dataBlock is DB plus the number only when it is above 0; the same area text
                    // is returned under both area and tiaAddress.
                    tags.Add(new Dictionary<string, object>
                    {
                        ["connectionId"] = reader["connection_id"] != DBNull.Value ? Convert.ToInt32(reader["connection_id"]) : 0,
                        ["connectionName"] = reader["connection_name"]?.ToString() ?? "",
                        ["opcItemId"] = reader["opc_item_id"]?.ToString() ?? "",
                        ["tagName"] = reader["tag_name"]?.ToString() ?? "",
                        ["host"] = reader["host"]?.ToString() ?? "",
                        ["rack"] = reader["rack"] != DBNull.Value ? Convert.ToInt32(reader["rack"]) : 0,
                        ["slot"] = reader["slot"] != DBNull.Value ? Convert.ToInt32(reader["slot"]) : 0,
                        ["dataBlock"] = dbNum > 0 ? ("DB" + dbNum.ToString()) : "",
                        ["db"] = dbNum,
                        ["offset"] = reader["start_byte"] != DBNull.Value ? Convert.ToInt32(reader["start_byte"]) : 0,
                        ["dataType"] = reader["data_type"]?.ToString() ?? "VT_R4",
                        ["pollIntervalMs"] = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 1000,
                        ["bitNumber"] = bitNumber,
                        ["area"] = area,
                        ["tiaAddress"] = area,
                        ["stringLength"] = reader["string_length"] != DBNull.Value ? Convert.ToInt32(reader["string_length"]) : 0,
                        ["accessRights"] = ParseAccessRightsToInt(reader["access_rights"]?.ToString()),
                        ["isSimulated"] = reader["is_simulated"] != DBNull.Value && Convert.ToInt32(reader["is_simulated"]) == 1,
                        ["initialValue"] = reader["initial_value"] == DBNull.Value ? (object)null : reader["initial_value"]?.ToString(),
                        ["scale"] = reader["scale"] != DBNull.Value ? Convert.ToDouble(reader["scale"]) : 1.0,
                        ["scaleOffset"] = reader["scale_offset"] != DBNull.Value ? Convert.ToDouble(reader["scale_offset"]) : 0.0,
                        ["note"] = reader["note"] == DBNull.Value ? (object)null : reader["note"]?.ToString()
                    });
                }
            }
            return tags;
        }

        /// <summary>
        /// Vytvoř nový Siemens tag v SQLite s transakcí + auto Connection (find or create)
        /// </summary>
        public static TagOperationResult CreateSiemensTag(this ConfigDatabase db, SiemensTagConfig config)
        {
            // EffectiveItemId is both the compared name and the stored tag_name; a blank one fails
            // before any database work.
            string itemId = config.EffectiveItemId;
            if (string.IsNullOrWhiteSpace(itemId))
                return new TagOperationResult
                {
                    Success = false,
                    Message = "OpcItemId je prázdný",
                    ErrorCode = "VALIDATION_ERROR"
                };

            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();
            // Column names are read before the transaction, so the insert can leave out columns
            // the schema lacks.
            var cols = GetTableColumns(conn, "Tags");

            using var transaction = conn.BeginTransaction();
            try
            {
                // 1. Zkontroluj, zda tag již existuje
                using var checkCmd = new SQLiteCommand(@"
                    SELECT COUNT(*) FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE d.type_code IN ('S7', 'Siemens', 'SiemensS7')
                      AND t.tag_name = @TagName AND t.active = 1
                ", conn, transaction);
                // Duplicates are counted among active tags of all Siemens driver codes with the
                // same tag_name.
                checkCmd.Parameters.AddWithValue("@TagName", itemId);

                if (Convert.ToInt32(checkCmd.ExecuteScalar() ?? 0) > 0)
                {
                    return new TagOperationResult
                    {
                        Success = false,
                        Message = $"Tag '{itemId}' již existuje",
                        ErrorCode = "DUPLICATE_TAG",
                        TagName = itemId
                    };
                }

                // 2. Zkontroluj, zda je zadáno ConnectionId
                int connectionId = 0;
                // A supplied ConnectionId above 0 is used as given.
                if (config.ConnectionId.HasValue && config.ConnectionId.Value > 0)
                {
                    connectionId = config.ConnectionId.Value;
                }
                else
                {
                    // 3. Pokud není ConnectionId, zkus najít konexion podle host
                    string host = config.EffectiveHost;

                    // Without one, the first active Siemens connection with the same host is
                    // reused, whatever its port, rack or slot.
                    using var connCmd = new SQLiteCommand(@"
                        SELECT c.id FROM Connections c
                        INNER JOIN Drivers d ON c.driver_id = d.id
                        WHERE d.type_code IN ('S7', 'Siemens', 'SiemensS7')
                          AND c.host = @Host AND c.active = 1
                        LIMIT 1
                    ", conn, transaction);
                    connCmd.Parameters.AddWithValue("@Host", host);

                    object connResult = connCmd.ExecuteScalar();
                    if (connResult != null && connResult != DBNull.Value)
                    {
                        connectionId = Convert.ToInt32(connResult);
                    }
                    else
                    {
                        // Vytvoř novou Siemens connection
                        using var driverCmd = new SQLiteCommand(
                            @"SELECT id FROM Drivers WHERE type_code IN ('S7','Siemens','SiemensS7') LIMIT 1",
                            conn, transaction);
                        object drResult = driverCmd.ExecuteScalar();
                        if (drResult == null || drResult == DBNull.Value)
                            throw new InvalidOperationException("Siemens driver nenalezen v databázi");
                        int driverId = Convert.ToInt32(drResult);

                        // A new connection is named Siemens_ plus the host and gets config_json
                        // with rack and slot only, so GetSiemensConnections reports an empty PLC
                        // type for it; port 0 or below becomes 102.
                        string instName = $"Siemens_{host}";
                        string configJson = $"{{\"rack\":{config.Rack},\"slot\":{config.Slot}}}";

                        using var createConnCmd = new SQLiteCommand(@"
                            INSERT INTO Connections (driver_id, instance_name, host, port, poll_interval, config_json, active)
                            VALUES (@DriverId, @InstanceName, @Host, @Port, @Poll, @ConfigJson, 1);
                            SELECT last_insert_rowid();
                        ", conn, transaction);
                        createConnCmd.Parameters.AddWithValue("@DriverId", driverId);
                        createConnCmd.Parameters.AddWithValue("@InstanceName", instName);
                        createConnCmd.Parameters.AddWithValue("@Host", host);
                        createConnCmd.Parameters.AddWithValue("@Port", config.Port > 0 ? config.Port : 102);
                        createConnCmd.Parameters.AddWithValue("@Poll", config.EffectivePollIntervalMs);
                        createConnCmd.Parameters.AddWithValue("@ConfigJson", configJson);
                        connectionId = Convert.ToInt32(createConnCmd.ExecuteScalar() ?? 0);
                    }
                }

                // 3.5. Extract dataBlock number (DB14.DBW38 → 14) when dbNumber not given
                int dbNumber = config.EffectiveDbNumber;
                // The number after DB is read from the trimmed Address only when none was given:
                // %DB14.DBW38 reads up to the dot and gives 14, DB7 without a dot gives 7, and
                // text that does not parse leaves 0.
                if (dbNumber == 0 && !string.IsNullOrWhiteSpace(config.Address))
                {
                    string tiaCheck = config.Address.Trim();
                    if (tiaCheck.StartsWith("DB", StringComparison.OrdinalIgnoreCase) ||
                        tiaCheck.StartsWith("%DB", StringComparison.OrdinalIgnoreCase))
                    {
                        int dbIdx = tiaCheck.IndexOf("DB", StringComparison.OrdinalIgnoreCase) + 2;
                        int dotIdx = tiaCheck.IndexOf('.', dbIdx);
                        Int32.TryParse(
                            dotIdx > dbIdx ? tiaCheck.Substring(dbIdx, dotIdx - dbIdx) : tiaCheck.Substring(dbIdx),
                            out dbNumber);
                    }
                }

                // 4. Vytvoř tag with TiaPortal address
                string tiaAddress = !string.IsNullOrWhiteSpace(config.Address) ? config.Address.Trim() : null;

                // Pokud nemáme TiaPortal adresu, zkus ji složit z parametrů
                if (string.IsNullOrWhiteSpace(tiaAddress))
                {
                    string area = config.EffectiveArea ?? "DB";
                    int offset = config.EffectiveOffset;
                    string dataType = (config.DataType ?? "").ToUpperInvariant().Trim();
                    int bitNumber = config.BitNumber;

                    if (string.Equals(area, "DB", StringComparison.OrdinalIgnoreCase) && dbNumber > 0)
                    {
                        // The type picks the access width: DB10 with REAL at offset 4 gives
                        // DB10.DBD4, BOOL at offset 2 with bit 3 gives DB10.DBX2.3, and types not
                        // listed use a word access.
                        string ioAddress = dataType switch
                        {
                            "BOOL" => bitNumber >= 0 ? $"DBX{offset}.{bitNumber}" : $"DBX{offset}.0",
                            "BYTE" => $"DBB{offset}",
                            "WORD" or "S5TIME" => $"DBW{offset}",
                            "UINT" => $"DBW{offset}",
                            "INT" => $"DBW{offset}",
                            "DWORD" or "DINT" or "UDINT" or "REAL" or "TIME" => $"DBD{offset}",
                            "STRING" or "WSTRING" => $"STRING{offset}",
                            _ => $"DBW{offset}"
                        };
                        tiaAddress = $"DB{dbNumber}.{ioAddress}";
                    }
                    else if (area.Equals("M", StringComparison.OrdinalIgnoreCase) ||
                             area.Equals("MEMORY", StringComparison.OrdinalIgnoreCase) ||
                             area.Equals("MERKER", StringComparison.OrdinalIgnoreCase))
                    {
                        // Bit access applies when BitNumber is 0 or above: offset 5 with bit 1
                        // gives M5.1, and without a bit M5.
                        tiaAddress = bitNumber >= 0 ? $"M{offset}.{bitNumber}" : $"M{offset}";
                    }
                    else if (area.Equals("I", StringComparison.OrdinalIgnoreCase) ||
                             area.Equals("INPUT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Without a bit, inputs and outputs use byte access, for example IB0 and
                        // QB0 for offset 0.
                        tiaAddress = bitNumber >= 0 ? $"I{offset}.{bitNumber}" : $"IB{offset}";
                    }
                    else if (area.Equals("Q", StringComparison.OrdinalIgnoreCase) ||
                             area.Equals("OUTPUT", StringComparison.OrdinalIgnoreCase))
                    {
                        tiaAddress = bitNumber >= 0 ? $"Q{offset}.{bitNumber}" : $"QB{offset}";
                    }
                }

                // Logged for every create that gets this far, including ones later refused by the
                // alias check.
                ConsoleLogger.Info($"[Siemens] CreateTag '{itemId}': dbNum={dbNumber}, offset={config.EffectiveOffset}, area={config.EffectiveArea}, tiaAddr={tiaAddress ?? "(null)"}, Address={config.Address ?? "(null)"}, DataBlock={config.DataBlock ?? "(null)"}");

                // Build INSERT statement based on available columns
                var columns = new List<string> { "connection_id", "tag_name", "data_type", "active" };
                // connection_id, tag_name, data_type and active are always written; every other
                // column only when the schema has it.
                var values = new List<string> { "@ConnectionId", "@TagName", "@DataType", "1" };

                if (cols.Contains("opc_item_id"))
                {
                    columns.Add("opc_item_id");
                    values.Add(OpcItemIdExpr);
                }
                if (cols.Contains("register_type"))
                {
                    columns.Add("register_type");
                    values.Add("@Area");
                }
                if (cols.Contains("address"))
                {
                    columns.Add("address");
                    values.Add("@Offset");
                }
                if (cols.Contains("db_number"))
                {
                    columns.Add("db_number");
                    values.Add("@DbNumber");
                }
                if (cols.Contains("scale"))
                {
                    columns.Add("scale");
                    values.Add("@Scale");
                }
                if (cols.Contains("offset"))
                {
                    columns.Add("offset");
                    values.Add("@ScaleOffset");
                }
                if (cols.Contains("poll_interval"))
                {
                    columns.Add("poll_interval");
                    values.Add("@Poll");
                }
                if (cols.Contains("access_rights"))
                {
                    columns.Add("access_rights");
                    values.Add("@AccessRights");
                }
                if (cols.Contains("type_specific"))
                {
                    columns.Add("type_specific");
                    values.Add("@TypeSpecific");
                }
                if (cols.Contains("description"))
                {
                    columns.Add("description");
                    values.Add("@Note");
                }
                if (cols.Contains("is_simulated"))
                {
                    columns.Add("is_simulated");
                    values.Add("@IsSimulated");
                }
                if (cols.Contains("initial_value"))
                {
                    columns.Add("initial_value");
                    values.Add("@InitialValue");
                }
                if (cols.Contains("string_length"))
                {
                    columns.Add("string_length");
                    values.Add("@StringLength");
                }

                // Alias collision check (insert path has no id to exclude)
                var aliasClash = AliasClash(conn, connectionId, itemId);
                // A clash returns before the insert, and disposing the uncommitted transaction
                // also drops a connection created above.
                if (aliasClash != null) return aliasClash;

                using var insertCmd = new SQLiteCommand(
                    $"INSERT INTO Tags ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})",
                    conn, transaction);

                insertCmd.Parameters.AddWithValue("@ConnectionId", connectionId);
                insertCmd.Parameters.AddWithValue("@TagName", itemId);
                insertCmd.Parameters.AddWithValue("@DataType", config.DataType ?? "Real");

                // register_type stores the given or composed TIA address, falling back to the area
                // name or DB.
                if (cols.Contains("register_type"))
                    insertCmd.Parameters.AddWithValue("@Area", !string.IsNullOrWhiteSpace(tiaAddress) ? tiaAddress : (config.EffectiveArea ?? "DB"));
                if (cols.Contains("address"))
                    insertCmd.Parameters.AddWithValue("@Offset", config.EffectiveOffset);
                if (cols.Contains("db_number"))
                    insertCmd.Parameters.AddWithValue("@DbNumber", dbNumber);
                if (cols.Contains("scale"))
                    insertCmd.Parameters.AddWithValue("@Scale", config.Scale != 0 ? config.Scale : 1.0);
                if (cols.Contains("offset"))
                    insertCmd.Parameters.AddWithValue("@ScaleOffset", config.ScaleOffset);
                if (cols.Contains("poll_interval"))
                    insertCmd.Parameters.AddWithValue("@Poll", config.EffectivePollIntervalMs);
                if (cols.Contains("access_rights"))
                {
                    string akStr = config.AccessRights == 3 ? "RW" : "RO";
                    insertCmd.Parameters.AddWithValue("@AccessRights", (object)akStr);
                }
                if (cols.Contains("type_specific"))
                {
                    // type_specific carries the bit number as text, or NULL when BitNumber is
                    // negative.
                    string typeSpecificValue = config.BitNumber >= 0 ? config.BitNumber.ToString() : null;
                    insertCmd.Parameters.AddWithValue("@TypeSpecific", (object)typeSpecificValue ?? DBNull.Value);
                }
                if (cols.Contains("description"))
                    insertCmd.Parameters.AddWithValue("@Note", !string.IsNullOrWhiteSpace(config.Note) ? config.Note : (object)DBNull.Value);
                if (cols.Contains("is_simulated"))
                    insertCmd.Parameters.AddWithValue("@IsSimulated", config.IsSimulated != false ? 1 : 0);
                if (cols.Contains("initial_value"))
                    insertCmd.Parameters.AddWithValue("@InitialValue", !string.IsNullOrWhiteSpace(config.InitialValue) ? config.InitialValue : (object)DBNull.Value);
                if (cols.Contains("string_length"))
                    insertCmd.Parameters.AddWithValue("@StringLength", config.StringLength > 0 ? config.StringLength : 0);
                insertCmd.ExecuteNonQuery();

                transaction.Commit();

                return new TagOperationResult
                {
                    Success = true,
                    Message = $"Siemens tag '{itemId}' uložen",
                    TagName = itemId,
                    ConnectionId = connectionId
                };
            }
            catch (Exception ex)
            {
                // Rollback also drops a connection created in this call; only the exception
                // message is returned.
                transaction.Rollback();
                return new TagOperationResult
                {
                    Success = false,
                    Message = ex.Message,
                    ErrorCode = "DATABASE_ERROR",
                    TagName = itemId
                };
            }
        }

        /// <summary>
        /// Get all tag configs (Modbus, Siemens, HTTP) in a single response
        /// </summary>
        public static Dictionary<string, object> GetAllTagConfigs(this ConfigDatabase db)
        {
            // Returns three lists under httpTags, modbusTags and siemensTags; active tags of any
            // other driver are read but left out.
            var modbusTags = new List<Dictionary<string, object>>();
            var httpTags = new List<Dictionary<string, object>>();
            var siemensTags = new List<Dictionary<string, object>>();

            using var conn = new SQLiteConnection(db.ConnectionString);
            conn.Open();

            // One query reads every column the three families use, and each row is then sorted by
            // driver type_code; the poll interval here is the connection's, not the tag's.
            using var cmd = new SQLiteCommand(@"
                    SELECT
                        t.id,
                        COALESCE(d.type_code,'') || '.' || COALESCE(c.instance_name,'') || '.' || COALESCE(t.tag_name,'') AS opc_item_id,
                        t.tag_name,
                        t.description,
                        t.data_type,
                        t.access_rights,
                        t.is_simulated,
                        t.initial_value,
                        t.active,
                        t.type_specific,
                        COALESCE(t.string_length, 0) as string_length,
                        -- Connection info
                        c.id as connection_id,
                        c.instance_name,
                        c.host,
                        c.port,
                        c.poll_interval,
                        -- Driver info
                        d.type_code as driver_type,
                        d.display_name as driver_name,
                        -- Modbus specific
                        t.register_type,
                        t.address,
                        t.byte_order,
                        COALESCE(t.register_count, 0) as register_count,
                        c.slave_id,
                        t.scale,
                        t.offset,
                        -- HTTP specific
                        t.url,
                        t.json_path,
                        t.http_method,
                        -- Siemens specific
                        t.db_number,
                        COALESCE(json_extract(c.config_json, '$.rack'), 0) as rack,
                        COALESCE(json_extract(c.config_json, '$.slot'), 0) as slot,
                        COALESCE(json_extract(c.config_json, '$.plcType'), 'S7-1200') as plc_type
                    FROM Tags t
                    INNER JOIN Connections c ON t.connection_id = c.id
                    INNER JOIN Drivers d ON c.driver_id = d.id
                    WHERE t.active = 1
                    ORDER BY d.type_code, t.tag_name
                ", conn);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string driverType = reader["driver_type"]?.ToString() ?? "";
                // Common fields come first; pollInterval and pollIntervalMs both hold the
                // connection's interval, with 1000 as the default.
                var tag = new Dictionary<string, object>
                {
                    ["id"] = reader["id"] != DBNull.Value ? Convert.ToInt32(reader["id"]) : 0,
                    ["opcItemId"] = reader["opc_item_id"]?.ToString() ?? "",
                    ["tagName"] = reader["tag_name"]?.ToString() ?? "",
                    ["description"] = reader["description"]?.ToString() ?? "",
                    ["dataType"] = reader["data_type"]?.ToString() ?? "VT_R4",
                    ["driverType"] = driverType,
                    ["driverName"] = reader["driver_name"]?.ToString() ?? "",
                    ["connectionName"] = reader["instance_name"]?.ToString() ?? "",
                    ["connectionId"] = reader["connection_id"] != DBNull.Value ? Convert.ToInt32(reader["connection_id"]) : 0,
                    ["host"] = reader["host"]?.ToString() ?? "",
                    ["port"] = reader["port"] != DBNull.Value ? Convert.ToInt32(reader["port"]) : 0,
                    ["pollInterval"] = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 1000,
                    ["pollIntervalMs"] = reader["poll_interval"] != DBNull.Value ? Convert.ToInt32(reader["poll_interval"]) : 1000,
                    ["isSimulated"] = reader["is_simulated"] != DBNull.Value && Convert.ToInt32(reader["is_simulated"]) == 1
                };

                // Modbus rows add register layout, scaling and access rights; typeSpecific and
                // byteOrder read as empty strings when NULL.
                if (driverType == "ModbusTcp" || driverType == "Modbus")
                {
                    tag["connectionId"] = reader["connection_id"] != DBNull.Value ? Convert.ToInt32(reader["connection_id"]) : 0;
                    tag["registerType"] = reader["register_type"]?.ToString() ?? "";
                    tag["address"] = reader["address"] != DBNull.Value ? Convert.ToInt32(reader["address"]) : 0;
                    tag["slaveId"] = reader["slave_id"] != DBNull.Value ? Convert.ToInt32(reader["slave_id"]) : 1;
                    tag["scale"] = reader["scale"] != DBNull.Value ? Convert.ToDouble(reader["scale"]) : 1.0;
                    tag["offset"] = reader["offset"] != DBNull.Value ? Convert.ToDouble(reader["offset"]) : 0.0;
                    tag["pollIntervalMs"] = tag["pollInterval"];
                    tag["accessRights"] = ParseAccessRightsToInt(reader["access_rights"] != DBNull.Value ? reader["access_rights"].ToString() : null);
                    tag["typeSpecific"] = reader["type_specific"]?.ToString() ?? "";
                    tag["stringLength"] = reader["string_length"] != DBNull.Value ? Convert.ToInt32(reader["string_length"]) : 0;
                    tag["byteOrder"] = reader["byte_order"] != DBNull.Value ? (reader["byte_order"]?.ToString() ?? "") : "";
                    tag["registerCount"] = reader["register_count"] != DBNull.Value ? Convert.ToInt32(reader["register_count"]) : 0;
                    modbusTags.Add(tag);
                }
                else if (driverType == "Http" || driverType == "HTTP")
                {
                    // Http rows add URL, JSON path and method, with GET when the method is NULL.
                    tag["url"] = reader["url"]?.ToString() ?? "";
                    tag["jsonPath"] = reader["json_path"]?.ToString() ?? "";
                    tag["method"] = reader["http_method"]?.ToString() ?? "GET";
                    tag["scale"] = reader["scale"] != DBNull.Value ? Convert.ToDouble(reader["scale"]) : 1.0;
                    tag["offset"] = reader["offset"] != DBNull.Value ? Convert.ToDouble(reader["offset"]) : 0.0;
                    httpTags.Add(tag);
                }
                else if (driverType == "S7" || driverType == "Siemens" || driverType == "SiemensS7")
                {
                    tag["plcType"] = reader["plc_type"]?.ToString() ?? "S7-1200";
                    int dbNum = reader["db_number"] != DBNull.Value ? Convert.ToInt32(reader["db_number"]) : 0;
                    string area = reader["register_type"]?.ToString() ?? "";
                    // db_number falls back to the digits after DB in register_type: DB14.DBW38
                    // gives 14, and DB14 also gives 14 because text without a dot is parsed whole.
                    if (dbNum == 0 && area.Length > 2 && area.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
                    {
                        int dotIdx = area.IndexOf('.');
                        Int32.TryParse(dotIdx > 2 ? area.Substring(2, dotIdx - 2) : area.Substring(2), out dbNum);
                    }
                    tag["dbNumber"] = dbNum;
                    tag["rack"] = reader["rack"] != DBNull.Value ? Convert.ToInt32(reader["rack"]) : 0;
                    tag["slot"] = reader["slot"] != DBNull.Value ? Convert.ToInt32(reader["slot"]) : 0;
                    tag["startByte"] = reader["address"] != DBNull.Value ? Convert.ToInt32(reader["address"]) : 0;
                    // tiaAddress is register_type, or the tag description when register_type is
                    // empty.
                    tag["tiaAddress"] = string.IsNullOrWhiteSpace(area) ? reader["description"]?.ToString() ?? "" : area;
                    string typeSpecificVal = reader["type_specific"]?.ToString();
                    // bitNumber is -1 whenever type_specific is not an integer.
                    tag["bitNumber"] = Int32.TryParse(typeSpecificVal, out int bn) ? bn : -1;
                    tag["accessRights"] = ParseAccessRightsToInt(reader["access_rights"] != DBNull.Value ? reader["access_rights"].ToString() : null);
                    tag["scale"] = reader["scale"] != DBNull.Value ? Convert.ToDouble(reader["scale"]) : 1.0;
                    tag["scaleOffset"] = reader["offset"] != DBNull.Value ? Convert.ToDouble(reader["offset"]) : 0.0;
                    tag["stringLength"] = reader["string_length"] != DBNull.Value ? Convert.ToInt32(reader["string_length"]) : 0;
                    tag["initialValue"] = reader["initial_value"] == DBNull.Value ? (object)null : reader["initial_value"]?.ToString();
                    siemensTags.Add(tag);
                }
            }

            return new Dictionary<string, object>
            {
                ["httpTags"] = httpTags,
                ["modbusTags"] = modbusTags,
                ["siemensTags"] = siemensTags
            };
        }
    }
}
