/*
 * Each test works on its own ConfigDatabase in a fresh temporary folder. xUnit builds a new class
 * instance per test, so the constructor opens a new file every time, and Dispose closes it and
 * deletes the folder. The tests check what a new file is seeded with, the user lifecycle with
 * passwords and API keys, audit queries with their filters, and how drivers, connections and tags
 * combine in LoadLicensedDrivers.
 */
using DormeLor.Api.Models;
using DormeLor.Config;
using DormeLor.Data;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Issue 4: ConfigDatabase on its own temporary file. In the "server" collection only so that the
/// licence service (LoadLicensedDrivers asks it) starts on the fixture's data folder.
/// </summary>
[Collection("server")]
public sealed class ConfigDatabaseTests : IDisposable
{
    /// <summary>
    /// The GUID in the folder name keeps each test's database file separate from every other
    /// test's.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dormelor-db-" + Guid.NewGuid().ToString("N"));
    private readonly ConfigDatabase _db;

    public ConfigDatabaseTests()
    {
        _db = new ConfigDatabase(Path.Combine(_dir, "config.db"));
        _db.Open();
    }

    public void Dispose()
    {
        _db.Dispose();
        // A second Dispose is made on purpose; it must not throw.
        _db.Dispose();
        // Cleanup is best effort; a folder that cannot be deleted does not fail the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Fresh_database_opens_twice_and_holds_the_seeded_drivers_roles_and_admin()
    {
        // A second instance on an existing file must open without error, so seeding on open has to
        // tolerate data that is already there.
        using (var again = new ConfigDatabase(_db.DbPath)) again.Open();
        // Filters to the four expected type codes and sorts them, so other drivers in the list
        // don't affect the comparison.
        Assert.Equal(new[] { "ModbusTcp", "OpcDaWrapper", "OpcUa", "Siemens" },
            _db.GetAllDriversWithStats().Select(d => d.TypeCode).Where(t => t is "ModbusTcp" or "OpcDaWrapper" or "OpcUa" or "Siemens").OrderBy(t => t));
        Assert.True(_db.IsDriverActive("OpcUa"));
        Assert.False(_db.IsDriverActive("OpcDaWrapper"));
        // Exactly one role exists for each name in RolePermissions.All.
        Assert.Equal(RolePermissions.All.OrderBy(r => r), _db.GetRoles().Select(r => (string)r["name"]).OrderBy(r => r));
        // The only seeded user is admin with DefaultPassword and the administrator role, and it is
        // flagged to change its password.
        var admin = Assert.Single(_db.GetUsers());
        Assert.Equal("admin", admin["username"]);
        Assert.True(_db.ValidateUser("admin", ConfigDatabase.DefaultPassword, out _, out _, out string role));
        Assert.Equal(RolePermissions.Administrator, role);
        int id = _db.GetUserIdByUsername("admin").Value;
        Assert.True(_db.MustChangePassword(id));
        Assert.True(_db.CanManageServer(id, role));

        // A missing key gives null, or the default when one is passed. A second Set on the same
        // key replaces the value.
        Assert.Null(_db.GetSystemSetting("wa.key"));
        Assert.Equal("d", _db.GetSystemSetting("wa.key", "d"));
        _db.SetSystemSetting("wa.key", "1", "test");
        _db.SetSystemSetting("wa.key", "2", "test");
        Assert.Equal("2", _db.GetSystemSetting("wa.key", "d"));
    }

    [Fact]
    public void User_is_created_validated_found_by_key_changes_password_and_is_retired_when_audited()
    {
        // CreateUser returns null on success and an error message on failure, here for a username
        // that already exists.
        Assert.Null(_db.CreateUser("eva", "Eva", "e@x.cz", "Operator", "Eva-Pass-1", out int id, false));
        Assert.NotNull(_db.CreateUser("eva", "", "", "Operator", "Eva-Pass-1", out _, false));         // duplicate
        Assert.False(_db.ValidateUser("eva", "wrong-pass", out _, out _, out _));
        Assert.True(_db.ValidateUser("eva", "Eva-Pass-1", out string key, out string full, out string role));
        Assert.Equal(("Eva", "Operator"), (full, role));
        // The API key returned by ValidateUser identifies the same user id and name.
        Assert.True(_db.GetUserByApiKey(key, out int byKey, out string name, out _));
        Assert.Equal((id, "eva"), (byKey, name));
        Assert.False(_db.CanManageServer(id, role));

        // A new password that is too short is rejected with a message, and the old password stays
        // valid for the next call.
        Assert.NotNull(_db.ChangeOwnPassword(id, "Eva-Pass-1", "short", out _));
        // A successful change issues a new API key, stops the old key from resolving and clears
        // the must-change flag.
        Assert.Null(_db.ChangeOwnPassword(id, "Eva-Pass-1", "Eva-Pass-2", out string newKey));
        Assert.NotEqual(key, newKey);
        Assert.False(_db.GetUserByApiKey(key, out _, out _, out _));
        Assert.True(_db.CheckUserPassword(id, "Eva-Pass-2", out string u, out _));
        Assert.Equal("eva", u);
        Assert.False(_db.MustChangePassword(id));

        // An unknown id returns this exact message string.
        Assert.Equal("Uživatel neexistuje.", _db.UpdateUser(9999, "x", "", "Operator", true, false, null));
        _db.AddAuditTrail(id, "LOGIN", "User", "eva", "Successful login");
        // A user with an audit row is retired, not deleted: it can no longer log in and is not
        // listed, but its id still resolves to its name for the audit. A user without audit rows
        // is removed completely, so retired is false and the name no longer resolves.
        Assert.Null(_db.DeleteUser(id, out bool retired));
        Assert.True(retired);
        Assert.False(_db.ValidateUser("eva", "Eva-Pass-2", out _, out _, out _));
        Assert.DoesNotContain(_db.GetUsers(), x => (string)x["username"] == "eva");
        Assert.Equal("eva", _db.GetUsernameById(id));                                               // the audit still names it

        Assert.Null(_db.CreateUser("fred", "", "", "Operator", "Fred-Pass-1", out int fred, false));
        Assert.Null(_db.DeleteUser(fred, out retired));
        Assert.False(retired);
        Assert.Null(_db.GetUserIdByUsername("fred"));
    }

    [Fact]
    public void Audit_row_comes_back_through_the_query_filters()
    {
        int admin = _db.GetUserIdByUsername("admin").Value;
        _db.AddAuditTrail(admin, "TAG_WRITE", "Tag", "wa.tag", "write", "1", "2", "127.0.0.1");
        _db.AddAuditTrail(null, "LOGIN_FAILED", "User", "ghost", "bad password", success: false);
        // The lower time bound uses the "yyyy-MM-dd HH:mm:ss" text form and starts 5 minutes back,
        // which covers the rows just added.
        string from = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss");

        // Filtering by user and target finds only the tag write, with its old value, new value and
        // success flag intact. A true third argument keeps only the failed login. An upper bound
        // in 2001 returns nothing. Passing the row's own id as the sixth argument excludes it, and
        // a 1 in the seventh position yields exactly one row.
        var row = Assert.Single(_db.QueryAudit("admin", "wa.tag", false, from, null, 0, 0, 1000));
        Assert.Equal(("TAG_WRITE", "1", "2", true), ((string)row["event"], (string)row["oldValue"], (string)row["newValue"], (bool)row["success"]));
        Assert.Equal("LOGIN_FAILED", Assert.Single(_db.QueryAudit(null, null, true, null, null, 0, 0, 1000))["event"]);
        Assert.Empty(_db.QueryAudit(null, "wa.tag", false, null, "2001-01-01 00:00:00", 0, 0, 1000));
        Assert.Empty(_db.QueryAudit(null, "wa.tag", false, null, null, (long)row["id"], 0, 1000));
        Assert.Single(_db.QueryAudit(null, null, false, null, null, 0, 1, 1000));
    }

    [Fact]
    public void Licensed_drivers_hold_an_active_modbus_connection_with_its_tags()
    {
        int modbus = _db.GetAllDriversWithStats().Single(d => d.TypeCode == "ModbusTcp").Id;
        // Adds one active and one inactive connection under the Modbus driver. Only the active one
        // should come back from LoadLicensedDrivers.
        Assert.True(_db.UpsertConnection(new Dictionary<string, object> { ["driverId"] = modbus, ["instanceName"] = "plc1",
            ["host"] = "127.0.0.1", ["port"] = 1502, ["slaveId"] = 3, ["active"] = true }, out _));
        Assert.True(_db.UpsertConnection(new Dictionary<string, object> { ["driverId"] = modbus, ["instanceName"] = "off",
            ["host"] = "127.0.0.2", ["port"] = 1502, ["active"] = false }, out _));
        // The tag matches plc1 by host, port and slave id.
        Assert.True(_db.CreateModbusTag(new ModbusTagConfig { OpcItemId = "t1", Host = "127.0.0.1", Port = 1502, SlaveId = 3,
            RegisterType = "HoldingRegister", Address = 7, DataType = "Int16" }).Success);

        var cfg = Assert.Single(_db.LoadLicensedDrivers());
        Assert.Equal(("ModbusTcp", "plc1", "127.0.0.1", 1502, (byte)3), (cfg.Type, cfg.Name, cfg.Host, cfg.Port, cfg.SlaveId));
        var tag = Assert.Single(cfg.Tags);
        // The loaded tag's id is built from the driver type, connection name and tag id.
        Assert.Equal(("ModbusTcp.plc1.t1", (ushort)7), (tag.OpcItemId, tag.Address));
        Assert.Equal(1, _db.GetActiveTagCount());

        // Deactivating the driver removes its active connection from LoadLicensedDrivers as well.
        _db.SetDriverActive("ModbusTcp", false);
        Assert.Empty(_db.LoadLicensedDrivers());
    }
}
