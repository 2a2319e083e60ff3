/*
 * Manages user accounts and the role catalogue stored in the Users and Roles tables. Passwords are
 * kept as salted PBKDF2-SHA256 strings made by HashPassword and checked by VerifyPassword, and
 * each user also holds a random API key that GetUserByApiKey maps back to the account. Every query
 * goes through the Execute, Scalar and Row helpers. Each of these opens and closes its own
 * connection, so no two calls share a transaction. Methods that change users return null on
 * success or a message for the user. Role edits end with ReloadRoleDefs so that RolePermissions
 * reflects the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using DormeLor.Data.Sqlite;

namespace DormeLor.Config
{
    /// <summary>Uživatelé (hesla PBKDF2, API klíče, nečinnost) a katalog rolí.</summary>
    public partial class ConfigDatabase
    {
        /// <summary>Výchozí heslo: první účet „admin“ a reset hesla bez zadání (vždy s povinnou změnou).</summary>
        public const string DefaultPassword = "industry";
        /// <summary>
        /// Applies to passwords chosen by users and admins; when no password is given, the default
        /// one is used and is not checked against this.
        /// </summary>
        public const int MinPasswordLength = 8;
        /// <summary>
        /// Used only for new hashes; VerifyPassword reads the count stored in each hash, so
        /// changing this value leaves existing hashes verifiable.
        /// </summary>
        private const int Pbkdf2Iterations = 100000;
        private const string NoUser = "Uživatel neexistuje.";

        // ── Hesla a API klíče ───────────────────────────────────────

        /// <summary>Solený PBKDF2-SHA256: „pbkdf2$iterace$sůl$hash“ (Base64).</summary>
        private static string HashPassword(string password)
        {
            // Example output: pbkdf2$100000$, then 24 Base64 characters of salt, then $ and 44
            // Base64 characters for the 32-byte hash; a null password is hashed as an empty
            // string.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
            return "pbkdf2$" + Pbkdf2Iterations.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        private static bool VerifyPassword(string password, string stored)
        {
            string[] p = (stored ?? "").Split('$');
            // Null or any stored value without exactly four $-separated parts, the pbkdf2 prefix
            // and a numeric count is rejected.
            if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int iter)) return false;
            try
            {
                byte[] salt = Convert.FromBase64String(p[2]), expected = Convert.FromBase64String(p[3]);
                // The derived length follows the stored hash, and FixedTimeEquals compares the
                // bytes in a time that does not depend on where they first differ.
                byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iter, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException) { return false; }
        }

        /// <summary>API klíč je nosný token – ukládá se čitelně, protože ho vrací přihlášení.</summary>
        private static string NewApiKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        /// <summary>
        /// Keeps idle timeouts between 1 and 1440 minutes: 0 becomes 1, 2000 becomes 1440, and 30
        /// stays 30.
        /// </summary>
        public static int ClampIdle(int minutes) => Math.Max(1, Math.Min(1440, minutes));

        /// <summary>
        /// SQL fragment that needs the table alias u, so any query appending it must name Users as
        /// u, as CheckUserPassword and ChangeOwnPassword do.
        /// </summary>
        private const string ActiveUser = "u.active = 1 AND u.locked = 0 AND u.deleted_at IS NULL";

        /// <summary>
        /// Runs a non-query on its own connection and returns the affected row count, which callers
        /// test against zero to detect a missing user.
        /// </summary>
        private int Execute(string sql, params (string Name, object Value)[] args)
        {
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // Arguments are bound by name, so each tuple name must match a placeholder in the
                // SQL text.
                foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, Db(a.Value));
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row; callers test for both null and DBNull.Value,
        /// as RoleIdByName does.
        /// </summary>
        private object Scalar(string sql, params (string Name, object Value)[] args)
        {
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, Db(a.Value));
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Jeden řádek jako pole hodnot (null = nenalezen).</summary>
        private object[] Row(string sql, params (string Name, object Value)[] args)
        {
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, Db(a.Value));
                using (var r = cmd.ExecuteReader())
                {
                    // Only the first row is read, and any further rows are ignored.
                    if (!r.Read()) return null;
                    var v = new object[r.FieldCount];
                    r.GetValues(v);
                    return v;
                }
            }
        }

        private int? RoleIdByName(string roleName)
        {
            // The match is trimmed and case-insensitive, so " Viewer " and "viewer" resolve to the
            // same role.
            object v = Scalar("SELECT id FROM Roles WHERE role_name = @n COLLATE NOCASE", ("@n", (roleName ?? "").Trim()));
            return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }

        // ── Přihlášení ──────────────────────────────────────────────

        public bool ValidateUser(string username, string password, out string apiKey, out string fullName, out string roleName)
        {
            // All outputs stay null whenever the method returns false.
            apiKey = fullName = roleName = null;
            var row = Row(@"SELECT u.id, u.password_hash, u.api_key, u.full_name, r.role_name FROM Users u
                LEFT JOIN Roles r ON r.id = u.role_id WHERE u.username = @u COLLATE NOCASE AND " + ActiveUser,
                ("@u", (username ?? "").Trim()));
            // An unknown, inactive, locked or deleted account gives the same false result as a
            // wrong password.
            if (row == null || !VerifyPassword(password, Str(row[1]))) return false;
            apiKey = Str(row[2]); fullName = Str(row[3]) ?? ""; roleName = Str(row[4]) ?? "";
            // last_login is written only after a successful check.
            Execute("UPDATE Users SET last_login = datetime('now') WHERE id = @id", ("@id", row[0]));
            return true;
        }

        public bool CheckUserPassword(int userId, string password, out string username, out string fullName)
        {
            username = fullName = null;
            var row = Row("SELECT username, full_name, password_hash FROM Users u WHERE id = @id AND " + ActiveUser, ("@id", userId));
            if (row == null || !VerifyPassword(password, Str(row[2]))) return false;
            username = Str(row[0]); fullName = Str(row[1]) ?? "";
            return true;
        }

        public bool GetUserByApiKey(string apiKey, out int userId, out string username, out string roleName)
        {
            userId = 0; username = roleName = null;
            if (string.IsNullOrWhiteSpace(apiKey)) return false;
            // Unlike usernames, the key is compared exactly after trimming, without NOCASE.
            var row = Row(@"SELECT u.id, u.username, r.role_name FROM Users u LEFT JOIN Roles r ON r.id = u.role_id
                WHERE u.api_key = @k AND " + ActiveUser, ("@k", apiKey.Trim()));
            if (row == null) return false;
            userId = Int(row[0]); username = Str(row[1]); roleName = Str(row[2]) ?? "";
            return true;
        }

        public int? GetUserIdByUsername(string username)
        {
            // There is no active or deleted filter here, so retired users are still found and
            // CreateUser refuses their names.
            object v = Scalar("SELECT id FROM Users WHERE username = @u COLLATE NOCASE", ("@u", (username ?? "").Trim()));
            return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }

        public string GetUsernameById(int id) => Str(Scalar("SELECT username FROM Users WHERE id = @id", ("@id", id)));

        public bool MustChangePassword(int userId) => Int(Scalar("SELECT must_change_password FROM Users WHERE id = @id", ("@id", userId))) == 1;

        /// <summary>Správa serveru: role Administrator a zapnuté „Spravovat server“.</summary>
        public bool CanManageServer(int userId, string roleName) =>
            RolePermissions.Normalize(roleName) == RolePermissions.Administrator
            && Int(Scalar("SELECT manage_server FROM Users WHERE id = @id", ("@id", userId))) == 1;

        public void GetUserIdleLogout(int userId, out bool idleLogout, out int idleMinutes)
        {
            // These defaults are returned when no user has this id.
            idleLogout = false; idleMinutes = 15;
            var row = Row("SELECT idle_logout, idle_minutes FROM Users WHERE id = @id", ("@id", userId));
            if (row == null) return;
            idleLogout = Int(row[0]) == 1;
            // Stored minutes are clamped on the way out as well, so out-of-range stored values
            // still read within 1 to 1440.
            idleMinutes = ClampIdle(Int(row[1], 15));
        }

        /// <summary>
        /// Returns null when a row was updated and NoUser otherwise; deleted users are not excluded
        /// here.
        /// </summary>
        public string SetUserIdleLogout(int userId, bool idleLogout, int idleMinutes) =>
            Execute("UPDATE Users SET idle_logout = @l, idle_minutes = @m, updated_at = datetime('now') WHERE id = @id",
                ("@l", idleLogout ? 1 : 0), ("@m", ClampIdle(idleMinutes)), ("@id", userId)) > 0 ? null : NoUser;

        // ── Hesla ───────────────────────────────────────────────────

        /// <summary>Změna vlastního hesla; zruší povinnou změnu a vydá nový API klíč.</summary>
        public string ChangeOwnPassword(int userId, string oldPwd, string newPwd, out string newApiKey)
        {
            newApiKey = null;
            var row = Row("SELECT password_hash FROM Users u WHERE id = @id AND " + ActiveUser, ("@id", userId));
            // Checks run in this order: the account exists and is active, the old password
            // matches, the new one is long enough, and then it differs from the old one.
            if (row == null) return NoUser;
            if (!VerifyPassword(oldPwd, Str(row[0]))) return "Původní heslo není správné.";
            if ((newPwd ?? "").Length < MinPasswordLength) return "Nové heslo musí mít alespoň " + MinPasswordLength + " znaků.";
            // Ordinal string comparison, so changing only the letter case counts as a different
            // password.
            if (newPwd == oldPwd) return "Nové heslo se musí lišit od původního.";
            // A fresh API key replaces the stored one, and GetUserByApiKey matches only the stored
            // key, so the previous key stops working.
            string key = NewApiKey();
            Execute(@"UPDATE Users SET password_hash = @h, api_key = @k, must_change_password = 0, updated_at = datetime('now') WHERE id = @id",
                ("@h", HashPassword(newPwd)), ("@k", key), ("@id", userId));
            newApiKey = key;
            return null;
        }

        /// <summary>Správce nastaví dočasné heslo (prázdné = výchozí); uživatel si ho musí změnit.</summary>
        public string AdminSetPassword(int userId, string newPwd)
        {
            // An empty password skips the length check and falls back to DefaultPassword.
            if (!string.IsNullOrEmpty(newPwd) && newPwd.Length < MinPasswordLength)
                return "Heslo musí mít alespoň " + MinPasswordLength + " znaků.";
            string pwd = string.IsNullOrEmpty(newPwd) ? DefaultPassword : newPwd;
            // must_change_password is set and the API key is left unchanged; inactive or locked
            // accounts are updated too, deleted ones are not.
            return Execute(@"UPDATE Users SET password_hash = @h, must_change_password = 1, updated_at = datetime('now')
                WHERE id = @id AND deleted_at IS NULL", ("@h", HashPassword(pwd)), ("@id", userId)) > 0 ? null : NoUser;
        }

        // ── Správa uživatelů ────────────────────────────────────────

        public string CreateUser(string username, string fullName, string email, string roleName, string password, out int newUserId, bool manageServer)
        {
            newUserId = 0;
            username = (username ?? "").Trim();
            // Validation order: a non-empty name, an unused name (retired users included), a known
            // role, then password length.
            if (username.Length == 0) return "Zadejte uživatelské jméno.";
            if (GetUserIdByUsername(username).HasValue) return "Uživatel „" + username + "“ už existuje.";
            int? roleId = RoleIdByName(roleName);
            if (!roleId.HasValue) return "Neznámá role „" + roleName + "“.";
            if (!string.IsNullOrEmpty(password) && password.Length < MinPasswordLength)
                return "Heslo musí mít alespoň " + MinPasswordLength + " znaků.";
            // The insert and last_insert_rowid run in one command on one connection, so the
            // returned id belongs to this insert; every new account starts active, unlocked and
            // required to change its password.
            object id = Scalar(@"INSERT INTO Users (username, full_name, email, password_hash, api_key, role_id, active, locked,
                    must_change_password, manage_server) VALUES (@u, @f, @e, @h, @k, @r, 1, 0, 1, @m); SELECT last_insert_rowid();",
                ("@u", username), ("@f", fullName ?? ""), ("@e", email ?? ""),
                ("@h", HashPassword(string.IsNullOrEmpty(password) ? DefaultPassword : password)),
                ("@k", NewApiKey()), ("@r", roleId.Value), ("@m", manageServer ? 1 : 0));
            newUserId = Convert.ToInt32(id);
            return null;
        }

        /// <summary>manageServer null = beze změny.</summary>
        public string UpdateUser(int id, string fullName, string email, string roleName, bool active, bool locked, bool? manageServer)
        {
            int? roleId = RoleIdByName(roleName);
            // With an unknown role, the method checks first whether the user exists, so a missing
            // user still gets the NoUser message.
            if (!roleId.HasValue) return Row("SELECT id FROM Users WHERE id = @id AND deleted_at IS NULL", ("@id", id)) == null
                ? NoUser : "Neznámá role „" + roleName + "“.";
            // COALESCE keeps the stored manage_server value when @m is bound as null.
            return Execute(@"UPDATE Users SET full_name = @f, email = @e, role_id = @r, active = @a, locked = @l,
                    manage_server = COALESCE(@m, manage_server), updated_at = datetime('now') WHERE id = @id AND deleted_at IS NULL",
                ("@f", fullName ?? ""), ("@e", email ?? ""), ("@r", roleId.Value), ("@a", active ? 1 : 0), ("@l", locked ? 1 : 0),
                ("@m", manageServer.HasValue ? (object)(manageServer.Value ? 1 : 0) : null), ("@id", id)) > 0 ? null : NoUser;
        }

        /// <summary>
        /// Uživatel se záznamy v auditu se nesmaže, jen vyřadí (neaktivní, bez API klíče, deleted_at),
        /// aby audit dál ukazoval jeho jméno; ostatní se smažou.
        /// </summary>
        public string DeleteUser(int id, out bool retired)
        {
            retired = false;
            if (Row("SELECT id FROM Users WHERE id = @id", ("@id", id)) == null) return NoUser;
            // Any audit entry that references the id decides between retiring the user and
            // deleting the row.
            retired = Int(Scalar("SELECT COUNT(*) FROM AuditTrail WHERE user_id = @id", ("@id", id))) > 0;
            if (retired)
                Execute(@"UPDATE Users SET active = 0, api_key = NULL, deleted_at = COALESCE(deleted_at, datetime('now')),
                    updated_at = datetime('now') WHERE id = @id", ("@id", id));
            else
                Execute("DELETE FROM Users WHERE id = @id", ("@id", id));
            return null;
        }

        /// <summary>Uživatelé bez vyřazených; měnitelné slovníky (volající doplňuje gmpApprover).</summary>
        public List<Dictionary<string, object>> GetUsers()
        {
            // Sorted by username, with idleMinutes clamped the same way as in GetUserIdleLogout.
            var list = new List<Dictionary<string, object>>();
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(@"SELECT u.id, u.username, u.full_name, u.email, r.role_name, u.active, u.locked,
                       u.manage_server, u.must_change_password, u.idle_logout, u.idle_minutes, u.last_login, u.created_at
                FROM Users u LEFT JOIN Roles r ON r.id = u.role_id WHERE u.deleted_at IS NULL ORDER BY u.username", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new Dictionary<string, object>
                    {
                        ["id"] = Int(r[0]), ["username"] = Str(r[1]) ?? "", ["fullName"] = Str(r[2]) ?? "", ["email"] = Str(r[3]) ?? "",
                        ["roleName"] = Str(r[4]) ?? "", ["active"] = Int(r[5]) == 1, ["locked"] = Int(r[6]) == 1,
                        ["manageServer"] = Int(r[7]) == 1, ["mustChangePassword"] = Int(r[8]) == 1, ["idleLogout"] = Int(r[9]) == 1,
                        ["idleMinutes"] = ClampIdle(Int(r[10], 15)), ["lastLogin"] = Str(r[11]) ?? "", ["createdAt"] = Str(r[12]) ?? ""
                    });
            return list;
        }

        // ── Role ────────────────────────────────────────────────────

        private static string[] SplitList(string s) =>
            s == null ? null : s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

        /// <summary>
        /// Built-in roles come first, then the others by id. A NULL permissions column stays null,
        /// and GetRoles replaces it with the default set. Block numbers that fail to parse or are
        /// negative are dropped, so "3,x,-2,5" gives {3, 5}.
        /// </summary>
        private List<RolePermissions.RoleDef> LoadRoleDefs()
        {
            var list = new List<RolePermissions.RoleDef>();
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand("SELECT id, role_name, description, permissions, builtin, all_blocks, blocks FROM Roles ORDER BY builtin DESC, id", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new RolePermissions.RoleDef
                    {
                        Id = Int(r[0]), Name = Str(r[1]), Description = Str(r[2]) ?? "", Permissions = SplitList(Str(r[3])),
                        Builtin = Int(r[4]) == 1, AllBlocks = Int(r[5], 1) == 1,
                        Blocks = new HashSet<int>((SplitList(Str(r[6])) ?? new string[0])
                            .Select(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) ? b : -1).Where(b => b >= 0))
                    });
            return list;
        }

        /// <summary>Načte katalog rolí z DB do <see cref="RolePermissions"/>.</summary>
        public void ReloadRoleDefs() => RolePermissions.Load(LoadRoleDefs());

        /// <summary>
        /// Administrator always reports its default permissions whatever is stored, and blocks are
        /// returned sorted.
        /// </summary>
        public List<Dictionary<string, object>> GetRoles()
        {
            var list = new List<Dictionary<string, object>>();
            foreach (var d in LoadRoleDefs())
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = d.Id, ["name"] = d.Name, ["description"] = d.Description, ["builtin"] = d.Builtin,
                    ["permissions"] = d.Name == RolePermissions.Administrator || d.Permissions == null ? RolePermissions.DefaultOf(d.Name) : d.Permissions,
                    ["allBlocks"] = d.AllBlocks, ["blocks"] = d.Blocks.OrderBy(b => b).ToList()
                });
            return list;
        }

        public string RoleNameById(int id) => Str(Scalar("SELECT role_name FROM Roles WHERE id = @id", ("@id", id)));

        /// <summary>
        /// id 0 = nová role. permissions null = výchozí sada (u vestavěné role obnova výchozích).
        /// Vrací id role, nebo -1 s chybou v <paramref name="err"/>.
        /// </summary>
        public int SaveRole(int id, string name, string description, string[] permissions, bool allBlocks, List<int> blocks, out string err)
        {
            err = null;
            name = (name ?? "").Trim();
            // Null permissions are stored as NULL, which means the default set once loaded; an
            // empty array stores an empty string, which loads as no permissions.
            string perms = permissions == null ? null : string.Join(",", permissions);
            // Example: blocks [3, 7] become "3,7", and null gives an empty string.
            string blockList = string.Join(",", (blocks ?? new List<int>()).Select(b => b.ToString(CultureInfo.InvariantCulture)));
            int? sameName = name.Length > 0 ? RoleIdByName(name) : null;
            if (id <= 0)
            {
                if (name.Length == 0) { err = "Zadejte název role."; return -1; }
                // A new role may not reuse a stored role name or any name that RolePermissions
                // treats as built-in.
                if (sameName.HasValue || RolePermissions.IsBuiltin(name)) { err = "Role „" + name + "“ už existuje."; return -1; }
                id = Convert.ToInt32(Scalar(@"INSERT INTO Roles (role_name, description, permissions, builtin, all_blocks, blocks)
                    VALUES (@n, @d, @p, 0, @a, @b); SELECT last_insert_rowid();",
                    ("@n", name), ("@d", description ?? ""), ("@p", perms), ("@a", allBlocks ? 1 : 0), ("@b", blockList)));
            }
            else
            {
                var row = Row("SELECT role_name, builtin FROM Roles WHERE id = @id", ("@id", id));
                if (row == null) { err = "Role neexistuje."; return -1; }
                bool builtin = Int(row[1]) == 1;
                // Built-in roles always keep their stored name, and an empty name keeps the
                // current one.
                if (name.Length == 0 || builtin) name = Str(row[0]);
                // Checked against the final name, so the Administrator role is rejected whatever
                // name is sent.
                if (string.Equals(name, RolePermissions.Administrator, StringComparison.OrdinalIgnoreCase))
                { err = "Roli Administrator nelze upravit."; return -1; }
                if (sameName.HasValue && sameName.Value != id) { err = "Role „" + name + "“ už existuje."; return -1; }
                Execute(@"UPDATE Roles SET role_name = @n, description = @d, permissions = @p, all_blocks = @a, blocks = @b,
                    updated_at = datetime('now') WHERE id = @id",
                    ("@n", name), ("@d", description ?? ""), ("@p", perms), ("@a", allBlocks ? 1 : 0), ("@b", blockList), ("@id", id));
            }
            // Reloads the catalogue so RolePermissions matches the table after both an insert and
            // an update.
            ReloadRoleDefs();
            return id;
        }

        /// <summary>Smaže vlastní roli, kterou nemá žádný (nevyřazený) uživatel.</summary>
        public bool DeleteRole(int id, out string err)
        {
            err = null;
            var row = Row("SELECT builtin FROM Roles WHERE id = @id", ("@id", id));
            if (row == null) { err = "Role neexistuje."; return false; }
            if (Int(row[0]) == 1) { err = "Vestavěnou roli nelze smazat."; return false; }
            // Retired users are not counted, so their role_id may still point at a role removed
            // here.
            int users = Int(Scalar("SELECT COUNT(*) FROM Users WHERE role_id = @id AND deleted_at IS NULL", ("@id", id)));
            if (users > 0) { err = "Roli má přiřazenou " + users + " uživatel(ů) – nejdřív jim změňte roli."; return false; }
            Execute("DELETE FROM Roles WHERE id = @id", ("@id", id));
            ReloadRoleDefs();
            return true;
        }
    }
}
