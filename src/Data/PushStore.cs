/*
 * Keeps push notification settings as push.-prefixed text rows in SystemSettings and keeps a
 * PushDevices table of device tokens, each tied to a user id. Every public method is an extension
 * on ConfigDatabase that opens its own connection through Open and disposes it afterwards, so
 * calls share no connection or state and can run in any order. SavePushSettings writes booleans as
 * "true"/"false" and the level as "1" or "2", and LoadPushSettings parses them back, using
 * defaults for missing keys. Device rows are upserted per token, touched on use, deleted by token,
 * id, user or age, and listed with user and role data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DormeLor.Config;
using DormeLor.Data.Sqlite;

namespace DormeLor.Data;

/// <summary>
/// Push-Benachrichtigungen (APNs). Konfiguration liegt in der
/// Tabelle SystemSettings (Präfix push.), die PushDevices-Registry in der Nutzerdatenbank.
/// </summary>
public static class PushStore
{
    /// <summary>
    /// Used when the bundle id setting is missing or blank, both when loading and when saving.
    /// </summary>
    public const string DefaultBundleId = "com.brirevan.industry.visu";
    public const int StaleDays = 90;

    public sealed class Settings
    {
        public bool Enabled;
        public string TeamId = "";
        public string KeyId = "";
        public string BundleId = DefaultBundleId;
        /// <summary>
        /// Passed through unchanged to and from push.apns.key; KeyLoaded is true only when this is
        /// non-empty.
        /// </summary>
        public string KeyEnc = "";
        /// <summary>
        /// Load and save both clamp this to 1 or 2: any value of 2 or more becomes 2, and anything
        /// lower, including 0 or a negative number, becomes 1.
        /// </summary>
        public int MinLevel = 1;
        public bool OnAck, OnClear, HideDetails;
        public bool KeyLoaded => !string.IsNullOrEmpty(KeyEnc);
    }

    public sealed class Device
    {
        public long Id;
        public string Token;
        /// <summary>
        /// At most the first 8 characters, so a 5-character token is returned whole, and a null or
        /// empty token gives "".
        /// </summary>
        public string TokenPrefix => string.IsNullOrEmpty(Token) ? "" : Token.Substring(0, Math.Min(8, Token.Length));
        public string Environment, BundleId, Server, Language, AppVersion;
        public int UserId;
        public string Username;
        public string RoleName;
        public bool UserActive;
        public string RegisteredAt, LastUsedAt;
    }

    /// <summary>
    /// Each call runs CREATE TABLE IF NOT EXISTS, so PushDevices exists before any query, and the
    /// caller must dispose the connection it gets back. The UNIQUE constraint on token is what
    /// RegisterPushDevice's ON CONFLICT(token) clause relies on.
    /// </summary>
    private static SQLiteConnection Open(ConfigDatabase db)
    {
        var c = new SQLiteConnection(db.ConnectionString);
        c.Open();
        using (var cmd = new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS PushDevices (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    token         TEXT NOT NULL UNIQUE,
                    user_id       INTEGER NOT NULL,
                    platform      TEXT NOT NULL DEFAULT 'ios',
                    environment   TEXT NOT NULL,
                    bundle_id     TEXT,
                    server        TEXT,
                    language      TEXT,
                    app_version   TEXT,
                    registered_at TEXT DEFAULT (datetime('now')),
                    last_used_at  TEXT DEFAULT (datetime('now'))
                )", c))
            cmd.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Falls back to def only when the row is missing or its value is NULL, so a stored empty
    /// string comes back as "" rather than def.
    /// </summary>
    private static string Get(SQLiteConnection c, string key, string def)
    {
        using var cmd = new SQLiteCommand("SELECT setting_value FROM SystemSettings WHERE setting_key = @k LIMIT 1", c);
        cmd.Parameters.AddWithValue("@k", key);
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? def : v.ToString()!;
    }

    private static void Set(SQLiteConnection c, string key, string value)
    {
        // Upsert by setting_key; category 'push' is set only on insert, and an update changes just
        // the value and timestamp.
        using var cmd = new SQLiteCommand(@"INSERT INTO SystemSettings (setting_key, setting_value, category, updated_at)
                VALUES (@k, @v, 'push', datetime('now'))
                ON CONFLICT(setting_key) DO UPDATE SET setting_value = excluded.setting_value, updated_at = datetime('now')", c);
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", (object?)value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// True only for "1" or a case-insensitive "true" after trimming; null, "0", "yes" and
    /// everything else give false.
    /// </summary>
    private static bool B(string s)
    {
        s = (s ?? "").Trim();
        return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static Settings LoadPushSettings(this ConfigDatabase db)
    {
        using var c = Open(db);
        var s = new Settings
        {
            Enabled = B(Get(c, "push.enabled", "false")),
            TeamId = Get(c, "push.apns.teamId", "") ?? "",
            KeyId = Get(c, "push.apns.keyId", "") ?? "",
            BundleId = Get(c, "push.apns.bundleId", DefaultBundleId) ?? DefaultBundleId,
            KeyEnc = Get(c, "push.apns.key", "") ?? "",
            OnAck = B(Get(c, "push.onAck", "false")),
            OnClear = B(Get(c, "push.onClear", "false")),
            HideDetails = B(Get(c, "push.hideDetails", "false")),
        };
        // If parsing fails, MinLevel keeps its default of 1; "5" becomes 2 and "0" becomes 1.
        if (int.TryParse(Get(c, "push.minLevel", "1"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ml))
            s.MinLevel = ml >= 2 ? 2 : 1;
        // Needed because Get returns a stored blank value as-is instead of the default.
        if (string.IsNullOrWhiteSpace(s.BundleId)) s.BundleId = DefaultBundleId;
        return s;
    }

    public static void SavePushSettings(this ConfigDatabase db, Settings s)
    {
        using var c = Open(db);
        // Commit runs only after all nine Set calls succeed; if one throws, the transaction is
        // disposed without being committed.
        using var tx = c.BeginTransaction();
        Set(c, "push.enabled", s.Enabled ? "true" : "false");
        Set(c, "push.apns.teamId", (s.TeamId ?? "").Trim());
        Set(c, "push.apns.keyId", (s.KeyId ?? "").Trim());
        Set(c, "push.apns.bundleId", string.IsNullOrWhiteSpace(s.BundleId) ? DefaultBundleId : s.BundleId.Trim());
        // Unlike the team and key ids, the key is stored untrimmed.
        Set(c, "push.apns.key", s.KeyEnc ?? "");
        Set(c, "push.minLevel", (s.MinLevel >= 2 ? 2 : 1).ToString(CultureInfo.InvariantCulture));
        Set(c, "push.onAck", s.OnAck ? "true" : "false");
        Set(c, "push.onClear", s.OnClear ? "true" : "false");
        Set(c, "push.hideDetails", s.HideDetails ? "true" : "false");
        tx.Commit();
    }

    /// <summary>Push-Token registrieren/aktualisieren (Upsert je Token).</summary>
    public static void RegisterPushDevice(this ConfigDatabase db, int userId, string token,
        string environment, string bundleId, string server, string language, string appVersion)
    {
        using var c = Open(db);
        // A token already present is reassigned to the given user and gets a fresh registered_at,
        // which also resets its age for PurgeStalePushDevices. The platform is set to 'ios' only
        // on insert.
        using var cmd = new SQLiteCommand(@"INSERT INTO PushDevices (token, user_id, platform, environment, bundle_id, server, language, app_version, registered_at, last_used_at)
                VALUES (@t, @u, 'ios', @e, @b, @s, @l, @v, datetime('now'), datetime('now'))
                ON CONFLICT(token) DO UPDATE SET user_id = @u, environment = @e, bundle_id = @b, server = @s, language = @l,
                    app_version = @v, registered_at = datetime('now'), last_used_at = datetime('now')", c);
        cmd.Parameters.AddWithValue("@t", token);
        cmd.Parameters.AddWithValue("@u", userId);
        cmd.Parameters.AddWithValue("@e", environment);
        // Missing optional fields are stored as SQL NULL.
        cmd.Parameters.AddWithValue("@b", (object?)bundleId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@s", (object?)server ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@l", (object?)language ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@v", (object?)appVersion ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Abmelden: Token loeschen (userId>0 prueft zusaetzlich den Eigentuemer).</summary>
    public static bool DeletePushToken(this ConfigDatabase db, string token, int userId = 0)
    {
        using var c = Open(db);
        // With userId 0 or below the token is deleted whatever its owner; with a positive userId,
        // only the owner's row matches. A null token is matched as "".
        using var cmd = new SQLiteCommand("DELETE FROM PushDevices WHERE token = @t" + (userId > 0 ? " AND user_id = @u" : ""), c);
        cmd.Parameters.AddWithValue("@t", token ?? "");
        if (userId > 0) cmd.Parameters.AddWithValue("@u", userId);
        // True when at least one row was removed.
        return cmd.ExecuteNonQuery() > 0;
    }

    public static bool DeletePushDevice(this ConfigDatabase db, long id)
    {
        using var c = Open(db);
        using var cmd = new SQLiteCommand("DELETE FROM PushDevices WHERE id = @id", c);
        cmd.Parameters.AddWithValue("@id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    public static int DeletePushDevicesOfUser(this ConfigDatabase db, int userId)
    {
        using var c = Open(db);
        using var cmd = new SQLiteCommand("DELETE FROM PushDevices WHERE user_id = @u", c);
        cmd.Parameters.AddWithValue("@u", userId);
        // Number of rows removed, or 0 if the user had none.
        return cmd.ExecuteNonQuery();
    }

    public static int PurgeStalePushDevices(this ConfigDatabase db, int days)
    {
        using var c = Open(db);
        // Age is measured from registered_at, not last_used_at, so TouchPushDevice does not
        // protect a device from this purge, but re-registering does. The text comparison works
        // because datetime() yields sortable YYYY-MM-DD HH:MM:SS strings.
        using var cmd = new SQLiteCommand("DELETE FROM PushDevices WHERE registered_at < datetime('now', @d)", c);
        // Days are clamped to at least 1, so 0 becomes "-1 days" and 30 becomes "-30 days".
        cmd.Parameters.AddWithValue("@d", "-" + Math.Max(1, days).ToString(CultureInfo.InvariantCulture) + " days");
        return cmd.ExecuteNonQuery();
    }

    public static void TouchPushDevice(this ConfigDatabase db, string token)
    {
        using var c = Open(db);
        // Does nothing if the token is unknown.
        using var cmd = new SQLiteCommand("UPDATE PushDevices SET last_used_at = datetime('now') WHERE token = @t", c);
        cmd.Parameters.AddWithValue("@t", token ?? "");
        cmd.ExecuteNonQuery();
    }

    public static List<Device> GetPushDevices(this ConfigDatabase db)
    {
        var list = new List<Device>();
        using var c = Open(db);
        // The LEFT JOINs keep devices whose user or role row is missing; such rows get an empty
        // username and are not active. A user counts as active only if the row exists, is active,
        // is not locked and has no deleted_at. The list is sorted by username, then newest
        // registration first.
        using var cmd = new SQLiteCommand(@"SELECT p.id, p.token, p.environment, p.bundle_id, p.server, p.language, p.app_version,
                       p.registered_at, p.last_used_at, p.user_id, u.username, r.role_name,
                       CASE WHEN u.id IS NOT NULL AND u.active = 1 AND u.locked = 0 AND u.deleted_at IS NULL THEN 1 ELSE 0 END
                FROM PushDevices p
                LEFT JOIN Users u ON u.id = p.user_id
                LEFT JOIN Roles r ON r.id = u.role_id
                ORDER BY u.username, p.registered_at DESC", c);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Device
            {
                Id = Convert.ToInt64(r.GetValue(0)),
                Token = S(r, 1), Environment = S(r, 2), BundleId = S(r, 3), Server = S(r, 4),
                Language = S(r, 5), AppVersion = S(r, 6), RegisteredAt = S(r, 7), LastUsedAt = S(r, 8),
                UserId = r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9)),
                Username = S(r, 10), RoleName = S(r, 11),
                UserActive = !r.IsDBNull(12) && Convert.ToInt32(r.GetValue(12)) == 1,
            });
        }
        return list;
    }

    /// <summary>
    /// Turns NULL into "", so string fields read from the database are never null.
    /// </summary>
    private static string S(System.Data.IDataRecord r, int i) => r.IsDBNull(i) ? "" : r.GetValue(i).ToString()!;
}
