/*
 * Archives an HttpServer gateway tag to PostgreSQL in interval mode, then cuts the database off by
 * stopping an in-process TCP forwarder and restarts it. The nested Proxy stands between the
 * server's archive writer and the real database port. The test reads rows over its own direct
 * connection, so its reads keep working while the proxy is down. The order of steps matters: the
 * push endpoint must answer before archiving starts, and the proxy is stopped only after the first
 * rows arrive, so the outage window is measured against a flow that is already running.
 */
using System.Net;
using System.Net.Sockets;
using Npgsql;
using Xunit;

namespace DormeLor.Tests;

/// <summary>
/// Archive retry and interval sampling: a PostgreSQL target reached through a TCP proxy that
/// the test stops and restarts (peers from .ci/setup-archive.sh).
/// </summary>
[Collection("server")]
public class ArchiveRetryTests
{
    readonly ServerFixture _f;
    public ArchiveRetryTests(ServerFixture f) => _f = f;

    static string Env(string name) => ServerFixture.Env(name);

    /// <summary>Forwards a loopback port to PostgreSQL; Stop closes the listener and every open pipe.</summary>
    sealed class Proxy
    {
        readonly int _to;
        /// <summary>
        /// Holds both ends of every forwarded pipe so Stop can close them. It is locked because the
        /// accept loop adds to it from a thread-pool task while Stop reads it from the test thread.
        /// </summary>
        readonly List<TcpClient> _open = new();
        TcpListener _l;
        /// <summary>
        /// The port is chosen once, so a Start after Stop binds the same number and the archive
        /// target configured with it stays valid.
        /// </summary>
        public readonly int Port = ServerFixture.FreePort();
        public Proxy(int to) { _to = to; Start(); }

        public void Start()
        {
            _l = new TcpListener(IPAddress.Loopback, Port);
            // Lets the restart bind the port again even while sockets from the stopped session are
            // still lingering.
            _l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _l.Start();
            // The loop captures this listener rather than the field, so after a restart the old
            // loop ends on its own stopped listener and never accepts on the new one.
            var l = _l;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient a;
                    // Accept throws once Stop has stopped the listener, and that exception is the
                    // only way this loop ends.
                    try { a = await l.AcceptTcpClientAsync(); } catch { return; }
                    var b = new TcpClient();
                    // If the database refuses the connection, the accepted side is closed, so the
                    // archive writer sees a dropped connection while the loop keeps accepting.
                    try { await b.ConnectAsync(IPAddress.Loopback, _to); } catch { a.Close(); continue; }
                    lock (_open) { _open.Add(a); _open.Add(b); }
                    // Each direction is pumped separately. When either copy ends through end of
                    // stream or an error, both sockets are closed, so the peer on the other side
                    // also sees the disconnect.
                    _ = a.GetStream().CopyToAsync(b.GetStream()).ContinueWith(_ => { a.Close(); b.Close(); });
                    _ = b.GetStream().CopyToAsync(a.GetStream()).ContinueWith(_ => { a.Close(); b.Close(); });
                }
            });
        }

        public void Stop()
        {
            _l.Stop();
            // Closing the open pipes breaks connections made before the stop as well, so the
            // outage affects the writer even if it holds on to an existing connection, not only
            // new ones.
            lock (_open) { foreach (var c in _open) c.Close(); _open.Clear(); }
        }
    }

    /// <summary>
    /// A tag in interval mode (every 2 s, constant value) is archived into PostgreSQL through the proxy;
    /// while the proxy is down the samples stay queued and, once it is back, the retry writes them.
    /// </summary>
    [Fact]
    public void DownTarget_IsRetried_AndCatchesUpFromQueue_IntervalRows()
    {
        int port = ServerFixture.FreePort();
        var conn = _f.Call("POST", "/api/gateway/connections", new { type = "HttpServer", name = "archretry", host = "/archretry", port, config = new { } });
        Assert.True(conn.Status == 200, conn.Body);
        int connId = conn.Json.GetProperty("id").GetInt32();
        Assert.Equal(200, _f.Call("POST", "/api/gateway/tags", new { connectionId = connId, name = "level", path = "level", dataType = "Float32" }).Status);
        const string item = "HttpServer.archretry.level";
        // Waits until a POST to the push endpoint succeeds; an exception while the listener is not
        // up yet counts as not ready. The single value 5 then stays constant for the whole test.
        ServerFixture.WaitFor(() =>
        {
            try { return _f.Call("POST", "/archretry", new { level = 5 }, key: null, baseUrl: $"http://127.0.0.1:{port}").Status < 300; }
            catch { return false; }
        }, what: "push endpoint");

        // The server is configured with proxy.Port, while the test's own connection below uses the
        // real database port and bypasses the proxy.
        var proxy = new Proxy(int.Parse(Env("DORMELOR_TEST_PG_PORT")));
        using var pg = new NpgsqlConnection($"Host=127.0.0.1;Port={Env("DORMELOR_TEST_PG_PORT")};Database=dormelor;Username=dormelor;Password={Env("DORMELOR_TEST_PG_PASSWORD")}");
        pg.Open();
        // Returns the row timestamps in epoch milliseconds, oldest first, for the stored item id
        // with the _val suffix. For example, ts = 1.5 s after the epoch gives 1500.
        long[] Epochs()
        {
            using var cmd = new NpgsqlCommand("SELECT EXTRACT(EPOCH FROM ts)::float8 FROM ArchRetry WHERE opc_item_id = @i ORDER BY ts", pg);
            cmd.Parameters.AddWithValue("i", item + "_val");
            try
            {
                using var r = cmd.ExecuteReader();
                var l = new List<long>();
                while (r.Read()) l.Add((long)(r.GetDouble(0) * 1000));
                return l.ToArray();
            }
            catch (PostgresException) { return Array.Empty<long>(); }  // table not made yet
        }
        // Clears rows left by earlier runs so the counts and gaps only see this run. The catch in
        // Epochs covers the time before the table exists again.
        new NpgsqlCommand("DROP TABLE IF EXISTS ArchRetry", pg).ExecuteNonQuery();

        // Only the postgres target is enabled, so rows reach the database only through the proxy.
        // flushSec = 1 keeps the write latency short compared with the 2 s interval.
        var put = _f.Call("PUT", "/api/settings/archive", new
        {
            enabled = true, flushSec = 1, batchSize = 500,
            targets = new object[]
            {
                new { kind = "sqlite", enabled = false }, new { kind = "mysql", enabled = false }, new { kind = "influx", enabled = false },
                new { kind = "postgres", enabled = true, host = "127.0.0.1", port = proxy.Port, database = "dormelor", user = "dormelor",
                      password = Env("DORMELOR_TEST_PG_PASSWORD"), table = "ArchRetry", ssh = new { enabled = false } },
            },
        });
        Assert.Equal(200, put.Status);
        // Mode 0 with intervalSec 2 samples every 2 s even though the value never changes.
        Assert.Equal(200, _f.Call("PUT", "/api/settings/archive/tags", new[] { new { opcItemId = item, isEnable = true, mode = 0, intervalSec = 2 } }).Status);
        try
        {
            // Two rows prove that writes flow through the proxy before the target is cut.
            ServerFixture.WaitFor(() => Epochs().Length >= 2, 20000, "first interval rows");
            proxy.Stop();
            long down = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // With 2 s samples, about three samples fall inside this 7 s gap and must wait in the
            // queue.
            Thread.Sleep(7000);  // backoff 2 s, 4 s, ... keeps retrying inside this window
            long up = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            proxy.Start();
            // Counts rows timestamped between down + 1000 and up. These can only have been written
            // by a retry after the restart. The first second is skipped so a sample that may have
            // gone out just before the cut is not counted. Two rows are required out of the
            // roughly three expected.
            ServerFixture.WaitFor(() => Epochs().Count(t => t > down + 1000 && t < up) >= 2, 30000, "rows sampled while the target was down");
            var ts = Epochs();
            // Interval mode: a constant value still gives a row each interval, never one per 1 s tick.
            Assert.All(ts.Zip(ts.Skip(1), (a, b) => b - a), d => Assert.InRange(d, 1900, 4500));
        }
        finally
        {
            // Runs even on failure so later tests in the shared server see neither this tag
            // archived nor an enabled archive.
            _f.Call("PUT", "/api/settings/archive/tags", new[] { new { opcItemId = item, isEnable = false } });
            _f.Call("PUT", "/api/settings/archive", new { enabled = false });
            proxy.Stop();
        }
    }
}
