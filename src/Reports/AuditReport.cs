/*
 * Turns a list of audit-trail rows into two outputs built from the same data: a
 * semicolon-separated UTF-8 CSV and a landscape PDF listing. Build first serialises the rows with
 * Csv and hashes those exact bytes with Sha256Hex. That hash names the document and appears in the
 * header and every footer, so a printout can be matched to an identical CSV export. The PDF is
 * laid out top-down: a metadata header, a table whose rows may split across pages, then a closing
 * signature section. The running header and footer go on every page last, once the page count is
 * known. Meta selects the language, time zone and readable or verbatim view; a non-null Review
 * switches title, header fields and conclusion to the review variant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DormeLor.Reports
{
    /// <summary>
    /// Stateless apart from the static font cache; every output is derived from the rows and Meta
    /// passed to each call.
    /// </summary>
    internal static class AuditReport
    {
        /// <summary>
        /// One audit record. TimestampUtc stays a string and is parsed only for display. The fields
        /// are written to CSV in declaration order, with Reason and Signature as optional trailing
        /// columns.
        /// </summary>
        public sealed class Row
        {
            public long Id; public string TimestampUtc, User, Event, EntityType, Entity, Message, OldValue, NewValue, ClientIp; public bool Success; public string Reason, Signature;
        }

        // Záznam o přezkoumání audit trailu (21 CFR Part 11 – review; e-podpis záznamu review).
        public sealed class ReviewInfo
        {
            /// <summary>
            /// Id is printed as the review number and SignatureId as the signature number in the
            /// e-signature line.
            /// </summary>
            public long Id; public long SignatureId;
            /// <summary>
            /// Only the exact value "ok" is shown as "no findings"; any other value, including
            /// null, is shown as deviations with the count of Deviations.
            /// </summary>
            public string Result;
            public string Conclusion, ContentHash;
            public string ReviewerName, ReviewerUser, SignedAtUtc, SignatureHash;
            public bool ChainOk;
            /// <summary>
            /// Keyed by Row.Id. A matching row gets a deviation line in its message cell, followed
            /// by ": note" when the value is non-empty, or the bare label when it is empty. The
            /// number of entries feeds the "with deviations (n)" text.
            /// </summary>
            public Dictionary<long, string> Deviations = new Dictionary<long, string>();
        }

        public sealed class Meta
        {
            public string PrintedByUser, PrintedByName, PrintedByRole, ServerName, ProductName, Version, FilterText;
            /// <summary>
            /// "en" selects index 1 and "de" index 2 of every Tx entry; any other value, including
            /// null, falls back to the Czech strings at index 0.
            /// </summary>
            public string Lang = "cs";
            /// <summary>
            /// Feeds the document id stamp, PDF creation date, printed-at line, printer signature
            /// box and the offset shown in the time-zone field.
            /// </summary>
            public DateTimeOffset PrintedAt = DateTimeOffset.Now;
            /// <summary>
            /// Every timestamp shown in the PDF is converted from UTC into this zone; the CSV keeps
            /// the stored strings unchanged.
            /// </summary>
            public TimeZoneInfo Zone = TimeZoneInfo.Local;
            /// <summary>
            /// True prints message, old/new values, event and entity verbatim; false routes them
            /// through AuditText for readable wording.
            /// </summary>
            public bool Detailed;
            /// <summary>
            /// A non-null value turns the listing into a review report: "AR-" id prefix, review
            /// title, extra header fields, deviation marks and an electronic conclusion.
            /// </summary>
            public ReviewInfo Review;
        }

        /// <summary>
        /// Each key maps to three strings in the fixed order Czech, English, German, chosen by L;
        /// {0}-style placeholders are filled with invariant formatting.
        /// </summary>
        static readonly Dictionary<string, string[]> Tx = new Dictionary<string, string[]>
        {
            { "title",       new [] { "Audit trail – výpis záznamů", "Audit trail – record listing", "Audit-Trail – Protokollauszug" } },
            { "page",        new [] { "Strana {0} z {1}", "Page {0} of {1}", "Seite {0} von {1}" } },
            { "printed",     new [] { "Vytiskl: {0}", "Printed by: {0}", "Gedruckt von: {0}" } },
            { "printedAt",   new [] { "Datum a čas tisku: {0}", "Printed on: {0}", "Druckdatum: {0}" } },
            { "doc",         new [] { "Dokument č.", "Document no.", "Dokument-Nr." } },
            { "server",      new [] { "Server", "Server", "Server" } },
            { "system",      new [] { "Systém / verze", "System / version", "System / Version" } },
            { "tz",          new [] { "Časové pásmo", "Time zone", "Zeitzone" } },
            { "filter",      new [] { "Filtr", "Filter", "Filter" } },
            { "nofilter",    new [] { "žádný – úplný audit trail", "none – complete audit trail", "keiner – vollständiger Audit-Trail" } },
            { "view",        new [] { "Zobrazení", "View", "Darstellung" } },
            { "view.readable", new [] { "čitelné – názvy událostí a jen změněné položky (staré → nové); doslovné hodnoty jsou v elektronické kopii (CSV)", "readable – event names and changed items only (old → new); verbatim values are in the electronic copy (CSV)", "lesbar – Ereignisnamen und nur geänderte Einträge (alt → neu); wörtliche Werte in der elektronischen Kopie (CSV)" } },
            { "view.raw",    new [] { "podrobné – záznamy doslovně jako v elektronické kopii (CSV)", "detailed – records verbatim as in the electronic copy (CSV)", "ausführlich – Einträge wörtlich wie in der elektronischen Kopie (CSV)" } },
            { "period",      new [] { "Období záznamů", "Record period", "Zeitraum der Einträge" } },
            { "idrange",     new [] { "Rozsah ID záznamů", "Record ID range", "ID-Bereich" } },
            { "count",       new [] { "Počet záznamů", "Number of records", "Anzahl Einträge" } },
            { "sha",         new [] { "SHA-256 elektronické kopie (CSV)", "SHA-256 of the electronic copy (CSV)", "SHA-256 der elektronischen Kopie (CSV)" } },
            { "intro",       new [] { "Výpis je vytvořen automaticky ze zabezpečeného audit trailu serveru. Záznamy pořizuje systém sám (čas, uživatel, akce, původní a nová hodnota) a v aplikaci je nelze měnit ani mazat. Záznamy jsou řazeny chronologicky. Elektronickou kopii (CSV) se stejným filtrem lze ověřit podle uvedeného otisku SHA-256.",
                                     "This listing is generated automatically from the server's secure audit trail. Records are created by the system itself (time, user, action, old and new value) and cannot be modified or deleted in the application. Records are in chronological order. The electronic copy (CSV) with the same filter can be verified against the SHA-256 fingerprint above.",
                                     "Dieser Auszug wird automatisch aus dem gesicherten Audit-Trail des Servers erzeugt. Die Einträge erstellt das System selbst (Zeit, Benutzer, Aktion, alter und neuer Wert); sie können in der Anwendung weder geändert noch gelöscht werden. Die Einträge sind chronologisch sortiert. Die elektronische Kopie (CSV) mit demselben Filter lässt sich anhand des SHA-256-Fingerabdrucks prüfen." } },
            { "c.id",        new [] { "ID", "ID", "ID" } },
            { "c.time",      new [] { "Čas", "Time", "Zeit" } },
            { "c.user",      new [] { "Uživatel", "User", "Benutzer" } },
            { "c.event",     new [] { "Událost", "Event", "Ereignis" } },
            { "c.obj",       new [] { "Objekt", "Object", "Objekt" } },
            { "c.msg",       new [] { "Zpráva / změna (původní → nová)", "Message / change (old → new)", "Meldung / Änderung (alt → neu)" } },
            { "c.ip",        new [] { "IP adresa", "IP address", "IP-Adresse" } },
            { "c.res",       new [] { "Výsledek", "Result", "Ergebnis" } },
            { "ok",          new [] { "OK", "OK", "OK" } },
            { "fail",        new [] { "CHYBA", "FAILED", "FEHLER" } },
            { "system.user", new [] { "(systém)", "(system)", "(System)" } },
            { "none",        new [] { "Žádné záznamy neodpovídají filtru.", "No records match the filter.", "Keine Einträge entsprechen dem Filter." } },
            { "end",         new [] { "Konec výpisu – počet záznamů: {0}, počet stran: {1}.", "End of listing – records: {0}, pages: {1}.", "Ende des Auszugs – Einträge: {0}, Seiten: {1}." } },
            { "footer1",     new [] { "Dokument {0} · SHA-256 {1}… · {2} {3} · server {4}", "Document {0} · SHA-256 {1}… · {2} {3} · server {4}", "Dokument {0} · SHA-256 {1}… · {2} {3} · Server {4}" } },
            { "footer2",     new [] { "Tištěná kopie elektronického záznamu. Platnost ověřte proti elektronické kopii (SHA-256).",
                                     "Printed copy of an electronic record. Verify against the electronic copy (SHA-256).",
                                     "Gedruckte Kopie eines elektronischen Datensatzes. Gegen die elektronische Kopie (SHA-256) prüfen." } },
            { "initials",    new [] { "Parafa:", "Initials:", "Kürzel:" } },
            { "sig.title",   new [] { "Podpisy", "Signatures", "Unterschriften" } },
            { "sig.decl",    new [] { "Podpisem potvrzuji, že jsem uvedený výpis audit trailu přezkoumal(a) a výsledek přezkoumání odpovídá zápisu níže.",
                                     "By signing, I confirm that I have reviewed the audit trail listing above and that the review result is recorded below.",
                                     "Mit meiner Unterschrift bestätige ich, dass ich den obigen Audit-Trail-Auszug geprüft habe und das Prüfergebnis unten vermerkt ist." } },
            { "sig.printed",  new [] { "Vytiskl", "Printed by", "Gedruckt von" } },
            { "sig.reviewed", new [] { "Přezkoumal (review audit trailu)", "Reviewed by (audit trail review)", "Geprüft von (Audit-Trail-Review)" } },
            { "sig.approved", new [] { "Schválil", "Approved by", "Freigegeben von" } },
            { "sig.name",    new [] { "Jméno:", "Name:", "Name:" } },
            { "sig.role",    new [] { "Funkce:", "Function:", "Funktion:" } },
            { "sig.date",    new [] { "Datum:", "Date:", "Datum:" } },
            { "sig.sign",    new [] { "Podpis:", "Signature:", "Unterschrift:" } },
            { "sig.result",  new [] { "Výsledek přezkoumání / nálezy:", "Review result / findings:", "Prüfergebnis / Befunde:" } },
            { "reason",      new [] { "Důvod", "Reason", "Grund" } },
            { "esig",        new [] { "E-podpis", "E-signature", "E-Signatur" } },
            { "rv.title",    new [] { "Přezkum audit trailu – protokol", "Audit trail review – report", "Audit-Trail-Review – Protokoll" } },
            { "rv.no",       new [] { "Přezkum č.", "Review no.", "Review-Nr." } },
            { "rv.result",   new [] { "Výsledek přezkumu", "Review result", "Prüfergebnis" } },
            { "rv.ok",       new [] { "bez nálezu", "no findings", "ohne Befund" } },
            { "rv.devs",     new [] { "s odchylkami ({0})", "with deviations ({0})", "mit Abweichungen ({0})" } },
            { "rv.chain",    new [] { "Integrita audit trailu (řetěz otisků)", "Audit trail integrity (hash chain)", "Integrität des Audit-Trails (Hash-Kette)" } },
            { "rv.chainok",  new [] { "ověřena – žádný záznam nebyl změněn ani smazán", "verified – no record was modified or deleted", "geprüft – kein Eintrag wurde geändert oder gelöscht" } },
            { "rv.chainbad", new [] { "PORUŠENA – viz ověření integrity v aplikaci", "BROKEN – see the integrity check in the application", "VERLETZT – siehe Integritätsprüfung in der Anwendung" } },
            { "rv.hash",     new [] { "SHA-256 přezkoumaných záznamů", "SHA-256 of the reviewed records", "SHA-256 der geprüften Einträge" } },
            { "rv.deviation",new [] { "ODCHYLKA", "DEVIATION", "ABWEICHUNG" } },
            { "rv.conclusion",new [] { "Závěr přezkumu:", "Review conclusion:", "Schlussfolgerung:" } },
            { "rv.esig",     new [] { "Elektronicky podepsáno (21 CFR 11.50): {0} ({1}), význam „přezkoumáno“, {2}; podpis č. {3}, otisk {4}…",
                                     "Electronically signed (21 CFR 11.50): {0} ({1}), meaning “reviewed”, {2}; signature no. {3}, fingerprint {4}…",
                                     "Elektronisch unterschrieben (21 CFR 11.50): {0} ({1}), Bedeutung „geprüft“, {2}; Signatur Nr. {3}, Fingerabdruck {4}…" } },
            { "rv.electronic",new [] { "elektronicky – viz níže", "electronically – see below", "elektronisch – siehe unten" } },
        };

        /// <summary>
        /// Used for the PDF Title property, the first-page heading and the running header, so all
        /// three switch together when a review is attached.
        /// </summary>
        static string Ttl(Meta m) => m.Review != null ? L(m, "rv.title") : L(m, "title");

        // GMP podpisové atributy (důvod + e-podpis) připojované k záznamu v tabulce.
        static string WithGmp(string msg, Row r, Meta m)
        {
            // Each of the up to three additions goes on its own line, and a newline is added only
            // when text already precedes it. For example, message "" with Reason "typo" gives
            // "Reason: typo"; message "x" gives "x\nReason: typo". Wrap later breaks on these
            // newlines.
            if (!string.IsNullOrEmpty(r.Reason)) msg = msg + (msg.Length > 0 ? "\n" : "") + L(m, "reason") + ": " + r.Reason;
            if (!string.IsNullOrEmpty(r.Signature)) msg = msg + (msg.Length > 0 ? "\n" : "") + L(m, "esig") + ": " + r.Signature;
            // Marks rows the reviewer flagged; done in both views, since this runs after the
            // view-specific message is built.
            if (m.Review != null && m.Review.Deviations.TryGetValue(r.Id, out var dev))
                msg = msg + (msg.Length > 0 ? "\n" : "") + L(m, "rv.deviation") + (string.IsNullOrEmpty(dev) ? "" : ": " + dev);
            return msg;
        }

        static string L(Meta m, string key, params object[] args)
        {
            // Maps the language code to the column index of the Tx arrays.
            int i = m.Lang == "en" ? 1 : m.Lang == "de" ? 2 : 0;
            string s = Tx[key][i];
            // Without arguments the template is returned untouched, so string.Format never runs on
            // it. With arguments, formatting uses invariant culture, so a count of 1234 in "end"
            // prints as "1234" with no group separator. An unknown key throws KeyNotFoundException
            // from the dictionary lookup.
            return args.Length == 0 ? s : string.Format(CultureInfo.InvariantCulture, s, args);
        }

        // Jeden zdroj dat pro CSV (elektronický záznam) i PDF (papírová tisková forma).
        public static byte[] Csv(IList<Row> rows)
        {
            // The reason and signature columns are added only when at least one row carries either
            // value, so every line has the same column count. An export without any signed rows
            // has 11 columns.
            bool withSig = false;
            foreach (var r in rows) { if (!string.IsNullOrEmpty(r.Reason) || !string.IsNullOrEmpty(r.Signature)) { withSig = true; break; } }
            // The header line ends in a bare LF, like every record line.
            var sb = new StringBuilder("id;timestamp_utc;user;event;entity_type;entity;message;old_value;new_value;client_ip;success" + (withSig ? ";reason;signature" : "") + "\n");
            foreach (var r in rows)
            {
                // Fields follow the header order. Id is formatted invariantly, each text field
                // goes through E, and Success is written as 1 or 0.
                sb.Append(r.Id.ToString(CultureInfo.InvariantCulture)).Append(';')
                  .Append(E(r.TimestampUtc)).Append(';').Append(E(r.User)).Append(';').Append(E(r.Event)).Append(';').Append(E(r.EntityType)).Append(';')
                  .Append(E(r.Entity)).Append(';').Append(E(r.Message)).Append(';').Append(E(r.OldValue)).Append(';').Append(E(r.NewValue)).Append(';')
                  .Append(E(r.ClientIp)).Append(';').Append(r.Success ? '1' : '0');
                if (withSig) sb.Append(';').Append(E(r.Reason)).Append(';').Append(E(r.Signature));
                sb.Append('\n');
            }
            // UTF-8 without a byte-order mark. The SHA-256 in the PDF is taken over exactly these
            // bytes, so any change to column order, escaping, line endings or encoding changes
            // every hash and document id.
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        static string E(string v)
        {
            // Null becomes an empty field. A value is quoted only when it contains ';', '"', CR or
            // LF, and its inner quotes are doubled; for example a"b;c becomes "a""b;c".
            v = v ?? "";
            return v.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }

        public static string Sha256Hex(byte[] data)
        {
            // Returns 64 lowercase hex characters, two per hash byte via "x2"; Build takes
            // prefixes of this string for the document id and the footers.
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(data)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ----------------------------------------------------------------- build

        const double W = 841.89, H = 595.28, M = 36;
        /// <summary>
        /// The page is W × H = 841.89 × 595.28 points (A4 landscape) with margin M = 36, and y
        /// grows downward. Body content lies between y = 84 and BodyBottom = 545.28; the running
        /// header sits above and the footer below. The literal 805.89 used throughout equals W − M,
        /// the right edge.
        /// </summary>
        const double BodyTop = 84, BodyBottom = H - 50;
        /// <summary>
        /// Colours are RGB triples in the 0–1 range handed to the drawing calls.
        /// </summary>
        static readonly double[] Ink = { 0.067, 0.094, 0.153 };
        static readonly double[] Muted = { 0.40, 0.44, 0.50 };
        static readonly double[] Rule = { 0.80, 0.83, 0.87 };
        static readonly double[] HeadBg = { 0.906, 0.925, 0.957 };
        static readonly double[] Zebra = { 0.973, 0.978, 0.988 };
        static readonly double[] Bad = { 0.80, 0.11, 0.11 };
        static readonly double[] Accent = { 0.118, 0.227, 0.541 };
        /// <summary>
        /// Font bytes by file name, shared by all Build calls and only touched inside the lock in
        /// LoadFont.
        /// </summary>
        static readonly Dictionary<string, byte[]> _fontCache = new Dictionary<string, byte[]>();

        /// <summary>
        /// Column heading and width in points; the width is writable so Build can give the last
        /// column the leftover space.
        /// </summary>
        sealed class Col { public string Title; public double W; public Col(string t, double w) { Title = t; W = w; } }

        public static byte[] Build(IList<Row> rows, Meta m, out string docId, out string sha)
        {
            // The CSV is produced first because its hash is needed for the document id, metadata
            // and footers before any page is drawn.
            var bytes = Csv(rows);
            sha = Sha256Hex(bytes);
            // Prefix "AR-" for a review and "AT-" otherwise, then PrintedAt in its own offset as
            // yyyyMMdd-HHmmss, then the first six hash digits upper-cased. A hash starting
            // "3fa9c1" gives the suffix "-3FA9C1", so two prints of the same rows in the same
            // second share an id.
            docId = (m.Review != null ? "AR-" : "AT-") + m.PrintedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + sha.Substring(0, 6).ToUpperInvariant();

            var doc = new PdfDocument
            {
                Title = Ttl(m) + " – " + docId,
                Author = m.PrintedByName + " (" + m.PrintedByUser + ")",
                Subject = m.ProductName + " – " + m.ServerName,
                Keywords = "audit trail; 21 CFR Part 11; EU GMP Annex 11; SHA-256 " + sha,
                Creator = m.ProductName + " " + m.Version,
                Created = m.PrintedAt,
            };
            // Both fonts come from embedded resources. The regular face is used for body text; the
            // bold face for headings, header values and failed result cells.
            var font = doc.AddFont(LoadFont("DejaVuSans.ttf"), "DejaVuSans");
            var bold = doc.AddFont(LoadFont("DejaVuSans-Bold.ttf"), "DejaVuSans-Bold");

            // The fixed widths sum to 722 points; the result column starts at 0 and is sized
            // below.
            var cols = new[]
            {
                new Col(L(m, "c.id"), 40), new Col(L(m, "c.time"), 92), new Col(L(m, "c.user"), 78),
                new Col(L(m, "c.event"), 100), new Col(L(m, "c.obj"), 120), new Col(L(m, "c.msg"), 222),
                new Col(L(m, "c.ip"), 70), new Col(L(m, "c.res"), 0)
            };

            double tableWidth = 0; foreach (var c in cols) tableWidth += c.W;
            // 805.89 − 36 − 722 = 47.89 points, so the table runs exactly from the left margin to
            // the right edge.
            cols[cols.Length - 1].W = (W - M) - M - tableWidth; // absorb remainder

            PdfPage page = null;
            double y = 0;
            // Only resets y to BodyTop. When a table continues onto the new page, drawHead must
            // follow, as the row loop does.
            Action newPage = () => { page = doc.AddPage(W, H); y = BodyTop; };
            // Each wrapped text line takes 9.2 points. cellPY = 3 pads the top, bottom and left of
            // every cell.
            const double rowH = 9.2, cellPY = 3.0, lineGap = rowH;
            Action drawHead = () =>
            {
                const double bh = 15.2;
                // The heading band is 15.2 points high and its titles are drawn single-line with
                // the same 3-point inset as the cells.
                page.FillRect(M, y, 805.89 - M, bh, HeadBg);
                double x = M;
                foreach (var c in cols) { page.Text(bold, 7.4, x + cellPY, y + cellPY + 7.4, c.Title, Ink); x += c.W; }
                page.Line(M, y + bh, 805.89, y + bh, Rule, 0.6);
                y += bh;
            };

            // The first page also carries the document header, drawn before the table.
            newPage();

            // ----- header (first page only) -----
            page.Text(bold, 15, M, y + 14, Ttl(m), Ink);
            // Space taken by the 15-point title.
            y += 26;
            // Period and ID range come from the first and last row as passed; nothing is sorted
            // here, so the caller's order determines them.
            var first = rows.Count > 0 ? Local(rows[0].TimestampUtc, m) : "–";
            var last = rows.Count > 0 ? Local(rows[rows.Count - 1].TimestampUtc, m) : "–";
            var meta = new List<string[]>
            {
                new[] { L(m, "doc"), docId },
                new[] { L(m, "server"), m.ServerName },
                new[] { L(m, "system"), m.ProductName + " " + m.Version },
                new[] { L(m, "tz"), ZoneText(m) },
                new[] { L(m, "filter"), string.IsNullOrWhiteSpace(m.FilterText) ? L(m, "nofilter") : m.FilterText },
                new[] { L(m, "view"), m.Detailed ? L(m, "view.raw") : L(m, "view.readable") },
                new[] { L(m, "period"), rows.Count > 0 ? first + "  –  " + last : "–" },
                new[] { L(m, "idrange"), rows.Count > 0 ? rows[0].Id + " – " + rows[rows.Count - 1].Id : "–" },
                new[] { L(m, "count"), rows.Count.ToString("N0", CultureInfo.GetCultureInfo(m.Lang == "en" ? "en-US" : m.Lang == "de" ? "de-DE" : "cs-CZ")) },
                new[] { L(m, "sha"), sha }
            };
            // The review number goes in at index 1, right after the document number; result,
            // hash-chain status and reviewed-content hash are appended at the end.
            if (m.Review != null)
            {
                var rv = m.Review;
                meta.Insert(1, new[] { L(m, "rv.no"), rv.Id.ToString(CultureInfo.InvariantCulture) });
                // For example, two Deviations entries with a Result other than "ok" print "with
                // deviations (2)".
                meta.Add(new[] { L(m, "rv.result"), rv.Result == "ok" ? L(m, "rv.ok") : L(m, "rv.devs", rv.Deviations.Count) });
                meta.Add(new[] { L(m, "rv.chain"), rv.ChainOk ? L(m, "rv.chainok") : L(m, "rv.chainbad") });
                meta.Add(new[] { L(m, "rv.hash"), rv.ContentHash ?? "" });
            }
            // Labels go at the margin and values 190 points to the right, in bold, wrapped to
            // 805.89 − 190 − 36 = 579.89 points. Each value line advances y by 12, and the label
            // appears only beside the first line.
            foreach (var kv in meta)
            {
                page.Text(font, 8.5, M, y + 9, kv[0], Muted);
                foreach (var line in Wrap(bold, 8.5, kv[1], 805.89 - 190 - M))
                {
                    page.Text(bold, 8.5, M + 190, y + 9, line, Ink);
                    y += 12;
                }
            }
            y += 4;
            // The explanatory paragraph is wrapped over the full body width and followed by extra
            // space before the table.
            foreach (var line in Wrap(font, 8.0, L(m, "intro"), 805.89 - M))
            {
                page.Text(font, 8.0, M, y + 8, line, Muted);
                y += 10.5;
            }
            y += 8;
            // The table heading on the first page follows the metadata directly.
            drawHead();

            // An empty listing still gets a table heading, this message, "–" for period and ID
            // range, and the normal closing section.
            if (rows.Count == 0)
            {
                page.Text(font, 9, M + 3, y + 14, L(m, "none"), Muted);
                y += 22;
            }

            int idx = 0;
            foreach (var r in rows)
            {
                string message, evName, entName;
                // The verbatim view adds an "old → new" line when either value is present and
                // shows a missing side as "–"; Old "5" with New "" gives "5 → –". The object cell
                // joins type and entity as "Type: Entity", or shows whichever one exists.
                if (m.Detailed)
                {
                    message = r.Message ?? "";
                    if (!string.IsNullOrEmpty(r.OldValue) || !string.IsNullOrEmpty(r.NewValue))
                        message += (message.Length > 0 ? "\n" : "") + (string.IsNullOrEmpty(r.OldValue) ? "–" : r.OldValue) + " → " + (string.IsNullOrEmpty(r.NewValue) ? "–" : r.NewValue);
                    evName = r.Event;
                    entName = string.IsNullOrEmpty(r.EntityType) ? r.Entity : r.EntityType + (string.IsNullOrEmpty(r.Entity) ? "" : ": " + r.Entity);
                }
                else
                {
                    // The readable view delegates wording of the message, event and object to
                    // AuditText in the report language.
                    message = Reports.AuditText.Detail(r.Message, r.OldValue, r.NewValue, m.Lang);
                    evName = Reports.AuditText.Event(r.Event, m.Lang);
                    entName = Reports.AuditText.Object(r.Event, r.EntityType, r.Entity, r.User, m.Lang);
                }
                // Reason, e-signature and deviation lines are appended in either view.
                message = WithGmp(message ?? "", r, m);
                var cells = new[]
                {
                    r.Id.ToString(CultureInfo.InvariantCulture), Local(r.TimestampUtc, m),
                    string.IsNullOrEmpty(r.User) ? L(m, "system.user") : r.User,
                    evName, entName,
                    message, r.ClientIp, r.Success ? L(m, "ok") : L(m, "fail")
                };
                // Each cell is wrapped to its column width minus 6 points of padding. A failed
                // result is measured in bold so the wrap matches how it is drawn. maxLines is the
                // height of the tallest cell.
                var lines = new List<string>[cols.Length];
                int maxLines = 1;
                for (int i = 0; i < cols.Length; i++)
                {
                    lines[i] = Wrap(i == cols.Length - 1 && !r.Success ? bold : font, 7.4, cells[i], cols[i].W - 2 * cellPY);
                    maxLines = Math.Max(maxLines, lines[i].Count);
                }
                // A record is drawn in slices of whole lines, so a tall record can continue across
                // pages.
                int printed = 0;
                while (printed < maxLines)
                {
                    // Whole lines that still fit above BodyBottom; at y = 500 this is
                    // floor((545.28 − 500 − 6) / 9.2) = floor(4.27) = 4.
                    int capacity = (int)Math.Floor((BodyBottom - y - 2 * cellPY) / lineGap);
                    // Starts a new page when nothing fits, or when fewer than min(remaining, 3)
                    // lines fit on a page that already holds content. This avoids leaving a one-
                    // or two-line fragment at the bottom. On a fresh page y = 99.2, so the second
                    // test is false and the loop cannot repeat forever. Capacity there is
                    // floor(440.08 / 9.2) = 47 lines, and longer cells simply continue on the next
                    // page.
                    if (capacity < 1 || (capacity < Math.Min(maxLines - printed, 3) && y > BodyTop + 40))
                    {
                        newPage(); drawHead();
                        continue;
                    }
                    // Draws as many of the remaining lines as fit on this page.
                    int take = Math.Min(capacity, maxLines - printed);
                    double rowHeight = take * lineGap + 2 * cellPY;
                    // Shading follows the record index rather than the slice, so every part of a
                    // split record keeps the same background.
                    if (idx % 2 == 1) page.FillRect(M, y, 805.89 - M, rowHeight, Zebra);
                    double x = M;
                    for (int c = 0; c < cols.Length; c++)
                    {
                        bool isResult = c == cols.Length - 1;
                        var f = isResult && !r.Success ? bold : font;
                        var col = isResult && !r.Success ? Bad : Ink;
                        // Each column prints only its own lines within the current slice window;
                        // shorter cells just stop early.
                        for (int li = printed; li < Math.Min(printed + take, lines[c].Count); li++)
                            page.Text(f, 7.4, x + cellPY, y + cellPY + 7.4 + (li - printed) * lineGap, lines[c][li], col);
                        x += cols[c].W;
                    }
                    // A thin rule closes every slice, including the partial slice at a page
                    // bottom.
                    page.Line(M, y + rowHeight, 805.89, y + rowHeight, Rule, 0.3);
                    y += rowHeight;
                    printed += take;
                }
                idx++;
            }

            // ----- závěr + podpisy / review -----
            var concl = new List<string>();
            // Builds the review conclusion: the bold result line, the written conclusion, and the
            // e-signature line. The signature time is converted into Zone, and SignatureHash is
            // cut to 16 characters, kept whole if shorter, and empty if null.
            if (m.Review != null)
            {
                var rv = m.Review;
                concl.AddRange(Wrap(bold, 8, L(m, "rv.result") + ": " + (rv.Result == "ok" ? L(m, "rv.ok") : L(m, "rv.devs", rv.Deviations.Count)), 805.89 - M));
                concl.AddRange(Wrap(font, 8, L(m, "rv.conclusion") + " " + rv.Conclusion, 805.89 - M));
                concl.AddRange(Wrap(font, 8, L(m, "rv.esig", rv.ReviewerName, rv.ReviewerUser, Local(rv.SignedAtUtc, m), rv.SignatureId, (rv.SignatureHash ?? "").Length >= 16 ? rv.SignatureHash.Substring(0, 16) : (rv.SignatureHash ?? "")), 805.89 - M));
            }
            // Height of each of the three signature boxes.
            const double blockH = 118;
            // Estimated height of the closing section: 178 points plus 10.5 per conclusion line.
            // If it would cross BodyBottom, the whole section moves to a fresh page without a
            // table heading, so it is never split. For example, 3 lines give 209.5, and at y = 320
            // the check is 320 + 30 + 209.5 = 559.5 > 545.28.
            double closingHeight = 178 + concl.Count * 10.5;
            if (y + 30 + closingHeight > BodyBottom) newPage();
            y += 14;
            // Read after the last possible page break, and no page is added later, so the count in
            // the end line matches the final total.
            int totalPages = doc.Pages.Count;
            page.Text(bold, 8.5, M, y + 8, L(m, "end", rows.Count, totalPages), Ink);
            y += 18;

            page.Text(bold, 11, M, y + 11, L(m, "sig.title"), Accent);
            y += 18;
            foreach (var line in Wrap(font, 8, L(m, "sig.decl"), 805.89 - M))
            {
                page.Text(font, 8, M, y + 8, line, Muted);
                y += 10.5;
            }
            y += 6;
            // Three equal boxes with 14-point gaps: (805.89 − 36 − 28) / 3 ≈ 247.30 points each.
            double gap = 14, bw = (805.89 - M - 2 * gap) / 3.0;
            // The printer's box shows PrintedAt in its own offset, not converted into Zone.
            string stamp = m.PrintedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Each block holds heading, name, role and date. The reviewer block is filled only for
            // a review, with a fixed role "QA". The approver block is always left blank for
            // handwriting.
            var blocks = new[]
            {
                new[] { L(m, "sig.printed"), m.PrintedByName, m.PrintedByRole, stamp },
                m.Review != null
                    ? new[] { L(m, "sig.reviewed"), m.Review.ReviewerName ?? "", "QA", Local(m.Review.SignedAtUtc, m) }
                    : new[] { L(m, "sig.reviewed"), "", "", "" },
                new[] { L(m, "sig.approved"), "", "", "" }
            };
            for (int b = 0; b < 3; b++)
            {
                double bx = M + b * (bw + gap);
                page.StrokeRect(bx, y, bw, blockH, Rule, 0.8);
                page.FillRect(bx, y, bw, 18, HeadBg);
                page.Text(bold, 8.5, bx + 6, y + 12.5, blocks[b][0], Ink);
                var labels = new[] { L(m, "sig.name"), L(m, "sig.role"), L(m, "sig.date"), L(m, "sig.sign") };
                for (int i = 0; i < 4; i++)
                {
                    // Field lines sit 36, 58, 80 and 102 points below the box top. Only name, role
                    // and date receive text; the signature line stays empty except for the
                    // electronic-signature note in the reviewer box.
                    double ly = y + 36 + i * 22;
                    page.Text(font, 8.0, bx + 6, ly, labels[i], Muted);
                    page.Line(bx + 62, ly + 2, bx + bw - 8, ly + 2, Rule, 0.6);
                    if (i < 3 && !string.IsNullOrEmpty(blocks[b][i + 1]))
                        page.Text(font, 8.0, bx + 66, ly - 1, blocks[b][i + 1], Ink);
                    if (i == 3 && b == 1 && m.Review != null)
                        page.Text(font, 7.5, bx + 66, ly - 1, L(m, "rv.electronic"), Accent);
                }
            }
            y += blockH + 10;
            // A review prints its conclusion lines, first in bold. Without a review, a labelled
            // result field with two blank rules is left for handwriting.
            if (concl.Count > 0)
            {
                for (int k = 0; k < concl.Count; k++)
                {
                    page.Text(k == 0 ? bold : font, 8, M, y + 8, concl[k], Ink);
                    y += 10.5;
                }
            }
            else
            {
                page.Text(font, 8, M, y + 8, L(m, "sig.result"), Muted);
                page.Line(M + 150, y + 10, 805.89, y + 10, Rule, 0.6);
                page.Line(M, y + 10 + 16, 805.89, y + 10 + 16, Rule, 0.6);
            }

            // ----- running title + page numbers on every page -----
            int pageCount = doc.Pages.Count;
            // The gradient is created once against the first page, and its returned name is reused
            // for the logo on every page.
            var logoGradient = doc.AddLinearGradient(doc.Pages[0], M, BodyTop - 62, 70, 56, new[] { 0.133, 0.827, 0.933 }, new[] { 0.388, 0.4, 0.945 });
            // When the display name is empty or equals the user name, it shows "user (role)";
            // otherwise it shows "name (user, role)".
            string by = string.IsNullOrWhiteSpace(m.PrintedByName) || m.PrintedByName == m.PrintedByUser
                ? m.PrintedByUser + " (" + m.PrintedByRole + ")"
                : m.PrintedByName + " (" + m.PrintedByUser + ", " + m.PrintedByRole + ")";
            // Print time with its explicit offset, such as "UTC+02:00", from Offset.
            string printedAt = m.PrintedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " (" + Offset(m.PrintedAt.Offset) + ")";
            // Header and footer are drawn only after all content exists, because "Page i of n"
            // needs the final page count.
            for (int i = 0; i < pageCount; i++)
            {
                var p = doc.Pages[i];
                Logo(p, M, BodyTop - 62, 34, logoGradient);
                p.Text(bold, 14, 80, BodyTop - 46, "Brirevan INDUSTRY", Ink);
                p.Text(font, 9, 80, BodyTop - 32, Ttl(m), Muted);
                p.TextRight(bold, 10, 805.89, BodyTop - 50, L(m, "page", i + 1, pageCount), Ink);
                p.TextRight(font, 7.8, 805.89, BodyTop - 38, L(m, "printed", by), Muted);
                p.TextRight(font, 7.8, 805.89, BodyTop - 28, L(m, "printedAt", printedAt), Muted);
                p.Line(M, BodyTop - 18, 805.89, BodyTop - 18, Accent, 1.2);
                p.Line(M, BodyBottom + 10, 805.89, BodyBottom + 10, Rule, 0.6);
                // The footer repeats the document id and the first 16 hash digits on every sheet,
                // so a single loose page can still be matched to its CSV.
                p.Text(font, 6.8, M, BodyBottom + 20, L(m, "footer1", docId, sha.Substring(0, 16), m.ProductName, m.Version, m.ServerName), Muted);
                p.Text(font, 6.8, M, BodyBottom + 29, L(m, "footer2"), Muted);
                // Initials label and a line at the right of the footer, printed on each page.
                p.TextRight(font, 7.5, 805.89 - 70, BodyBottom + 25, L(m, "initials"), Muted);
                p.Line(805.89 - 66, BodyBottom + 27, 805.89, BodyBottom + 27, Muted, 0.6);
            }

            return doc.Save();
        }


        // ----------------------------------------------------------------- helpers

        static void Logo(PdfPage p, double x, double yTop, double size, string gradient)
        {
            // The logo is defined on an 80 × 80 grid. The cm matrix scales it by size / 80 and
            // flips y, so grid y grows downward like the layout, then moves its top to p.Height −
            // yTop. Size 34 gives k = 0.425. q…Q restores the graphics state afterwards.
            double k = size / 80.0;
            var sb = new StringBuilder();
            sb.Append("q ").Append(PdfDocument.N(k)).Append(" 0 0 ").Append(PdfDocument.N(-k)).Append(' ')
              .Append(PdfDocument.N(x)).Append(' ').Append(PdfDocument.N(p.Height - yTop)).Append(" cm\n");
            // Corner radius 18 in grid units; 0.5523 is the usual cubic-Bézier factor for
            // approximating a quarter circle.
            double r = 18, kk = r * 0.5523;
            sb.Append("0.043 0.063 0.125 rg ")
              .Append(F("{0} 0 m {1} 0 l {2} 0 80 {3} 80 {0} c 80 {1} l 80 {2} {2} 80 {1} 80 c {0} 80 l {3} 80 0 {2} 0 {1} c 0 {0} l 0 {3} {3} 0 {0} 0 c f\n", r, 80 - r, 80 - r + kk, r - kk))
              .Append("1 0 0 1 4 4 cm /Pattern CS /").Append(gradient).Append(" SCN 5 w 1 j 1 J\n")
              .Append("36 2 m 65 19 l 65 53 l 36 70 l 7 53 l 7 19 l h S\n")
              .Append("48 22 m 26 22 l 26 50 l 48 50 l S 26 36 m 42 36 l S\n");
            // Three filled circles with radius 4.5 in grid units, each with its own fill colour.
            sb.Append(Circle(48, 22, 4.5, "0.133 0.827 0.933"))
              .Append(Circle(42, 36, 4.5, "0.231 0.51 0.965"))
              .Append(Circle(48, 50, 4.5, "0.388 0.4 0.945"));
            sb.Append("Q");
            p.Raw(sb.ToString());
        }

        static string Circle(double cx, double cy, double r, string rgb)
        {
            // The circle is four cubic Bézier quarter arcs, starting and ending at (cx + r, cy),
            // using the same 0.5523 control-point factor.
            double kk = r * 0.5523;
            return rgb + " rg " + F(
                "{0} {1} m {0} {2} {3} {4} {5} {4} c {6} {4} {7} {2} {7} {1} c {7} {8} {6} {9} {5} {9} c {3} {9} {0} {8} {0} {1} c f\n",
                cx + r, cy, cy + kk, cx + kk, cy + r, cx, cx - kk, cx - r, cy - kk, cy - r);
        }

        /// <summary>
        /// Every number goes through PdfDocument.N before invariant formatting, so a placeholder
        /// repeated in fmt repeats identical text.
        /// </summary>
        static string F(string fmt, params double[] v)
        {
            var o = new object[v.Length];
            for (int i = 0; i < v.Length; i++) o[i] = PdfDocument.N(v[i]);
            return string.Format(CultureInfo.InvariantCulture, fmt, o);
        }

        /// <summary>
        /// CR characters are removed and the text is split on LF, so each embedded newline forces a
        /// new line. Within a paragraph, words are added greedily while the measured width fits.
        /// </summary>
        static List<string> Wrap(PdfFont f, double size, string text, double width)
        {
            var lines = new List<string>();
            foreach (var para in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var cur = new StringBuilder();
                foreach (var word in para.Split(' '))
                {
                    string w = word;
                    var test = cur.Length == 0 ? w : cur + " " + w;
                    if (f.Width(test, size) <= width) { cur.Clear().Append(test); continue; }
                    // The word does not fit after the current line, so the current line is emitted
                    // and the word starts a new one.
                    if (cur.Length > 0) { lines.Add(cur.ToString()); cur.Clear(); }
                    // A single word wider than the column is cut repeatedly. Each cut shortens the
                    // prefix one character at a time until it fits, but never below one character.
                    // A long hash in a narrow cell thus becomes several full lines plus a shorter
                    // remainder.
                    while (f.Width(w, size) > width && w.Length > 1)
                    {
                        int cut = w.Length - 1;
                        while (cut > 1 && f.Width(w.Substring(0, cut), size) > width) cut--;
                        lines.Add(w.Substring(0, cut));
                        w = w.Substring(cut);
                    }
                    // The last fitting piece of the word becomes the start of the next line.
                    cur.Append(w);
                }
                // Each paragraph yields at least one line, even when empty, so blank lines keep
                // their vertical space and null text gives a single empty line.
                lines.Add(cur.ToString());
            }
            if (lines.Count == 0) lines.Add("");
            return lines;
        }

        static string Local(string utc, Meta m)
        {
            // A string without an offset is taken as UTC, and one with an offset is normalised to
            // UTC, before conversion into Zone. Unparsable text is shown as stored, and null
            // becomes "".
            if (DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                return TimeZoneInfo.ConvertTimeFromUtc(t, m.Zone).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return utc ?? "";
        }

        static string ZoneText(Meta m)
        {
            // The offset is taken at print time, so rows from the other side of a daylight-saving
            // change show their own converted time while this label shows the print-time offset.
            var o = m.Zone.GetUtcOffset(m.PrintedAt);
            string lbl = m.Lang == "en" ? "server local time" : m.Lang == "de" ? "Ortszeit des Servers" : "místní čas serveru";
            string kopie = m.Lang == "en" ? "electronic copy in UTC" : m.Lang == "de" ? "elektronische Kopie in UTC" : "elektronická kopie v UTC";
            return lbl + " – " + m.Zone.Id + " (" + Offset(o) + "); " + kopie;
        }

        /// <summary>
        /// Hours and minutes are printed as absolute two-digit values after the sign; −5:30 gives
        /// "UTC-05:30".
        /// </summary>
        static string Offset(TimeSpan o)
            => "UTC" + (o < TimeSpan.Zero ? "-" : "+") + Math.Abs(o.Hours).ToString("00") + ":" + Math.Abs(o.Minutes).ToString("00");

        static byte[] LoadFont(string file)
        {
            // The lock serialises lookups and inserts on the shared dictionary across concurrent
            // Build calls.
            lock (_fontCache)
            {
                if (_fontCache.TryGetValue(file, out var cached)) return cached;
                // Reads the embedded resource "fonts/" + file once and caches the bytes. A missing
                // resource throws FileNotFoundException and nothing is cached.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("fonts/" + file))
                {
                    if (s == null) throw new FileNotFoundException("Chybí vložené písmo " + file);
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    var data = ms.ToArray();
                    _fontCache[file] = data;
                    return data;
                }
            }
        }
    }
}
