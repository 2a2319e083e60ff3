#nullable disable
using System.Text.Json;

namespace DormeLor.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::DormeLor.Config;
    using Microsoft.Data.Sqlite;
    using DormeLor.Data.Sqlite;

    /// <summary>
    /// ConfigDatabase extension methods pro work s driver-specific konfiguracemi
    /// - GetTagsByConnection (vrací TagConfig pro driver)
    /// </summary>
    public static partial class ConfigDatabaseExtensions
    {
        /// <summary>
        /// Vrací aktivní tagy pro zadaný connection id jako List&lt;TagConfig&gt; (shared model).
        /// </summary>
        public static List<Config.TagConfig> GetTagsByConnection(
            this ConfigDatabase db, int connectionId)
        {
            var list = new List<Config.TagConfig>();

            using (var conn = new SQLiteConnection(db.ConnectionString))
            {
                conn.Open();

                // Detect optional columns so legacy schemas don't fail on missing ones
                var columns = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var checkCmd = new SQLiteCommand("PRAGMA table_info(Tags)", conn))
                using (var cr = checkCmd.ExecuteReader())
                    while (cr.Read()) columns.Add(cr["name"]?.ToString() ?? "");

                // Positions 0 to 10 are fixed by this list. The tag's own poll interval falls back
                // to 10000 ms rather than to the connection's, slave id to 1 and type_specific to
                // an empty string.
                var selectCols = new List<string> {
                    @"COALESCE(d.type_code,     '') || '.' ||
                      COALESCE(c.instance_name, '') || '.' ||
                      COALESCE(t.tag_name,      '') AS opc_item_id",
                    "t.register_type",
                    "t.address",
                    "t.scale",
                    "t.offset",
                    "t.data_type",
                    "t.url",
                    "t.json_path",
                    "COALESCE(c.slave_id, 1) AS slave_id",
                    "COALESCE(t.type_specific, '') AS type_specific",
                    "COALESCE(t.poll_interval, 10000) AS poll_interval"
                };
                // COALESCE makes byte_order ABCD when NULL, so the fallback below runs only for an
                // empty stored value or a schema without the column.
                if (columns.Contains("byte_order")) selectCols.Add("COALESCE(t.byte_order, 'ABCD') AS byte_order");

                using var cmd = new SQLiteCommand($@"
                    SELECT {string.Join(", ", selectCols)}
                    FROM   Tags t
                    JOIN   Connections c ON c.id = t.connection_id
                    JOIN   Drivers     d ON d.id = c.driver_id
                    WHERE  t.connection_id = @id
                      AND  t.active = 1
                ", conn);
                cmd.Parameters.AddWithValue("@id", connectionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string byteOrder = null;
                    if (columns.Contains("byte_order"))
                    {
                        // Column 11 = byte_order per the SQL above
                        int idx = 11;
                        if (!reader.IsDBNull(idx)) byteOrder = reader.GetString(idx);
                    }
                    if (string.IsNullOrEmpty(byteOrder))
                    {
                        // Fallback for older schemas: multi-register types kept the
                        // byte order in type_specific
                        string typeSpecific = reader.IsDBNull(9) ? "" : reader.GetString(9);
                        // The data type default VT_R4 is used only for the tests below, matching
                        // the default the TagConfig gets.
                        var dataType = reader.IsDBNull(5) ? "VT_R4" : reader.GetString(5);
                        if (!string.IsNullOrEmpty(typeSpecific))
                        {
                            // The substring tests are case-sensitive. "Float32" matches through
                            // "32", "FLOAT" catches upper-case float names, and the VT_ names of
                            // 32- and 64-bit types are listed.
                            if (dataType.Contains("32")
                                || dataType.Contains("64")
                                || dataType.Contains("INT32")
                                || dataType.Contains("UINT32")
                                || dataType.Contains("FLOAT")
                                || dataType.Contains("VT_R4")
                                || dataType.Contains("VT_I4")
                                || dataType.Contains("VT_UI4")
                                || dataType.Contains("VT_I8")
                                || dataType.Contains("VT_R8")
                                || dataType.Contains("VT_UI8"))
                            {
                                byteOrder = typeSpecific;
                            }
                        }
                    }
                    // The final default ABCD applies to any row still without an order, for
                    // example a 16-bit tag in a schema without byte_order.
                    if (string.IsNullOrEmpty(byteOrder)) byteOrder = "ABCD";

                    // Numeric columns are narrowed here: address to ushort, scale and offset to
                    // float, slave id to byte.
                    list.Add(new Config.TagConfig
                    {
                        OpcItemId     = reader.GetString(0),
                        RegisterType  = reader.IsDBNull(1)  ? "" : reader.GetString(1),
                        Address       = (ushort)(reader.IsDBNull(2)  ? 0 : reader.GetInt32(2)),
                        Scale         = (float)(reader.IsDBNull(3)  ? 1.0 : reader.GetDouble(3)),
                        Offset        = (float)(reader.IsDBNull(4)  ? 0.0 : reader.GetDouble(4)),
                        DataType      = reader.IsDBNull(5)  ? "VT_R4" : reader.GetString(5),
                        Url           = reader.IsDBNull(6)  ? "" : reader.GetString(6),
                        JsonPath      = reader.IsDBNull(7)  ? "" : reader.GetString(7),
                        SlaveId       = (byte)(reader.IsDBNull(8)  ? 1 : reader.GetInt32(8)),
                        TypeSpecific  = reader.IsDBNull(9)  ? "" : reader.GetString(9),
                        PollInterval  = reader.IsDBNull(10) ? 10000 : reader.GetInt32(10),
                        ByteOrder     = byteOrder
                    });
                }
            }

            return list;
        }

        // Tag columns are optional across schema versions — returning defaults
        // for missing ones avoids "no such column" SQL errors.
        private static int SafeGetInt(Microsoft.Data.Sqlite.SqliteDataReader reader, System.Collections.Generic.HashSet<string> columns, string columnName, int defaultValue)
        {
            // An absent column gives the default without touching the reader; a NULL, or a value
            // Convert.ToInt32 rejects, gives it as well.
            if (!columns.Contains(columnName)) return defaultValue;
            try
            {
                var value = reader[columnName];
                return value != System.DBNull.Value ? Convert.ToInt32(value) : defaultValue;
            }
            catch { return defaultValue; }
        }

        private static string SafeGetString(Microsoft.Data.Sqlite.SqliteDataReader reader, System.Collections.Generic.HashSet<string> columns, string columnName, string defaultValue)
        {
            // A stored empty string is returned as empty, not as the default, which is how
            // GetModbusTags tells it apart from NULL.
            if (!columns.Contains(columnName)) return defaultValue;
            try
            {
                var value = reader[columnName];
                return value != System.DBNull.Value ? value?.ToString() : defaultValue;
            }
            catch { return defaultValue; }
        }

        private static bool SafeGetBool(Microsoft.Data.Sqlite.SqliteDataReader reader, System.Collections.Generic.HashSet<string> columns, string columnName)
        {
            // Only a stored 1 reads as true; 2, NULL or an absent column give false.
            if (!columns.Contains(columnName)) return false;
            try
            {
                var value = reader[columnName];
                return value != System.DBNull.Value && Convert.ToInt32(value) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Convert access_rights text to integer access rights.
        /// 1 = Read Only, 3 = Read/Write.
        /// </summary>
        private static int ParseAccessRightsToInt(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 1; // Default to Read Only

            // Matching is trimmed and case-insensitive, so rw with surrounding spaces gives 3, and
            // WO also maps to read/write.
            switch (value.Trim().ToUpperInvariant())
            {
                case "WO":
                case "RW":
                    return 3; // Read/Write
                default:
                    return 1; // Read Only (default)
            }
        }
    }
}
