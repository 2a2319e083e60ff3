using System;
using System.Collections.Generic;
using System.Linq;

namespace DormeLor.Config
{
    // Role-based access control (RBAC). Built-in roles keep fixed defaults (cannot be edited),
    // custom roles come from database. Permissions are fine-grained; custom roles may be limited to a set of blocks.
    public static class RolePermissions
    {
        // ---- built-in role names ----
        public const string Host = "Host";
        public const string Operator = "Operator";
        public const string Technolog = "Technolog";
        public const string Metrolog = "Metrolog";
        public const string Administrator = "Administrator";
        /// <summary>
        /// Not in All or Perms, so Normalize maps "Viewer" to Host unless a loaded catalog role has
        /// that name.
        /// </summary>
        public const string LegacyViewer = "Viewer";
        // ---- permission codes ----
        public const string ViewValues = "values.view";
        public const string ViewCharts = "charts.view";
        public const string ViewAlarms = "alarms.view";
        public const string EditLimits = "alarms.limits";
        public const string EnableAlarms = "alarms.enable";
        public const string AckAlarms = "alarms.ack";
        public const string CommentAlarms = "alarms.comment";
        public const string WriteValues = "values.write";
        public const string Calibrate = "calib.write";
        public const string Admin = "admin";
        // ---- built-in role sets (code-level defaults) ----
        static readonly Dictionary<string, string[]> Perms = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { Host, new[] { ViewValues, ViewCharts } },
            { Operator, new[] { ViewValues, ViewCharts, ViewAlarms } },
            { Technolog, new[] { ViewValues, ViewCharts, ViewAlarms, EditLimits, EnableAlarms, AckAlarms, CommentAlarms, WriteValues } },
            { Metrolog, new[] { ViewValues, ViewCharts, ViewAlarms, Calibrate } },
            { Administrator, new[] { ViewValues, ViewCharts, ViewAlarms, EditLimits, EnableAlarms, AckAlarms, CommentAlarms, WriteValues, Calibrate, Admin } },
        };

        // ---- role catalog: built-in + custom, from database ----
        public sealed class RoleDef
        {
            public int Id;
            public string Name;
            public string Description;
            public string[] Permissions;   // null = use code-level default
            public bool Builtin;
            // block access: AllBlocks (all blocks) or explicit list
            public bool AllBlocks = true;
            public HashSet<int> Blocks = new HashSet<int>();
        }
        /// <summary>
        /// Load swaps the whole dictionary at once, so readers see the old catalog or the new one,
        /// never a partly built one.
        /// </summary>
        static volatile Dictionary<string, RoleDef> _defs;

        // Replace the custom-role catalog
        public static void Load(IEnumerable<RoleDef> roles)
        {
            var d = new Dictionary<string, RoleDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in roles)
            {
                // Null entries and blank names are skipped. Among duplicate names, compared
                // ignoring case, the last one wins.
                if (r == null || string.IsNullOrWhiteSpace(r.Name)) continue;
                d[r.Name] = r;
            }
            _defs = d;
        }

        /// <summary>Built-in role (Administrator/Host/Operator/Technolog/Metrolog)?</summary>
        public static bool IsBuiltin(string role) => All.Any(b => string.Equals(b, (role ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Code-level default permission set of a built-in role.</summary>
        public static string[] DefaultOf(string builtinRole)
        {
            // A null, unknown or custom role name falls back to Host permissions.
            return Perms.TryGetValue(builtinRole ?? "", out var p) ? p : Perms[Host];
        }

        static RoleDef Def(string role)
        {
            var d = _defs;
            RoleDef rd;
            // Returns null before the first Load. The lookup trims the name first.
            return (d != null && role != null && d.TryGetValue(role.Trim(), out rd)) ? rd : null;
        }

        /// <summary>Normalizes the role name; unknown values default to Host</summary>
        public static string Normalize(string role)
        {
            if (string.IsNullOrWhiteSpace(role)) return Host;
            // Built-in names are checked first, so any casing of "technolog" comes back as the
            // canonical "Technolog".
            foreach (var k in All)
                if (string.Equals(k, role.Trim(), StringComparison.OrdinalIgnoreCase)) return k;
            var rd = Def(role);
            // Unknown names become Host. A catalog role comes back with the name as stored.
            return rd != null ? rd.Name : Host;
        }

        /// <summary>
        /// The order here is the rank that OrderOf uses.
        /// </summary>
        public static readonly string[] All = { Host, Operator, Technolog, Metrolog, Administrator };

        // Catalog descriptions of built-in roles.
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { Host, "Aktuální hodnoty a grafy" },
            { Operator, "Host + alarmy" },
            { Technolog, "Operator + meze, vypínání a potvrzování alarmů, komentáře, zápis hodnot" },
            { Metrolog, "Operator + kalibrační koeficienty" },
            { Administrator, "Plný přístup – správa celého projektu" },
        };

        /// <summary>Permissions assignable to a custom role</summary>
        public static readonly string[] Assignable = { ViewValues, ViewCharts, ViewAlarms, EditLimits, EnableAlarms, AckAlarms, CommentAlarms, WriteValues, Calibrate };

        /// <summary>List of permissions on a given role (custom or built-in)</summary>
        public static string[] Of(string role)
        {
            var r = Normalize(role);
            // Administrator always gets the full code-level set; a catalog entry never changes it.
            if (r == Administrator) return Perms[Administrator];
            var rd = Def(r);
            // Any other role, built-in names included, takes non-null Permissions from a matching
            // catalog entry instead of the code defaults.
            if (rd != null && rd.Permissions != null) return rd.Permissions;
            return Perms.TryGetValue(r, out var p) ? p : Perms[Host];
        }

        /// <summary>
        /// Array.IndexOf compares codes exactly and with case, so "Values.View" does not match.
        /// </summary>
        public static bool Has(string role, string perm) => Array.IndexOf(Of(role), perm) >= 0;

        /// <summary>Blocks accessible to a role: null = all blocks (Administrator, built-in roles and custom roles with AllBlocks)</summary>
        public static HashSet<int> BlocksOf(string role)
        {
            var r = Normalize(role);
            if (r == Administrator) return null;
            var rd = Def(r);
            // Returns the catalog entry's own set, so changing the result changes that role's
            // access.
            return (rd != null && !rd.AllBlocks) ? rd.Blocks : null;
        }

        /// <summary>Role rank by position in All: Host 0 … Administrator 4; roles outside All get All.Length</summary>
        public static int OrderOf(string role)
        {
            // Host 0, Operator 1, Technolog 2, Metrolog 3, Administrator 4. Every custom role gets
            // 5.
            int i = Array.IndexOf(All, Normalize(role));
            return i >= 0 ? i : All.Length;
        }

        /// <summary>Item IDs of instrument calibration coefficients (*_scl and *_ofs)</summary>
        public static bool IsCalibrationItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            // Case-insensitive, so "Flow_SCL" and "t1_Ofs" both count.
            return itemId.EndsWith("_scl", StringComparison.OrdinalIgnoreCase) ||
                itemId.EndsWith("_ofs", StringComparison.OrdinalIgnoreCase);
        }
        public static IEnumerable<string> List(string role) => Of(role).AsEnumerable();
    }
}
