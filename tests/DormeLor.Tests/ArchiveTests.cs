/*
 * Tests the archive in two ways: through the running server's REST settings, probe and data
 * endpoints, and directly in process through ArchiveTargetConfig, ArchiveConfig.CreateTarget and
 * RelationalArchiveTarget. Pg, My and Ssh build JSON-shaped target descriptions from environment
 * values. MergeFlag adds a boolean switch such as enabled, createTable or sshOnly to them.
 * SqlCount reads the database tables directly to confirm what the server wrote. The server is
 * shared by the collection, so the tests that enable the archive end by disabling it, and the push
 * test clears its tables first because rows from earlier runs remain.
 */
using System.Text.Json;
using DormeLor.Drivers.Output.Archive;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Archive against the peers of .ci/setup-archive.sh: PostgreSQL, MariaDB, InfluxDB 1.6, sshd.
/// SQL Server is only shown failing against a closed port.
/// </summary>
[Collection("server")]
public class ArchiveTests
{
    readonly ServerFixture _f;
    public ArchiveTests(ServerFixture f) => _f = f;

    static string Env(string name) => ServerFixture.Env(name);

    /// <summary>
    /// The optional password lets the same target be probed with a wrong password. Table ArchTest
    /// is the one the push test and the Count query read.
    /// </summary>
    static object Pg(string password = null) => new
    {
        kind = "postgres", host = "127.0.0.1", port = int.Parse(Env("DORMELOR_TEST_PG_PORT")), database = Env("DORMELOR_TEST_PG_DB"),
        user = Env("DORMELOR_TEST_PG_USER"), password = password ?? Env("DORMELOR_TEST_PG_PASSWORD"), table = "ArchTest",
    };

    /// <summary>
    /// Without an ssh argument it sends a disabled ssh block, so the target always carries an ssh
    /// section.
    /// </summary>
    static object My(string password = null, object ssh = null) => new
    {
        kind = "mysql", host = "127.0.0.1", port = int.Parse(Env("DORMELOR_TEST_MY_PORT")), database = Env("DORMELOR_TEST_MY_DB"),
        user = Env("DORMELOR_TEST_MY_USER"), password = password ?? Env("DORMELOR_TEST_MY_PASSWORD"), table = "ArchTest",
        ssh = ssh ?? new { enabled = false },
    };

    /// <summary>
    /// Key authentication from the key file in the environment. hostKey is what the probe compares
    /// with the server's key: the value from the environment passes, and any other value is
    /// expected to fail.
    /// </summary>
    static object Ssh(string hostKey) => new
    {
        enabled = true, host = "127.0.0.1", port = int.Parse(Env("DORMELOR_TEST_SSH_PORT")), user = Env("DORMELOR_TEST_SSH_USER"),
        auth = "key", keyFile = Env("DORMELOR_TEST_SSH_KEY"), hostKey = hostKey,
    };

    static ArchiveTargetConfig Cfg(object o) =>
        JsonSerializer.Deserialize<ArchiveTargetConfig>(JsonSerializer.Serialize(o), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

    /// <summary>
    /// Posts to the probe endpoint. Depending on the flags, the reply carries success and message,
    /// a script, or a target description.
    /// </summary>
    ServerFixture.Reply Test(object body) => _f.Call("POST", "/api/settings/archive/test", body);

    [Fact]
    public void Settings_AreSavedAndReadBack()
    {
        // intervalSec and retentionDays must come back exactly as saved, which checks that they
        // are stored and not just accepted.
        Assert.Equal(200, _f.Call("PUT", "/api/settings/archive", new { enabled = true, intervalSec = 7, retentionDays = 30, targets = new[] { new { kind = "sqlite", enabled = true } } }).Status);
        var s = _f.Call("GET", "/api/settings/archive").Json;
        Assert.True(s.GetProperty("enabled").GetBoolean());
        Assert.Equal(7, s.GetProperty("intervalSec").GetInt32());
        Assert.Equal(30, s.GetProperty("retentionDays").GetInt32());
        Assert.Contains(s.GetProperty("targets").EnumerateArray(), t => t.GetProperty("kind").GetString() == "sqlite" && t.GetProperty("enabled").GetBoolean());

        Assert.Equal(JsonValueKind.Array, _f.Call("GET", "/api/settings/archive/tags").Json.ValueKind);
        Assert.Equal(200, _f.Call("PUT", "/api/settings/archive/tags", "[]").Status);
        // Enabling archiving for an item id that no tag has returns 404 rather than creating
        // anything.
        Assert.Equal(404, _f.Call("PUT", "/api/archive/enable", new { opcItemId = "No.Such.tag", enable = true }).Status);
        // Target status may lag behind the saved settings, so it is waited for instead of read
        // once.
        ServerFixture.WaitFor(() => _f.Call("GET", "/api/archive/status").Json.GetProperty("targets").EnumerateArray()
            .Any(t => t.GetProperty("kind").GetString() == "sqlite"), what: "sqlite target in status");
        // Leaves the shared server with archiving off for the other tests.
        Assert.Equal(200, _f.Call("PUT", "/api/settings/archive", new { enabled = false }).Status);
    }

    [Fact]
    public void TargetTest_EachKind()
    {
        // sqlite needs no connection details, unlike the other two kinds.
        foreach (var ok in new[] { new { kind = "sqlite" }, Pg(), My() })
        {
            var r = Test(ok).Json;
            Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        }
        var bad = Test(Pg("wrong")).Json;
        Assert.False(bad.GetProperty("success").GetBoolean());
        // The database's own error text reaches message: "password" from PostgreSQL, "Access
        // denied" from MariaDB.
        Assert.Contains("password", bad.GetProperty("message").GetString());
        var badMy = Test(My("wrong")).Json;
        Assert.Contains("Access denied", badMy.GetProperty("message").GetString());

        // InfluxDB: v1 and v2 through the front (stubs/influx-front) that adds /health and the v2 write to 1.6
        string front = "http://127.0.0.1:" + Env("DORMELOR_TEST_INFLUX_FRONT_PORT");
        // With an empty org and no token the probe uses the v1 path; with an org and a token it
        // uses v2. A wrong token must surface the front's HTTP 401 status at the start of message.
        var v1 = Test(new { kind = "influx", url = front, bucket = "dormelor", org = "" }).Json;
        Assert.True(v1.GetProperty("success").GetBoolean(), v1.ToString());
        var v2 = Test(new { kind = "influx", url = front, bucket = "dormelor", org = "o", token = Env("DORMELOR_TEST_INFLUX_TOKEN") }).Json;
        Assert.True(v2.GetProperty("success").GetBoolean(), v2.ToString());
        var badToken = Test(new { kind = "influx", url = front, bucket = "dormelor", org = "o", token = "wrong" }).Json;
        Assert.StartsWith("HTTP 401", badToken.GetProperty("message").GetString());

        int closed = ServerFixture.FreePort();
        // Nothing listens on the fresh free port, so the probe must fail and still explain why
        // with a non-empty message.
        var ms = Test(new { kind = "mssql", host = "127.0.0.1", port = closed, database = "x", user = "sa", password = "x" }).Json;
        Assert.False(ms.GetProperty("success").GetBoolean());
        Assert.NotEqual("", ms.GetProperty("message").GetString());

        // Create-table script and the table itself on MariaDB
        var script = Test(new Dictionary<string, object> { ["kind"] = "mysql", ["scriptOnly"] = true, ["table"] = "ArchTest" }).Json;
        Assert.Contains("CREATE TABLE", script.GetProperty("script").GetString(), StringComparison.OrdinalIgnoreCase);
        // With full connection details and createTable, the probe creates ArchTest on MariaDB
        // itself.
        var created = _f.Call("POST", "/api/settings/archive/test", MergeFlag(My(), "createTable")).Json;
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
    }

    static Dictionary<string, object> MergeFlag(object o, string flag)
    {
        // A serialize and deserialize round trip turns an anonymous object into a mutable map. Its
        // values become JsonElement, which serialize back unchanged when the request is sent.
        var d = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(o));
        d[flag] = true;
        return d;
    }

    [Fact]
    public void SshTunnel_ProbeChecksHostKey_AndCarriesTarget()
    {
        // sshOnly probes only the tunnel, which is how the two host keys are told apart without
        // touching the database.
        var ok = _f.Call("POST", "/api/settings/archive/test", MergeFlag(My(ssh: Ssh(Env("DORMELOR_TEST_SSH_HOSTKEY"))), "sshOnly")).Json;
        Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
        var wrong = _f.Call("POST", "/api/settings/archive/test", MergeFlag(My(ssh: Ssh("SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")), "sshOnly")).Json;
        Assert.False(wrong.GetProperty("success").GetBoolean());
        // Without sshOnly, the full probe reaches MariaDB through the tunnel, and the reported
        // target names SSH.
        var through = Test(My(ssh: Ssh(Env("DORMELOR_TEST_SSH_HOSTKEY")))).Json;
        Assert.True(through.GetProperty("success").GetBoolean(), through.ToString());
        Assert.Contains("SSH", through.GetProperty("target").GetString());
    }

    /// <summary>A value pushed into an HttpServer gateway tag is archived (on change, deadband 1) into
    /// SQLite, PostgreSQL, MariaDB and InfluxDB, and read back from SQLite over REST.</summary>
    [Fact]
    public void PushedTag_IsArchivedInEveryTarget_AndReadBack()
    {
        int port = ServerFixture.FreePort();
        var conn = _f.Call("POST", "/api/gateway/connections", new { type = "HttpServer", name = "archsrc", host = "/arch", port, config = new { } });
        Assert.True(conn.Status == 200, conn.Body);
        // Takes the id from the reply, or falls back to finding the connection by name when the
        // reply carries no id.
        int connId = conn.Json.TryGetProperty("id", out var idp) ? idp.GetInt32()
            : _f.Call("GET", "/api/gateway/connections").Json.EnumerateArray().First(c => c.GetProperty("name").GetString() == "archsrc").GetProperty("id").GetInt32();
        var tag = _f.Call("POST", "/api/gateway/tags", new { connectionId = connId, name = "temp", path = "temp", dataType = "Float32" });
        Assert.True(tag.Status == 200, tag.Body);
        const string item = "HttpServer.archsrc.temp";
        void Push(double v)
        {
            var r = _f.Call("POST", "/arch", new { temp = v }, key: null, baseUrl: $"http://127.0.0.1:{port}");
            Assert.True(r.Status < 300, r.Body);
        }
        // The first push of 10 both waits for the listener to come up and sets the first archived
        // value.
        ServerFixture.WaitFor(() => { try { Push(10); return true; } catch { return false; } }, what: "push endpoint");

        // The counts are discarded and serve only to clear the tables. SqlCount returns -1 when a
        // table is missing, so a first run without tables does not fail here.
        SqlCount(PgConn(), "DELETE FROM ArchTest"); SqlCount(MyConn(), "DELETE FROM ArchTest");  // earlier runs
        var pgTable = Test(Merge(Pg(), "createTable")).Json;
        Assert.True(pgTable.GetProperty("success").GetBoolean(), pgTable.ToString());
        var influxUrl = "http://127.0.0.1:" + Env("DORMELOR_TEST_INFLUX_PORT");
        var put = _f.Call("PUT", "/api/settings/archive", new
        {
            enabled = true, flushSec = 1,
            targets = new object[] { new { kind = "sqlite", enabled = true }, Merge(Pg(), "enabled"), Merge(My(), "enabled"),
                new { kind = "influx", enabled = true, url = influxUrl, bucket = Env("DORMELOR_TEST_INFLUX_DB"), measurement = "archtest" } },
        });
        Assert.Equal(200, put.Status);
        // Mode 1 archives on change with deadband 1.0. Starting from 10, the value 10.5 differs by
        // 0.5 and is skipped, and 12 differs by 2 and is archived, which makes count 2.
        Assert.Equal(200, _f.Call("PUT", "/api/settings/archive/tags", new[] { new { opcItemId = item, isEnable = true, mode = 1, deadband = 1.0 } }).Status);
        Assert.Equal(200, _f.Call("PUT", "/api/archive/enable", new { opcItemId = item, enable = true }).Status);

        // History, export and the Count query use the item id with the _val suffix, while chart
        // takes the plain item id.
        string History() => _f.Call("GET", "/api/archive/history?tag=" + item + "_val").Body;
        ServerFixture.WaitFor(() => History().Contains("\"count\":1"), 20000, "first archived row");
        Push(10.5); Thread.Sleep(1500);  // inside the deadband: not archived
        Push(12);
        ServerFixture.WaitFor(() => History().Contains("\"count\":2"), 20000, "second archived row");
        // Waiting again and rechecking shows that no third row arrives, so the skipped 10.5 was
        // not written late.
        Thread.Sleep(1500);
        Assert.Contains("\"count\":2", History());

        var chart = _f.Call("GET", "/api/archive/chart?tag=" + item + "&hours=1");
        Assert.True(chart.Status == 200 && chart.Body.Contains("12"), chart.Body);
        var tsv = _f.Call("GET", "/api/archive/export?tag=" + item + "_val").Body;
        // The TSV export ends with a #END line that carries the row count, here 2.
        Assert.Contains("#END\t2", tsv);
        Assert.Contains(item, _f.Call("GET", "/api/archive/tags").Body);

        // Each external target must hold the same two rows. SqlCount's -1 on failure just keeps
        // the wait going.
        ServerFixture.WaitFor(() => SqlCount(PgConn(), Count) == 2, 20000, "postgres rows");
        ServerFixture.WaitFor(() => SqlCount(MyConn(), Count) == 2, 20000, "mariadb rows");
        using var http = new HttpClient();
        // Queries the InfluxDB 1.x endpoint directly on the real port, not the front; .Result
        // blocks inside the wait.
        ServerFixture.WaitFor(() => http.GetStringAsync(influxUrl + "/query?db=dormelor&q=SELECT+*+FROM+archtest").Result.Contains("12"), 20000, "influx points");
        Assert.Equal(200, _f.Call("PUT", "/api/settings/archive", new { enabled = false }).Status);
    }

    /// <summary>
    /// The item id is written out here and must match the item in
    /// PushedTag_IsArchivedInEveryTarget_AndReadBack.
    /// </summary>
    const string Count = "SELECT COUNT(*) FROM ArchTest WHERE opc_item_id = 'HttpServer.archsrc.temp_val'";
    static NpgsqlConnection PgConn() => new($"Host=127.0.0.1;Port={Env("DORMELOR_TEST_PG_PORT")};Database=dormelor;Username=dormelor;Password={Env("DORMELOR_TEST_PG_PASSWORD")}");
    static MySqlConnection MyConn() => new($"Server=127.0.0.1;Port={Env("DORMELOR_TEST_MY_PORT")};Database=dormelor;User ID=dormelor;Password={Env("DORMELOR_TEST_MY_PASSWORD")}");

    static Dictionary<string, object> Merge(object o, string flag) => MergeFlag(o, flag);

    /// <summary>
    /// Takes ownership of the connection and disposes it. Returns -1 when the open or the query
    /// fails, so polling callers keep waiting instead of throwing.
    /// </summary>
    static long SqlCount(System.Data.Common.DbConnection c, string sql)
    {
        using (c)
        {
            try { c.Open(); } catch { return -1; }
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            try { return Convert.ToInt64(cmd.ExecuteScalar()); } catch { return -1; }
        }
    }

    /// <summary>Retention: Purge deletes only rows older than the set days, in each dialect's SQL.</summary>
    [Fact]
    public void Purge_DeletesOnlyRowsOlderThanRetention()
    {
        // Builds targets directly from configs, without the server. The sqlite file lives in the
        // fixture's data folder, apart from the server's archive.
        var configs = new[]
        {
            new ArchiveTargetConfig { Kind = "sqlite", FilePath = Path.Combine(_f.DataDir, "purge-test.db"), Table = "ArchPurge" },
            new ArchiveTargetConfig { Kind = "postgres", Host = "127.0.0.1", Port = int.Parse(Env("DORMELOR_TEST_PG_PORT")), Database = "dormelor", User = "dormelor", Password = Env("DORMELOR_TEST_PG_PASSWORD"), Table = "ArchPurge" },
            new ArchiveTargetConfig { Kind = "mysql", Host = "127.0.0.1", Port = int.Parse(Env("DORMELOR_TEST_MY_PORT")), Database = "dormelor", User = "dormelor", Password = Env("DORMELOR_TEST_MY_PASSWORD"), Table = "ArchPurge" },
        };
        foreach (var c in configs)
        {
            // All three kinds must produce relational targets for this cast to succeed; using
            // disposes each one after its checks.
            using var t = (RelationalArchiveTarget)ArchiveConfig.CreateTarget(c);
            Assert.True(t.CreateTable(out var msg), c.Kind + ": " + msg);
            var now = DateTime.UtcNow;
            // Writes one row 10 days old and one row 1 day old, both with the same quality and
            // type.
            t.Write(new[]
            {
                new ArchiveSample { TagId = 1, OpcItemId = "purge.old", TimestampUtc = now.AddDays(-10), NumericValue = 1, Quality = 192, DataType = "VT_R8" },
                new ArchiveSample { TagId = 1, OpcItemId = "purge.new", TimestampUtc = now.AddDays(-1), NumericValue = 2, Quality = 192, DataType = "VT_R8" },
            });
            // Purge(5) removes only rows older than 5 days, so it returns 1 for the 10-day row.
            // The second call returns 0, which shows that the 1-day row is kept and that a
            // repeated purge finds nothing more.
            Assert.Equal(1, t.Purge(5));
            Assert.Equal(0, t.Purge(5));
        }
    }
}
