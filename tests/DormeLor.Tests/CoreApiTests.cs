/*
 * Drives the started program's core REST routes end to end through the ServerFixture that the
 * "server" collection shares. Covered routes are public pages, login and the password-change gate,
 * throttling, idle logout, users, roles, audit, licensing, drivers, connections and tags, and
 * process shutdown. Each test sends requests with _s.Call. Calls that omit a key act with
 * administrator rights, and key: null sends no credentials. Server state outlives every test, so
 * each one makes its own users, roles and connections under fresh names prefixed with wa_. Tests
 * then assert on status codes, JSON fields and audit rows rather than on internal state.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace DormeLor.Tests;

/// <summary>The core REST jobs through the started program, and the rules they rest on.</summary>
[Collection("server")]
public class CoreApiTests
{
    /// <summary>
    /// One fixture instance serves every class in the "server" collection, so users, roles, licence
    /// state and driver states set here remain visible to other tests.
    /// </summary>
    private readonly ServerFixture _s;
    public CoreApiTests(ServerFixture s) => _s = s;

    /// <summary>
    /// Reads the session key from a login or password-change reply; a password change returns a new
    /// key that replaces the old one.
    /// </summary>
    private static string Key(ServerFixture.Reply r) => r.Json.GetProperty("apiKey").GetString();

    /// <summary>Creates a user (unique name) and returns its id.</summary>
    private int NewUser(string name, string role, object extra = null)
    {
        // Every user starts with the same password, which later logins in these tests reuse; the
        // role is given by name, not id.
        var body = new Dictionary<string, object> { ["username"] = name, ["password"] = "Start-Pass-1", ["roleName"] = role };
        // Copies each public property of the anonymous extra object into the body by reflection,
        // overwriting a default key of the same name, so tests can add fields such as idle
        // settings.
        if (extra != null) foreach (var p in extra.GetType().GetProperties()) body[p.Name] = p.GetValue(extra);
        var r = _s.Call("POST", "/api/users", body);
        Assert.Equal(200, r.Status);
        // The created user's id comes back in the reply and feeds later PUT, password and DELETE
        // routes.
        return r.Json.GetProperty("id").GetInt32();
    }

    /// <summary>
    /// The reply must be a JSON array; EnumerateArray throws on any other kind, which fails the
    /// test.
    /// </summary>
    private static bool HasRow(ServerFixture.Reply r, Func<JsonElement, bool> match) => r.Json.EnumerateArray().Any(match);

    [Fact]
    public void Public_routes_answer_without_login_and_unknown_paths_get_the_not_found_page()
    {
        // Passing key: null sends no credentials, so a 200 here shows that the route is public.
        var about = _s.Call("GET", "/api/about", key: null);
        Assert.Equal(200, about.Status);
        Assert.Equal("INDUSTRY", about.Json.GetProperty("product").GetString());
        // The same anonymous call to a protected route must be refused with 401, not redirected.
        Assert.Equal(401, _s.Call("GET", "/api/users", key: null).Status);
        // Unknown paths get an HTML page rather than JSON, localized by Accept-Language; asking
        // for cs selects the Czech text checked below.
        var page = _s.Call("GET", "/no/such/page", key: null, headers: new Dictionary<string, string> { ["Accept-Language"] = "cs" });
        Assert.Equal(404, page.Status);
        Assert.Equal("text/html", page.ContentType);
        Assert.Contains("Stránka nenalezena", page.Body);
    }

    [Fact]
    public void Must_change_gate_refuses_other_routes_until_the_password_is_changed_then_login_me_logout_work()
    {
        NewUser("wa_gate", "Administrator");
        var login = _s.Call("POST", "/api/login", new { username = "wa_gate", password = "Start-Pass-1" }, key: null);
        // A user created by an administrator must change the start password at first login, and
        // the login reply says so.
        Assert.True(login.Json.GetProperty("mustChangePassword").GetBoolean());
        string key = Key(login);
        // Until the change, protected routes answer with the PasswordChangeRequired error, while
        // /api/me stays open so the client can show who is logged in.
        Assert.Equal("PasswordChangeRequired", _s.Call("GET", "/api/users", key: key).Json.GetProperty("error").GetString());
        Assert.Equal(200, _s.Call("GET", "/api/me", key: key).Status);
        // A weak new password is refused with 400 and leaves the gate closed.
        Assert.Equal(400, _s.Call("POST", "/api/me/password", new { oldPassword = "Start-Pass-1", newPassword = "short" }, key).Status);
        var changed = _s.Call("POST", "/api/me/password", new { oldPassword = "Start-Pass-1", newPassword = "Gate-Pass-22" }, key);
        Assert.Equal(200, changed.Status);
        Assert.Equal(401, _s.Call("GET", "/api/me", key: key).Status);          // the key rotated
        key = Key(changed);
        Assert.Equal(200, _s.Call("GET", "/api/users", key: key).Status);
        // The rotated key works everywhere and the must-change flag is now cleared.
        Assert.False(_s.Call("GET", "/api/me", key: key).Json.GetProperty("mustChangePassword").GetBoolean());
        Assert.Equal(200, _s.Call("POST", "/api/logout", key: key).Status);
        // The logout is audited; the filter combines user name and free text.
        Assert.True(HasRow(_s.Call("GET", "/api/audit?user=wa_gate&q=LOGOUT"), e => e.GetProperty("event").GetString() == "LOGOUT"));
    }

    [Fact]
    public void Login_is_locked_after_five_failures_even_for_the_right_password()
    {
        NewUser("wa_throttle", "Administrator");
        // Five wrong passwords in a row, each answered with 401, reach the lock.
        for (int i = 0; i < 5; i++)
            Assert.Equal(401, _s.Call("POST", "/api/login", new { username = "wa_throttle", password = "wrong" }, key: null).Status);
        // The sixth attempt is refused with 429 even though the password is right, and retryAfter
        // must be positive.
        var locked = _s.Call("POST", "/api/login", new { username = "wa_throttle", password = "Start-Pass-1" }, key: null);
        Assert.Equal(429, locked.Status);
        Assert.True(locked.Json.GetProperty("retryAfter").GetInt32() > 0);
        // The block itself is audited as a failed LOGIN_BLOCKED event that is found by user name
        // as text.
        Assert.True(HasRow(_s.Call("GET", "/api/audit?q=wa_throttle&failed=1"), e => e.GetProperty("event").GetString() == "LOGIN_BLOCKED"));
    }

    [Fact]
    public void Idle_session_is_refused_past_its_limit_via_X_Idle_Ms()
    {
        int id = NewUser("wa_idle", "Administrator", new { idleLogout = true, idleMinutes = 1 });
        // An admin reset sets a known password; the user then logs in and changes it, since the
        // must-change gate would otherwise refuse /api/users.
        Assert.Equal(200, _s.Call("POST", $"/api/users/{id}/password", new { password = "Idle-Pass-33" }).Status);
        var login = _s.Call("POST", "/api/login", new { username = "wa_idle", password = "Idle-Pass-33" }, key: null);
        string key = Key(_s.Call("POST", "/api/me/password", new { oldPassword = "Idle-Pass-33", newPassword = "Idle-Pass-44" }, Key(login)));
        // X-Idle-Ms reports client idle time. With idleMinutes 1 the test fixes the boundary at
        // 75000 ms, which is still accepted, while 75001 is refused with IdleTimeout.
        Assert.Equal(200, _s.Call("GET", "/api/users", key: key, headers: new Dictionary<string, string> { ["X-Idle-Ms"] = "75000" }).Status);
        var idle = _s.Call("GET", "/api/users", key: key, headers: new Dictionary<string, string> { ["X-Idle-Ms"] = "75001" });
        Assert.Equal(401, idle.Status);
        Assert.Equal("IdleTimeout", idle.Json.GetProperty("error").GetString());
    }

    [Fact]
    public void Users_are_created_updated_reset_and_retired_or_deleted()
    {
        int id = NewUser("wa_user", "Administrator");
        // This successful login leaves an audit trail, which decides below that DELETE retires the
        // account instead of removing it.
        Assert.Equal(200, _s.Call("POST", "/api/login", new { username = "wa_user", password = "Start-Pass-1" }, key: null).Status);
        Assert.Equal(200, _s.Call("PUT", $"/api/users/{id}", new { fullName = "Wa User", email = "w@x.cz", roleName = "Technolog" }).Status);
        // Updating a user id that does not exist gives 404.
        Assert.Equal(404, _s.Call("PUT", "/api/users/99999", new { fullName = "x" }).Status);
        var row = _s.Call("GET", "/api/users").Json.EnumerateArray().Single(u => u.GetProperty("id").GetInt32() == id);
        Assert.Equal("Technolog", row.GetProperty("roleName").GetString());
        Assert.Equal("Wa User", row.GetProperty("fullName").GetString());

        // An admin password reset forces a change again, which the listing shows as
        // mustChangePassword true.
        Assert.Equal(200, _s.Call("POST", $"/api/users/{id}/password", new { password = "Reset-Pass-55" }).Status);
        Assert.True(_s.Call("GET", "/api/users").Json.EnumerateArray().Single(u => u.GetProperty("id").GetInt32() == id)
            .GetProperty("mustChangePassword").GetBoolean());
        // The user's login is in the audit → retired, not removed.
        var del = _s.Call("DELETE", $"/api/users/{id}");
        // DELETE answers 200 in both cases; only the USER_RETIRE audit row shows which path was
        // taken.
        Assert.Equal(200, del.Status);
        Assert.True(HasRow(_s.Call("GET", "/api/audit?q=wa_user"), e => e.GetProperty("event").GetString() == "USER_RETIRE"));
        // A retired user can no longer log in, even with the latest reset password.
        Assert.Equal(401, _s.Call("POST", "/api/login", new { username = "wa_user", password = "Reset-Pass-55" }, key: null).Status);
    }

    [Fact]
    public void Roles_are_managed_and_a_non_admin_role_is_refused_on_the_admin_port()
    {
        var created = _s.Call("POST", "/api/roles", new { name = "WaShift", description = "d", permissions = new[] { "values.view" } });
        Assert.Equal(200, created.Status);
        int id = created.Json.GetProperty("id").GetInt32();
        // PUT replaces the name, description and whole permission list, so the list now holds
        // exactly two entries.
        Assert.Equal(200, _s.Call("PUT", $"/api/roles/{id}", new { name = "WaShift2", description = "dd", permissions = new[] { "values.view", "alarms.view" } }).Status);
        var role = _s.Call("GET", "/api/roles").Json.EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == id);
        Assert.Equal("WaShift2", role.GetProperty("name").GetString());
        Assert.Equal(2, role.GetProperty("permissions").GetArrayLength());
        int admin = _s.Call("GET", "/api/roles").Json.EnumerateArray().Single(r => r.GetProperty("name").GetString() == "Administrator").GetProperty("id").GetInt32();
        // The Administrator role cannot be deleted; only a non-200 status is required, not a
        // particular code.
        Assert.NotEqual(200, _s.Call("DELETE", $"/api/roles/{admin}").Status);
        Assert.Equal(200, _s.Call("DELETE", $"/api/roles/{id}").Status);
        Assert.DoesNotContain(_s.Call("GET", "/api/roles").Json.EnumerateArray(), r => r.GetProperty("id").GetInt32() == id);

        // Operator is a built-in role name that lacks the admin rights this port demands.
        NewUser("wa_oper", "Operator");
        var login = _s.Call("POST", "/api/login", new { username = "wa_oper", password = "Start-Pass-1" }, key: null);
        // Such a user is refused at login with 403 AdminOnly, not later on each route.
        Assert.Equal(403, login.Status);
        Assert.Equal("AdminOnly", login.Json.GetProperty("error").GetString());
    }

    [Fact]
    public void Audit_filters_by_user_text_failure_time_and_id()
    {
        // Updating a user that does not exist fails, and the failure is audited under the acting
        // admin.
        _s.Call("PUT", "/api/users/99998", new { fullName = "wa_audit_probe" });   // a failed, audited change
        var failed = _s.Call("GET", "/api/audit?failed=1&q=99998&user=admin");
        Assert.Equal(200, failed.Status);
        // First is taken as the newest match; the row must show success false and the _FAILED
        // event name.
        var row = failed.Json.EnumerateArray().First();
        Assert.False(row.GetProperty("success").GetBoolean());
        Assert.Equal("USER_UPDATE_FAILED", row.GetProperty("event").GetString());
        long id = row.GetProperty("id").GetInt64();
        // The to bound lies before the probe was made, so nothing matches, while a from bound one
        // hour back includes it.
        Assert.Empty(_s.Call("GET", "/api/audit?q=99998&to=2001-01-01T00:00:00Z").Json.EnumerateArray());
        Assert.NotEmpty(_s.Call("GET", $"/api/audit?q=99998&from={DateTime.UtcNow.AddHours(-1):yyyy-MM-ddTHH:mm:ssZ}").Json.EnumerateArray());
        // beforeId pages backward: every returned row has a smaller id than the probe, and limit
        // caps the page at five rows.
        Assert.All(_s.Call("GET", $"/api/audit?beforeId={id}&limit=5").Json.EnumerateArray(), e => Assert.True(e.GetProperty("id").GetInt64() < id));
        Assert.Empty(_s.Call("GET", "/api/audit?user=nobody_wa").Json.EnumerateArray());
    }

    [Fact]
    public void Licensing_routes_answer_and_a_garbage_licence_is_refused_without_change()
    {
        var before = _s.Call("GET", "/api/license");
        // The fixture runs without a licence file, so the mode is Trial before and after this
        // test.
        Assert.Equal("Trial", before.Json.GetProperty("mode").GetString());
        Assert.NotEmpty(_s.Call("GET", "/api/licenses").Json.EnumerateArray());
        string machine = _s.Call("GET", "/api/machineid").Json.GetProperty("machineId").GetString();
        // The licence request text embeds this machine's id, which a vendor would sign against.
        Assert.Contains(machine, _s.Call("GET", "/api/license/request").Body);

        // An envelope whose signature is not the maker's is refused like plain garbage.
        string forged = DormeLor.Config.Licensing.LicenseData.BuildEnvelope(
            System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { LicenseId = "X", MachineId = machine, Customer = "Y" })),
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));
        // A body that is not an envelope is refused with 400.
        Assert.Equal(400, _s.Call("POST", "/api/license", "garbage").Status);
        // The forged envelope has the right shape and machine id but a random 64-byte signature,
        // so it must fail signature checking, and the message says so.
        var post = _s.Call("POST", "/api/license", forged);
        Assert.Equal(400, post.Status);
        Assert.Contains("Neplatný podpis", post.Json.GetProperty("message").GetString());
        // A refused licence changes neither the reported status nor the data directory, where no
        // license.lic may appear.
        Assert.Equal(before.Json.GetProperty("status").GetString(), _s.Call("GET", "/api/license").Json.GetProperty("status").GetString());
        Assert.False(File.Exists(Path.Combine(_s.DataDir, "license.lic")));
        // Removing the licence when none is installed still answers 200 and leaves Trial mode.
        Assert.Equal(200, _s.Call("DELETE", "/api/license").Status);
        Assert.Equal("Trial", _s.Call("GET", "/api/license").Json.GetProperty("mode").GetString());
    }

    [Fact]
    public void Drivers_are_listed_activated_and_controlled()
    {
        // Reads the active flag of one driver type from the listing; it is called after each
        // toggle so every change is seen through a fresh GET.
        Func<bool> siemensActive = () => _s.Call("GET", "/api/drivers").Json.EnumerateArray()
            .Single(d => d.GetProperty("typeCode").GetString() == "Siemens").GetProperty("active").GetBoolean();
        // Deactivating and then reactivating restores the driver type's state for the other tests.
        Assert.Equal(200, _s.Call("POST", "/api/drivers/activate", new { typeCode = "Siemens", active = false }).Status);
        Assert.False(siemensActive());
        Assert.Equal(200, _s.Call("POST", "/api/drivers/activate", new { typeCode = "Siemens", active = true }).Status);
        Assert.True(siemensActive());
        Assert.Equal(409, _s.Call("POST", "/api/drivers/activate", new { typeCode = "OpcDaWrapper", active = true }).Status);   // COM only

        Func<string> httpState = () => _s.Call("GET", "/api/drivers/control").Json.GetProperty("input").EnumerateArray()
            .Single(d => d.GetProperty("name").GetString() == "Http").GetProperty("state").GetString();
        // Each control operation is followed by the state it must produce, so the sequence runs
        // Paused, Running, Stopped, Running and leaves the Http input driver running.
        foreach (var (op, state) in new[] { ("pause", "Paused"), ("resume", "Running"), ("stop", "Stopped"), ("start", "Running") })
        {
            Assert.True(_s.Call("POST", "/api/drivers/" + op, new { name = "Http" }).Json.GetProperty("success").GetBoolean());
            Assert.Equal(state, httpState());
        }
        // Control calls for an unknown driver answer with success false in the JSON body, not with
        // an error status.
        Assert.False(_s.Call("POST", "/api/drivers/pause", new { name = "NoSuchDriver" }).Json.GetProperty("success").GetBoolean());
        Assert.Equal(200, _s.Call("POST", "/api/reload").Status);
    }

    [Fact]
    public void Connections_and_tags_are_created_read_written_and_deleted()
    {
        // A free port is used so that nothing is listening behind the new connection.
        Assert.Equal(200, _s.Call("POST", "/api/config/connections", new { driverId = 2, instanceName = "wa_conn", host = "127.0.0.1", port = ServerFixture.FreePort(), active = true }).Status);
        int connId = _s.Call("GET", "/api/config/connections").Json.EnumerateArray()
            .Single(c => c.GetProperty("instanceName").GetString() == "wa_conn").GetProperty("id").GetInt32();
        Assert.True(HasRow(_s.Call("GET", "/api/connections/all"), c => c.GetProperty("id").GetInt32() == connId));
        // The port is read back from the saved connection, and the tag below must carry the same
        // host and port to attach to it.
        var port = _s.Call("GET", "/api/config/connections").Json.EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == connId).GetProperty("port").GetInt32();
        Assert.Equal(201, _s.Call("POST", "/api/drivers/modbus/tags", new { OpcItemId = "wa_tag", Host = "127.0.0.1", Port = port, SlaveId = 1,
            RegisterType = "HoldingRegister", Address = 0, DataType = "Int16" }).Status);
        // A tag id takes the form driver type, connection instance name and item id joined by
        // dots.
        const string tag = "ModbusTcp.wa_conn.wa_tag";
        Assert.Contains(_s.Call("GET", "/api/config/tags").Json.GetProperty("modbusTags").EnumerateArray(), t => t.GetProperty("opcItemId").GetString() == tag);
        Assert.True(HasRow(_s.Call("GET", "/api/tags"), t => t.GetProperty("id").GetString() == tag));

        // A write through the tag route must be readable at once through the same route.
        Assert.Equal(200, _s.Call("PUT", "/api/tags/" + tag, new { value = 42 }).Status);
        Assert.Equal(42, _s.Call("GET", "/api/tags/" + tag).Json.GetProperty("value").GetInt32());
        Assert.Equal(200, _s.Call("DELETE", "/api/tags/" + tag).Status);
        // Deletion is checked by polling until the tag lookup returns 404, so the removal does not
        // have to be immediate.
        ServerFixture.WaitFor(() => _s.Call("GET", "/api/tags/" + tag).Status == 404, what: "the deleted tag to go");

        Assert.Equal(200, _s.Call("GET", "/api/system/serialports").Status);
        // The connection is deleted through a JSON body holding its id, not through the path.
        Assert.Equal(200, _s.Call("DELETE", "/api/config/connections", new { id = connId }).Status);
        Assert.DoesNotContain(_s.Call("GET", "/api/config/connections").Json.EnumerateArray(), c => c.GetProperty("id").GetInt32() == connId);
    }

    [Fact]
    public void Built_program_stops_its_api_on_request_and_exits_cleanly_on_SIGTERM()
    {
        // Uses a separate built program with its own temporary data directory and free port, so
        // stopping it leaves the shared fixture running.
        string dir = Path.Combine(Path.GetTempPath(), "dormelor-stop-" + Guid.NewGuid().ToString("N"));
        int port = ServerFixture.FreePort();
        using var p = _s.Spawn(ServerFixture.ProgramDir(), dir, port);
        string url = $"http://127.0.0.1:{port}";
        try
        {
            // FirstLogin returns a key that is usable at once on the new instance, with the
            // password set to the given value.
            string key = _s.FirstLogin(url, "Stop-Pass-66");
            // /api/stop only stops the REST API; the reply's status is "stopping".
            Assert.Equal("stopping", _s.Call("POST", "/api/stop", null, key, url).Json.GetProperty("status").GetString());
            // The API counts as stopped when a request throws because nothing answers; this is
            // polled for up to 15 s.
            ServerFixture.WaitFor(() => { try { _s.Call("GET", "/api/status", key: null, baseUrl: url); return false; } catch { return true; } },
                15000, "the REST API to stop");
            // The process itself must still be running after the API has stopped.
            Assert.False(p.HasExited);

            // Signal 15 is SIGTERM, and kill returns 0 when it was delivered.
            Assert.Equal(0, ServerFixture.kill(p.Id, 15));
            Assert.True(p.WaitForExit(30000), "no exit after SIGTERM");
            // A clean shutdown on SIGTERM exits with code 0 and writes its completion line to
            // service.log in the data directory.
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("SERVICE STOP dokončen", File.ReadAllText(Path.Combine(dir, "service.log")));
        }
        finally
        {
            // On any failure the spawned process tree is killed and the temporary directory
            // removed, with errors ignored, so no stray server outlives the test.
            if (!p.HasExited) p.Kill(true);
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
