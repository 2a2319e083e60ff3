/*
 * Drives the shared running server through its HTTP API to check the audit trail and the GMP
 * controls: audit reports and exports, signed changes, dual approval, hash-chain verification and
 * periodic reviews. NewAdmin creates extra administrators whose keys act as second signers or
 * approvers. Sign builds the reason and password headers that a signed request carries. WithGmp
 * turns GMP options on for one test body and always turns them all off again, so tests that run
 * later against the same server in the "server" collection are not asked for signatures.
 */
using DormeLor.Data.Sqlite;
using Xunit;

namespace DormeLor.Tests;

/// <summary>Audit documents and GMP (signatures, dual approval, chain, reviews) on the started program.</summary>
[Collection("server")]
public class GmpTests
{
    /// <summary>
    /// The password every account made by NewAdmin ends up with, so tests can sign as those
    /// accounts.
    /// </summary>
    private const string UserPassword = "User-Pass-1";
    private readonly ServerFixture _s;
    public GmpTests(ServerFixture s) => _s = s;

    /// <summary>
    /// Headers for an electronic signature; the default reason lets callers sign without choosing
    /// their own.
    /// </summary>
    private static Dictionary<string, string> Sign(string password, string reason = "Test change") =>
        new() { ["X-Gmp-Reason"] = reason, ["X-Gmp-Password"] = password };

    /// <summary>Creates an administrator (optionally a QA approver), does its must-change flow, returns its key.</summary>
    private string NewAdmin(string name, bool approver)
    {
        // Every account starts with the same initial password and must change it before it gets a
        // working key.
        var c = _s.Call("POST", "/api/users", new { username = name, fullName = name, roleName = "Administrator", password = "Initial-Pass-1", gmpApprover = approver });
        Assert.Equal(200, c.Status);
        var login = _s.Call("POST", "/api/login", new { username = name, password = "Initial-Pass-1" }, key: null);
        // The key from the login is used only for this change; the key in the change reply is the
        // one NewAdmin returns.
        var ch = _s.Call("POST", "/api/me/password", new { oldPassword = "Initial-Pass-1", newPassword = UserPassword }, key: login.Json.GetProperty("apiKey").GetString());
        Assert.Equal(200, ch.Status);
        return ch.Json.GetProperty("apiKey").GetString();
    }

    private void SetGmp(object settings)
    {
        // Signed with the main administrator's password, because the settings change itself may
        // require a signature while config signing is on.
        var r = _s.Call("PUT", "/api/settings/gmp", settings, headers: Sign(ServerFixture.AdminPassword));
        Assert.True(r.Status == 200, r.Body);
    }

    private void WithGmp(object settings, Action body)
    {
        SetGmp(settings);
        // The finally block resets every GMP switch even when an assertion in the body fails.
        try { body(); }
        finally { SetGmp(new { enabled = false, signConfig = false, signUsers = false, dual = false, reason = false }); }
    }

    [Fact]
    public void Audit_report_is_a_pdf_in_each_language_and_export_is_csv_and_too_many_rows_give_413()
    {
        // Each language, with detail=1, must give a real PDF, checked by its "%PDF-" header.
        foreach (var lang in new[] { "cs", "en", "de" })
        {
            var pdf = _s.Call("GET", "/api/audit/report?lang=" + lang + "&detail=1");
            Assert.Equal(200, pdf.Status);
            Assert.Equal("application/pdf", pdf.ContentType);
            Assert.StartsWith("%PDF-", pdf.Body);
        }
        // A PDF reader opens the document and finds its text (fonts subset and embedded).
        var msg = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{_s.HttpPort}/api/audit/report?lang=en");
        // The request is sent directly rather than through Call so that the reply's raw bytes can
        // be written to a file.
        msg.Headers.Add("X-Api-Key", _s.AdminKey);
        string file = Path.Combine(_s.DataDir, "report.pdf");
        File.WriteAllBytes(file, _s.Http.Send(msg).Content.ReadAsByteArrayAsync().Result);
        // pdftotext with "-" as its output writes the extracted text to stdout, which is read
        // here; the test needs pdftotext on the machine.
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", file + " -") { RedirectStandardOutput = true });
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("Audit trail", text);

        var csv = _s.Call("GET", "/api/audit/export?lang=en");
        Assert.Equal(200, csv.Status);
        // The export is expected to include LOGIN events, which the fixture's own logins produce.
        Assert.Contains("LOGIN", csv.Body);

        // 50,001 rows in a past period (negative ids keep them out of the hash chain's tail).
        using (var conn = new SQLiteConnection(new Config.ConfigDatabase(Platform.AppPaths.ConfigDb).ConnectionString))
        {
            conn.Open();
            using var cmd = new SQLiteCommand(@"WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 50001)
                INSERT INTO AuditTrail (id, timestamp, event_type, entity_type, entity_key, message, success)
                SELECT -i, '2001-01-01 00:00:00', 'BULK', 'Test', 'x', 'bulk', 1 FROM n", conn);
            cmd.ExecuteNonQuery();
            try
            {
                // A range of one day that holds all 50,001 bulk rows must be refused with 413
                // rather than rendered.
                var big = _s.Call("GET", "/api/audit/report?from=2001-01-01T00:00:00Z&to=2001-01-02T00:00:00Z");
                Assert.Equal(413, big.Status);
            }
            finally
            {
                // The bulk rows are deleted even if the assertion fails, so later reports and
                // chain checks do not see them.
                new SQLiteCommand("DELETE FROM AuditTrail WHERE id < 0", conn).ExecuteNonQuery();
            }
        }
    }

    [Fact]
    public void Signed_change_needs_reason_and_password_is_listed_and_wrong_passwords_lock_signing()
    {
        // A second administrator does the failed signatures, so the lockout falls on that account
        // and not on the main administrator used by other tests.
        string other = NewAdmin("gmp_signer", approver: false);
        WithGmp(new { enabled = true, reason = true, signConfig = true, signUsers = true, signWrite = true }, () =>
        {
            var status = _s.Call("GET", "/api/gmp/status");
            Assert.True(status.Json.GetProperty("active").GetBoolean());
            // A tag whose name ends in "/test" is still a value write, not a test endpoint.
            Assert.Equal(428, _s.Call("POST", "/api/drivers/write/Mqtt.gw.line/test", new { value = "1" }).Status);

            // With reason and signing on, a role change without signature headers is refused with
            // 428 and a GmpRequired error.
            var unsigned = _s.Call("POST", "/api/roles", new { name = "GmpRole1", permissions = new[] { "values.view" } });
            Assert.Equal(428, unsigned.Status);
            Assert.Equal("GmpRequired", unsigned.Json.GetProperty("error").GetString());

            var signed = _s.Call("POST", "/api/roles", new { name = "GmpRole1", permissions = new[] { "values.view" } },
                headers: Sign(ServerFixture.AdminPassword, "New role"));
            Assert.True(signed.Status == 200, signed.Body);
            // The signed change must show up in the signature list with the reason given in its
            // headers.
            var sigs = _s.Call("GET", "/api/gmp/signatures");
            Assert.Contains("New role", sigs.Body);

            // Repeated wrong passwords block signing, then even the right one is refused.
            int last = 0;
            // Six attempts with a wrong password; only the status of the last one is kept and
            // checked.
            for (int i = 0; i < 6; i++)
                last = _s.Call("POST", "/api/roles", new { name = "GmpRole2" }, key: other, headers: Sign("wrong-password")).Status;
            Assert.Equal(403, last);
            // Even the correct password is now refused, which shows that the block is on signing
            // itself and not on the password check.
            var blocked = _s.Call("POST", "/api/roles", new { name = "GmpRole2" }, key: other, headers: Sign(UserPassword));
            Assert.Equal("GmpSignatureBlocked", blocked.Json.GetProperty("error").GetString());
        });
    }

    [Fact]
    public void Dual_approval_queues_a_change_that_a_second_approver_applies_and_the_author_cannot_approve()
    {
        // Both accounts are approvers, so refusing the author's approval shows the rule is about
        // authorship, not about rights.
        string qa = NewAdmin("gmp_qa", approver: true);
        string author = NewAdmin("gmp_author", approver: true);
        WithGmp(new { enabled = true, dual = true }, () =>
        {
            var req = _s.Call("POST", "/api/roles", new { name = "DualRole", permissions = new[] { "values.view" } },
                key: author, headers: Sign(UserPassword, "Dual test"));
            // With dual approval on, the signed change is queued (202) and its pending request id
            // is returned instead of being applied.
            Assert.Equal(202, req.Status);
            long id = req.Json.GetProperty("id").GetInt64();
            Assert.Equal(200, _s.Call("GET", "/api/gmp/pending/" + id, key: qa).Status);
            Assert.Contains("\"items\"", _s.Call("GET", "/api/gmp/pending", key: qa).Body);

            var own = _s.Call("POST", $"/api/gmp/pending/{id}/approve", new { }, key: author, headers: Sign(UserPassword, "ok"));
            // The author's own approval must fail, and the role must still be absent afterwards.
            Assert.NotEqual(200, own.Status);
            Assert.DoesNotContain("DualRole", _s.Call("GET", "/api/roles").Body);

            var ok = _s.Call("POST", $"/api/gmp/pending/{id}/approve", new { }, key: qa, headers: Sign(UserPassword, "ok"));
            Assert.True(ok.Status == 200, ok.Body);
            Assert.Contains("DualRole", _s.Call("GET", "/api/roles").Body);
            // A decided request is not replayed a second time.
            Assert.NotEqual(200, _s.Call("POST", $"/api/gmp/pending/{id}/approve", new { }, key: qa, headers: Sign(UserPassword, "again")).Status);

            // A second queued request tests the rejection path; a rejected request must never
            // create its role.
            var req2 = _s.Call("POST", "/api/roles", new { name = "RejectedRole" }, key: author, headers: Sign(UserPassword, "Dual test"));
            long id2 = req2.Json.GetProperty("id").GetInt64();
            var rej = _s.Call("POST", $"/api/gmp/pending/{id2}/reject", new { note = "Not wanted" }, key: qa, headers: Sign(UserPassword, "no"));
            Assert.True(rej.Status == 200, rej.Body);
            Assert.DoesNotContain("RejectedRole", _s.Call("GET", "/api/roles").Body);
        });
    }

    [Fact]
    public void Chain_verifies_and_reports_an_altered_row()
    {
        // The chain must verify before anything is altered, so a later failure can only come from
        // the edit below.
        Assert.True(_s.Call("GET", "/api/gmp/verify").Json.GetProperty("auditOk").GetBoolean());
        using var conn = new SQLiteConnection(new Config.ConfigDatabase(Platform.AppPaths.ConfigDb).ConnectionString);
        conn.Open();
        // Takes the oldest hashed row; rows without row_hash are not part of the chain.
        long id = Convert.ToInt64(new SQLiteCommand("SELECT MIN(id) FROM AuditTrail WHERE row_hash IS NOT NULL", conn).ExecuteScalar());
        string msg = Convert.ToString(new SQLiteCommand("SELECT message FROM AuditTrail WHERE id = " + id, conn).ExecuteScalar());
        var upd = new SQLiteCommand("UPDATE AuditTrail SET message = @m WHERE id = @id", conn);
        upd.Parameters.AddWithValue("@m", msg + " (altered)");
        upd.Parameters.AddWithValue("@id", id);
        upd.ExecuteNonQuery();
        try
        {
            var v = _s.Call("GET", "/api/gmp/verify").Json;
            Assert.False(v.GetProperty("auditOk").GetBoolean());
            // Verification must name exactly the altered row in auditBadId.
            Assert.Equal(id, v.GetProperty("auditBadId").GetInt64());
        }
        finally
        {
            // The same command is run again with the original message so that the chain verifies
            // for the tests that follow.
            upd.Parameters["@m"].Value = msg;
            upd.ExecuteNonQuery();
        }
    }

    [Fact]
    public void Review_draft_is_signed_stored_listed_and_printed()
    {
        string qa = NewAdmin("gmp_reviewer", approver: true);
        string from = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ"), to = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        // A draft review over the last day can be built by an approver.
        Assert.Equal(200, _s.Call("GET", $"/api/gmp/review/draft?from={from}&to={to}", key: qa).Status);
        var body = new { from, to, result = "ok", conclusion = "No findings." };
        // Saving a review without signature headers is refused with 428; the same body signed is
        // then accepted.
        Assert.Equal(428, _s.Call("POST", "/api/gmp/reviews", body, key: qa).Status);
        var saved = _s.Call("POST", "/api/gmp/reviews", body, key: qa, headers: Sign(UserPassword, "Review"));
        Assert.True(saved.Status == 200, saved.Body);
        Assert.Contains("No findings.", _s.Call("GET", "/api/gmp/reviews", key: qa).Body);
        // The id of the first listed review is used to fetch that review and its PDF.
        var list = _s.Call("GET", "/api/gmp/reviews", key: qa).Json.GetProperty("items");
        long id = list[0].GetProperty("id").GetInt64();
        Assert.Equal(200, _s.Call("GET", "/api/gmp/reviews/" + id, key: qa).Status);
        var pdf = _s.Call("GET", $"/api/gmp/reviews/{id}/pdf", key: qa);
        Assert.Equal("application/pdf", pdf.ContentType);
        Assert.StartsWith("%PDF-", pdf.Body);
    }
}
