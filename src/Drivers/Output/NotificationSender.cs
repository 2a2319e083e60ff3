/*
 * Reads notification settings from the configuration database, keeps a list of notification
 * contacts, and sends alerts as SMS through an HTTP gateway and as e-mail over SMTP. Contacts are
 * stored as JSON under ContactsKey and parsed by regular expressions; when that key is absent,
 * they are built from older recipient keys. LoadSms and LoadMail choose recipients by contact id
 * and by the blocks a tag belongs to. SendSms resolves recipients, checks the API key and stores
 * the certificate pin in a static field, then sends one blocking request per recipient. The probe,
 * status and credit calls let the configuration tool test the gateway and show its certificate
 * fingerprint for confirmation; the network methods report failure as false plus an error text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using DormeLor.Config;

namespace DormeLor.Drivers.Output;

public static class NotificationSender
{
    /* SMS brána mívá self-signed certifikát. Důvěru proto nedělá .NET, ale uživatel:
       v OPCConf ("Ověřit bránu") si zobrazí SHA-256 otisk certifikátu a potvrdí ho.
       Uložený otisk se pak porovnává s certifikátem, který přijde na spojení. */
    private const string UntrustedCertError =
        "Certifikát SMS brány není důvěryhodný – v OPCConf (Notifikace → SMS) klikněte Ověřit bránu a potvrďte otisk certifikátu.";

    /* Klient pro odesílání SMS. */
    static readonly HttpClient _http = new(NewGatewayHandler()) { Timeout = TimeSpan.FromSeconds(15) };

    /* Dotaz na stav a kredit jde přes modem a může trvat desítky sekund - proto delší timeout. */
    static readonly HttpClient _statusHttp = new(NewGatewayHandler()) { Timeout = TimeSpan.FromSeconds(45) };

    /* Otisk potvrzeného certifikátu brány (normalizovaný tvar XX:XX:…), prázdný = žádný. */
    static volatile string _gatewayPin = "";

    /* Certifikát se přijme, když projde běžné ověření, nebo když jeho SHA-256 otisk
       souhlasí s otiskem uloženým v konfiguraci. */
    static HttpClientHandler NewGatewayHandler() => new()
    {
        ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
        {
            // Both gateway clients use this callback: a certificate that passes normal validation
            // is accepted; otherwise only an exact pin match lets the connection through.
            if (errors == SslPolicyErrors.None) return true;
            if (cert is null) return false;
            // The volatile field is read once into a local, so the length check and the comparison
            // see the same value even if UsePin runs at the same moment.
            var pin = _gatewayPin;
            // An empty pin rejects every certificate with policy errors. The ordinal comparison
            // needs the canonical uppercase colon form, which is why UsePin normalizes the stored
            // value first.
            return pin.Length > 0 && string.Equals(pin, CertFingerprint(cert.RawData), StringComparison.Ordinal);
        },
    };

    /* SHA-256 otisk certifikátu ve tvaru BC:80:A4:D4:... */
    public static string CertFingerprint(byte[] rawCert)
    {
        // SHA-256 over the certificate's DER bytes gives 32 bytes.
        var h = SHA256.HashData(rawCert);
        // Each byte becomes two uppercase hex digits with colons between them, so the result
        // always has 95 characters, the same form NormalizeFingerprint produces.
        return string.Join(":", h.Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /* Sjednotí zápis otisku - uživatel ho může zadat s dvojtečkami, mezerami nebo
       malými písmeny. Z 64 hex znaků se složí kanonický tvar XX:XX:…, jinak prázdný. */
    public static string NormalizeFingerprint(string? fp)
    {
        // Only hex digits are kept and then upper-cased, so "bc 80:a4-d4…" and "BC80A4D4…" give
        // the same digit string.
        var hex = new string((fp ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        // Exactly 64 digits (32 bytes) are regrouped as pairs joined by colons; 63 or 65 digits
        // give "", which callers treat as no pin.
        return hex.Length == 64
            ? string.Join(":", Enumerable.Range(0, 32).Select(i => hex.Substring(i * 2, 2)))
            : "";
    }

    /* Nastaví otisk z konfigurace pro ověřování certifikátu brány. */
    static void UsePin(SmsGatewayConfig? cfg)
        => _gatewayPin = NormalizeFingerprint(cfg?.TlsFingerprint);

    /// <summary>
    /// The whole InnerException chain is walked, because a TLS failure during an HTTP call usually
    /// arrives wrapped inside an outer exception.
    /// </summary>
    static bool IsCertError(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is AuthenticationException) return true;
        return false;
    }

    /// <summary>
    /// Whether this key exists decides whether contacts or the older notify.sms.* and
    /// notify.mail.to settings supply recipients in LoadSms and LoadMail.
    /// </summary>
    public const string ContactsKey = "notify.contacts";

    /* Kontakty jsou uložené jako JSON pod ContactsKey.
       null = JSON ještě neexistuje (teprve bude migrace). */
    public static List<NotifyContact>? LoadContacts(ConfigDatabase? db)
    {
        // A null database or a missing key gives null. A stored value, even a blank one, gives a
        // list (possibly empty), so a blank value still counts as migrated and the older keys are
        // ignored.
        var raw = db?.GetSystemSetting(ContactsKey);
        return raw is null ? null : ParseContacts(raw);
    }

    /// <summary>
    /// Returns the stored contacts when they exist. Otherwise it builds a list from
    /// notify.sms.recipients, notify.sms.to and notify.mail.to; this method returns that list
    /// without writing it back.
    /// </summary>
    public static List<NotifyContact> LoadContactsOrMigrate(ConfigDatabase? db)
    {
        var done = LoadContacts(db);
        if (done != null) return done;

        var list = new List<NotifyContact>();
        // Maps each migrated phone number to its contact, comparing case-insensitively.
        var byPhone = new Dictionary<string, NotifyContact>(StringComparer.OrdinalIgnoreCase);

        /* Dřívější seznam SMS příjemců s aktivní volbou: pole "Jméno" neslo celé jméno. */
        foreach (var old in ParseRecipients(db?.GetSystemSetting("notify.sms.recipients", "")))
        {
            // The last space splits a full name: "Anna Marie Nová" gives FirstName "Anna Marie"
            // and LastName "Nová", while "Eva" keeps an empty LastName. Inactive old recipients
            // are kept, with NotifySms set to false.
            var name = old.Name ?? "";
            var last = "";
            var sp = name.Trim().LastIndexOf(' ');           /* "Jan Novák" → Jan , Novák */
            if (sp > 0) { last = name.Trim()[(sp + 1)..]; name = name.Trim()[..sp]; }
            var c = new NotifyContact { FirstName = name.Trim(), LastName = last, Phone = old.Phone, NotifySms = old.Active };
            // A repeated phone number overwrites its map entry, but both contacts stay in the
            // list.
            list.Add(c); byPhone[old.Phone] = c;
        }

        /* Bez seznamu příjemců se převezmou čísla z notify.sms.to - jinak by notifikace
           zůstala zapnutá, ale bez příjemce. */
        if (list.Count == 0)
            foreach (var to in (db?.GetSystemSetting("notify.sms.to", "") ?? "").Split(new[] { ',', ';' }))
                if (!string.IsNullOrWhiteSpace(to) && !byPhone.ContainsKey(to.Trim()))
                    list.Add(new NotifyContact { Phone = to.Trim(), NotifySms = true });

        // Each address becomes its own e-mail-only contact, even when the same person also has an
        // SMS contact. This runs regardless of which SMS source was used.
        foreach (var to in (db?.GetSystemSetting("notify.mail.to", "") ?? "").Split(new[] { ',', ';' }))
            if (!string.IsNullOrWhiteSpace(to))
                list.Add(new NotifyContact { Email = to.Trim(), NotifyEmail = true });

        // Migrated entries get ids here, so Filter can select them by id just like stored
        // contacts.
        EnsureContactIds(list);
        return list;
    }

    /* Jeden kontakt = jeden {…} bez složených závorek uvnitř (string hodnoty je nemají). */
    public static List<NotifyContact> ParseContacts(string? json)
    {
        // A null or blank text gives an empty list, not null.
        var list = new List<NotifyContact>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        // Each brace-free {…} is one object; the array brackets and the commas between objects are
        // never looked at. For example, [{"id":"a",…},{"id":"b",…}] yields two matches.
        foreach (Match m in Regex.Matches(json, @"\{[^{}]*\}"))
        {
            // Missing text fields become "" after trimming. A boolean counts as true only when
            // written as true or 1.
            var c = new NotifyContact
            {
                Id         = (JsonField(m.Value, "id")        ?? "").Trim(),
                FirstName  = (JsonField(m.Value, "firstName") ?? "").Trim(),
                LastName   = (JsonField(m.Value, "lastName")  ?? "").Trim(),
                Email      = (JsonField(m.Value, "email")     ?? "").Trim(),
                Phone      = (JsonField(m.Value, "phone")     ?? "").Trim(),
                NotifyEmail = IsTrue(JsonField(m.Value, "notifyEmail")),
                NotifySms  = IsTrue(JsonField(m.Value, "notifySms")),
                AllBlocks  = JsonField(m.Value, "allBlocks") != "false",   /* chybějící = celý systém */
                Blocks     = ParseBlockList(JsonField(m.Value, "blocks")),
            };
            // Entries with neither e-mail nor phone are dropped, the same rule ContactsToJson uses
            // when writing.
            if (c.Email.Length > 0 || c.Phone.Length > 0) list.Add(c);
        }
        // Stored data that lacks ids, or repeats them, gets fresh ids on every load.
        EnsureContactIds(list);
        return list;
    }

    /* Id dodá každé položce která ho nemá, a duplicity srovná. Volá se při načtení
       i před uložením. Uložený seznam už id má, takže běžně je bez efektu. */
    public static void EnsureContactIds(List<NotifyContact> list)
    {
        // First pass: the first occurrence of each non-blank id is kept, compared
        // case-insensitively. Later repeats are cleared so the second pass regenerates them; with
        // two contacts both "C1", the second gets a new id.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in list)
            if (!string.IsNullOrWhiteSpace(c.Id) && !used.Add(c.Id)) c.Id = "";   /* duplicitní id dostane nové */

        /* Deterministické Id ze samotného kontaktu (e-mail + telefon). */
        foreach (var c in list)
        {
            // Ids kept by the first pass are already in the used set and stay unchanged.
            if (!string.IsNullOrWhiteSpace(c.Id)) continue;
            string Core;
            using (var crypto = SHA1.Create())
            {
                var h = crypto.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    (c.Email ?? "").Trim().ToLowerInvariant() + "|" + (c.Phone ?? "").Replace(" ", "")));
                // The first 4 hash bytes become 8 lowercase hex digits after a "c", so an id is 9
                // characters long.
                Core = "c" + BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant();
            }
            // If the id is already taken, for example by two contacts with the same e-mail and
            // phone, the suffixes "-2", "-3", … are tried until one is free.
            var cand = Core; var n = 2;
            while (!used.Add(cand)) cand = Core + "-" + (n++);
            c.Id = cand;
        }
    }

    /* Seznam id oddělený čárkou, středníkem nebo mezerou. Prázdné = všichni. */
    public static HashSet<string> ParseIdList(string? ids)
    {
        // "a, b;c d" gives {a, b, c, d}, compared case-insensitively. Null or blank input gives an
        // empty set, which Filter treats as no id restriction.
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in (ids ?? "").Split(new[] { ',', ';', ' ' }))
            if (!string.IsNullOrWhiteSpace(p))
                s.Add(p.Trim());
        return s;
    }

    /* Bloky se v JSONu ukládají jako "1,2,3" ve stringu. */
    public static List<int> ParseBlockList(string? s)
    {
        // "3, 1;3 x" gives [3, 1]: order is kept, repeats and non-integers are skipped, and null
        // gives an empty list.
        var list = new List<int>();
        foreach (var p in (s ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p.Trim(), System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int b) && !list.Contains(b))
                list.Add(b);
        return list;
    }

    /* Zjistí, zda tag patří do některého z daných bloků. Nastavuje ho zbytek aplikace. */
    public static Func<IEnumerable<int>, string, bool>? TagInBlocks;

    /// <summary>
    /// Decides whether a contact is notified for a tag.
    /// </summary>
    public static bool ContactSeesTag(NotifyContact c, string? itemId)
    {
        // A contact that covers all blocks, or a notification without a tag, is always visible.
        if (c.AllBlocks || itemId is null) return true;
        var f = TagInBlocks;
        // A block-restricted contact sees the tag only if the delegate has been assigned and the
        // contact lists at least one block. While TagInBlocks is unset, no restricted contact is
        // notified for any tag.
        return f is not null && c.Blocks.Count > 0 && f(c.Blocks, itemId);
    }

    /* Výběr kontaktů: podle id (prázdné = všichni) a podle bloků tagu. */
    static IEnumerable<NotifyContact> Filter(
        List<NotifyContact> contacts, HashSet<string>? onlyIds, string? itemId)
        => contacts.Where(c =>
               (onlyIds is null || onlyIds.Count == 0 || onlyIds.Contains(c.Id)) &&
               ContactSeesTag(c, itemId));

    /// <summary>
    /// Writes the format that ParseContacts reads: strings escaped by JsonEscape, booleans
    /// unquoted, and blocks as a quoted comma list such as "1,2,3". A null sequence gives "[]".
    /// </summary>
    public static string ContactsToJson(IEnumerable<NotifyContact> contacts)
    {
        var sb = new System.Text.StringBuilder("[");
        bool first = true;
        foreach (var c in contacts ?? new List<NotifyContact>())
        {
            if (c is null) continue;                   /* null položka by jinak shodila celý zápis */
            // Contacts without e-mail and phone are left out, so they disappear on the next load
            // as well.
            if (string.IsNullOrWhiteSpace(c.Email) && string.IsNullOrWhiteSpace(c.Phone)) continue;
            // The comma is written only between objects actually written, so skipped entries leave
            // no ",," behind.
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"id\":\"").Append(JsonEscape(c.Id ?? "")).Append('"')
              .Append(",\"firstName\":\"").Append(JsonEscape(c.FirstName ?? "")).Append('"')
              .Append(",\"lastName\":\"").Append(JsonEscape(c.LastName ?? "")).Append('"')
              .Append(",\"email\":\"").Append(JsonEscape(c.Email ?? "")).Append('"')
              .Append(",\"phone\":\"").Append(JsonEscape(c.Phone ?? "")).Append('"')
              .Append(",\"notifyEmail\":").Append(c.NotifyEmail ? "true" : "false")
              .Append(",\"notifySms\":").Append(c.NotifySms ? "true" : "false")
              .Append(",\"allBlocks\":").Append(c.AllBlocks ? "true" : "false")
              .Append(",\"blocks\":\"").Append(string.Join(",", c.Blocks ?? new List<int>())).Append("\"}");
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// The comparison is exact and case-sensitive: "True" or "yes" count as false.
    /// </summary>
    static bool IsTrue(string? v) => v == "true" || v == "1";

    /// <summary>
    /// No id or tag filter, so every contact with SMS enabled and a phone number is included.
    /// </summary>
    public static SmsGatewayConfig? LoadSms(ConfigDatabase db) => LoadSms(db, null, null);

    /* Existují-li kontakty, příjemci SMS se berou z nich (s filtrem podle id a tagu)
       a notify.sms.to se už nepoužije. */
    public static SmsGatewayConfig? LoadSms(ConfigDatabase? db, HashSet<string>? onlyIds, string? itemId)
    {
        // With no database the result is null, and SendSms then reports that the SMS configuration
        // is unavailable.
        if (db is null) return null;
        // Stored keys are read first, and the local gateway is then applied if the URL is blank.
        var cfg = LoadSmsCore(db);
        var contacts = LoadContacts(db);          /* jednou — ne dvojité načtení */
        if (contacts != null)
        {
            // Recipients built from contacts replace the list parsed from notify.sms.recipients.
            // Every one is Active and named by its FullName.
            cfg.Recipients = Filter(contacts, onlyIds, itemId)
                .Where(c => c.NotifySms && !string.IsNullOrWhiteSpace(c.Phone))
                .Select(c => new SmsRecipient { Name = c.FullName, Phone = c.Phone, Active = true }).ToList();
            // ResolveRecipients falls back to To when the list is empty. Clearing To means a
            // filter that matches no contacts yields no recipients and an error, instead of
            // sending to the old numbers.
            cfg.To = "";                           /* jinak by se čísla načítala z obou zdrojů */
        }
        return cfg;
    }

    /* Adresář lokální SMS brány nainstalované na stejném stroji. */
    public const string LocalGatewayEtc = "/etc/brirevan-sms-gateway";

    /// <summary>
    /// SendSms, SendOneSms and FetchGatewayPath return or throw this same text when the header name
    /// or the key is missing.
    /// </summary>
    public const string MissingApiKeyError = "Není zadán API klíč SMS brány (OPCConf → Notifikace → SMS).";

    /* Najde lokální bránu (jen Linux): API klíč z api_key, port z gateway.env (výchozí 8080). */
    public static bool TryDetectLocalGateway(out string? url, out string? apiKey)
    {
        // Both outputs are null on every false return.
        url = null; apiKey = null;
        // Outside Linux no local gateway is looked for.
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            var keyFile = Path.Combine(LocalGatewayEtc, "api_key");
            // Without the key file no local gateway is assumed.
            if (!File.Exists(keyFile)) return false;
            var key = File.ReadAllText(keyFile).Trim();
            // A trimmed key shorter than 16 characters is rejected.
            if (key.Length < 16) return false;
            // 8080 applies when gateway.env is missing or has no usable SMSGW_PORT line.
            var port = 8080;
            var envFile = Path.Combine(LocalGatewayEtc, "gateway.env");
            if (File.Exists(envFile))
                foreach (var rawLine in File.ReadAllLines(envFile))
                {
                    /* Jen SMSGW_PORT - ostatní klíče s podobným začátkem se nečtou. */
                    if (rawLine.StartsWith("SMSGW_PORT=", StringComparison.Ordinal) &&
                        int.TryParse(rawLine[11..].Trim(), out var p) && p is >= 0 and < 65536)
                        port = p;
                }
            if (port == 0) return false;
            url = "http://127.0.0.1:" + port + "/send";
            apiKey = key;
            return true;
        }
        catch { return false; }
    }

    /* Prázdná URL v konfiguraci → použije se lokální brána, je-li nalezena. */
    static void ApplyLocalGateway(SmsGatewayConfig? cfg)
    {
        // An explicitly configured URL always wins; the local gateway only fills a blank one.
        if (cfg is null || !string.IsNullOrWhiteSpace(cfg.Url)) return;
        if (!TryDetectLocalGateway(out var url, out var key) || url is null) return;
        cfg.Url = url;
        // A key and header set in the database are kept; only blank ones are filled from the
        // detected gateway.
        if (string.IsNullOrWhiteSpace(cfg.ApiKey)) cfg.ApiKey = key;
        if (string.IsNullOrWhiteSpace(cfg.ApiKeyHeader)) cfg.ApiKeyHeader = DefaultSmsApiKeyHeader;
        // Marks the settings as coming from the local gateway.
        cfg.LocalGateway = true;
    }

    static SmsGatewayConfig? LoadSmsCore(ConfigDatabase db)
    {
        // The database is read before ApplyLocalGateway, so a blank stored URL is resolved before
        // callers check Url.
        var cfg = LoadSmsFromDb(db);
        ApplyLocalGateway(cfg);
        return cfg;
    }

    public const string DefaultSmsUrl = "";
    public const string DefaultSmsMethod = "POST";
    public const string DefaultSmsApiKeyHeader = "X-API-Key";
    public const string DefaultSmsApiKey = "";
    public const string DefaultSmsTo = "";
    public const string DefaultSmsContentType = "application/json";
    /// <summary>
    /// Subst replaces the four placeholders {phone}, {message}, {name} and {source}. With a JSON
    /// content type their values are JSON-escaped, so quotes in a message cannot break this body.
    /// </summary>
    public const string DefaultSmsBody = "{\"phone\":\"{phone}\",\"message\":\"{message}\",\"recipient\":\"{name}\",\"source\":\"{source}\"}";
    /// <summary>
    /// Inserted wherever a template contains {source}.
    /// </summary>
    public const string SourceName = "INDUSTRY";

    /// <summary>
    /// Builds the SMS settings from individual notify.sms.* keys.
    /// </summary>
    static SmsGatewayConfig LoadSmsFromDb(ConfigDatabase db) => new()
    {
        Enabled     = Eq(db.GetSystemSetting("notify.sms.enabled", "false"), "true"),

        /* Výchozí hodnoty platí jen tam, kde klíč v DB chybí. */
        Url         = db.GetSystemSetting("notify.sms.url", "") ?? "",
        Method      = db.GetSystemSetting("notify.sms.method", DefaultSmsMethod) ?? DefaultSmsMethod,

        User        = db.GetSystemSetting("notify.sms.user", "") ?? "",
        Password    = db.GetSystemSetting("notify.sms.password", "") ?? "",

        ApiKeyHeader = db.GetSystemSetting("notify.sms.apiKeyHeader", DefaultSmsApiKeyHeader) ?? "",
        ApiKey      = db.GetSystemSetting("notify.sms.apiKey", "") ?? "",
        TlsFingerprint = db.GetSystemSetting("notify.sms.tlsFingerprint", "") ?? "",

        To          = db.GetSystemSetting("notify.sms.to", "") ?? "",
        Recipients  = ParseRecipients(db.GetSystemSetting("notify.sms.recipients", "")),

        BodyTemplate = db.GetSystemSetting("notify.sms.bodyTemplate", DefaultSmsBody) ?? DefaultSmsBody,
        ContentType  = db.GetSystemSetting("notify.sms.contentType", DefaultSmsContentType) ?? DefaultSmsContentType,

        /* Interval dotazu na stav brány (0 = vypnuto). */
        StatusIntervalSec = ParseInterval(db.GetSystemSetting("notify.sms.statusIntervalSec", null)),
    };

    /// <summary>
    /// Used when the interval key is missing or not an integer.
    /// </summary>
    public const int DefaultSmsStatusIntervalSec = 20;

    /* Dotaz jde na modem - kratší interval než 5 s se nepovolí. */
    public const int MinSmsStatusIntervalSec = 5;

    /// <summary>
    /// "" or "abc" gives 20, "0" or "-3" gives 0 (status polling off), "3" gives 5, and "30" gives
    /// 30.
    /// </summary>
    static int ParseInterval(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return DefaultSmsStatusIntervalSec;
        if (!int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out var v)) return DefaultSmsStatusIntervalSec;
        if (v <= 0) return 0;   /* vědomé 0 = vypnuto, ne výchozí hodnota */
        // Values 1–4 are raised to 5, the value of MinSmsStatusIntervalSec.
        return v < 5 ? 5 : v;
    }

    /// <summary>
    /// Reads the older recipient list; objects are found the same way as in ParseContacts.
    /// </summary>
    public static List<SmsRecipient> ParseRecipients(string? json)
    {
        var list = new List<SmsRecipient>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        foreach (Match m in Regex.Matches(json, @"\{[^{}]*\}"))
        {
            var obj    = m.Value;
            var name   = JsonField(obj, "name");
            var phone  = JsonField(obj, "phone");
            var active = JsonField(obj, "active");
            // Objects without a phone number are skipped.
            if (string.IsNullOrWhiteSpace(phone)) continue;
            list.Add(new SmsRecipient
            {
                Name   = name ?? "",
                Phone  = phone!.Trim(),
                Active = active is null || active == "true" || active == "1"
            });
        }
        return list;
    }

    /// <summary>
    /// Finds the value of one key inside a single object text.
    /// </summary>
    static string? JsonField(string obj, string key)
    {
        // "key":"string"
        var m = Regex.Match(obj, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        // Quoted form first: escaped quotes inside are allowed and then unescaped, so "name":"A
        // \"B\"" gives A "B".
        if (m.Success) return JsonUnescape(m.Groups[1].Value);
        // "key":literal  (žádné čárky/složené/hranaté závorky)
        m = Regex.Match(obj, "\"" + key + "\"\\s*:\\s*([^,}\\s]+)");
        // Unquoted form: the text up to a comma, a brace or whitespace, so "active":true gives
        // "true" and "n": 12} gives "12". A key that is absent gives null.
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /* Inverze JsonEscape. */
    static string JsonUnescape(string s)
    {
        // Reverses JsonEscape.
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // Ordinary characters, and a backslash that is the last character, are copied
            // unchanged.
            if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
            var c = s[++i];
            switch (c)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4),
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out var cp))
                    { sb.Append((char)cp); i += 4; }
                    break;
                default: sb.Append(c); break;   /* " a \ a / se připojí bez lomítka. */
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// No id or tag filter, so every contact with e-mail enabled is addressed.
    /// </summary>
    public static MailConfig? LoadMail(ConfigDatabase db) => LoadMail(db, null, null);

    public static MailConfig? LoadMail(ConfigDatabase? db, HashSet<string>? onlyIds, string? itemId)
    {
        if (db is null) return null;
        // A missing key reads as "587"; a non-number, 0 or a negative number also gives 587.
        if (!int.TryParse(db.GetSystemSetting("notify.mail.port", "587"), out var port) || port <= 0) port = 587;
        // Read once, and used below both to choose the source of To and to filter it.
        var contacts = LoadContacts(db);        /* jednou */
        return new MailConfig
        {
            /* Existují-li kontakty, adresáti se berou z nich (s filtrem); jinak
               z dřívějšího čárkovaného textu notify.mail.to. */
            To = (contacts is null
                ? (db.GetSystemSetting("notify.mail.to", "") ?? "")
                : string.Join(", ", Filter(contacts, onlyIds, itemId)
                    .Where(c => c.NotifyEmail && !string.IsNullOrWhiteSpace(c.Email)).Select(c => c.Email))),

            /* Prázdná šablona = výchozí. */
            SubjectTemplate = NonEmpty(db.GetSystemSetting("notify.mail.subjectTemplate"), DefaultMailSubject),
            BodyTemplate    = NonEmpty(db.GetSystemSetting("notify.mail.bodyTemplate"),    DefaultMailBody),
            Enabled  = Eq(db.GetSystemSetting("notify.mail.enabled", "false"), "true"),
            Host     = db.GetSystemSetting("notify.mail.host", "") ?? "",
            Port     = port,
            Ssl      = Eq(db.GetSystemSetting("notify.mail.ssl", "true"), "true"),
            User     = db.GetSystemSetting("notify.mail.user", "") ?? "",
            Password = db.GetSystemSetting("notify.mail.password", "") ?? "",
            From     = db.GetSystemSetting("notify.mail.from", "") ?? "",
        };
    }

    /* cfg může být null (= SMS konfigurace nedostupná) → chybová hláška, ne NRE. */
    public static bool SendSms(SmsGatewayConfig? cfg, string message, string? overridePhone, out string? error)
    {
        // Cleared first so that a true return always comes with a null error.
        error = null;
        if (cfg is null)  { error = "SMS konfigurace není k dispozici"; return false; }
        // The URL is checked before recipients are resolved.
        if (string.IsNullOrWhiteSpace(cfg.Url)) { error = "URL SMS brány není nastavena"; return false; }

        // A non-blank overridePhone replaces the whole list, for example for a test message.
        var recipients = ResolveRecipients(cfg, overridePhone);
        // Checked before the API key, so a missing recipient is reported first.
        if (recipients.Count == 0) { error = "Není zadán žádný aktivní příjemce"; return false; }
        /* Bez API klíče by brána požadavek odmítla - hlásí se to rovnou. */
        if (!HasApiKey(cfg)) { error = MissingApiKeyError; return false; }

        // The pin goes into a static field that both clients' handlers read; the value from the
        // most recent call applies.
        UsePin(cfg);
        bool anyFail = false;
        var errs = new List<string>();
        // Each recipient is sent separately, and one failure does not stop the rest. With three
        // recipients where the second gets HTTP 401, the first and third are sent, and the result
        // is false with the error "number2: HTTP 401 Unauthorized …".
        foreach (var r in recipients)
        {
            try { SendOneSms(cfg, r, message); }
            catch (Exception ex) { anyFail = true; errs.Add(r.Phone + ": " + Flatten(ex)); }
        }
        if (anyFail) error = string.Join("; ", errs);
        // True only when every recipient succeeded.
        return !anyFail;
    }

    /* Zadané číslo nahradí celý seznam; jinak aktivní příjemci ze seznamu,
       a když je prázdný, čísla z 'notify.sms.to'. */
    public static List<SmsRecipient> ResolveRecipients(SmsGatewayConfig cfg, string? overridePhone)
    {
        // Builds the list of numbers to send to.
        var list = new List<SmsRecipient>();
        if (!string.IsNullOrWhiteSpace(overridePhone))
        {
            // The override number is the only recipient, with an empty Name.
            list.Add(new SmsRecipient { Phone = overridePhone!.Trim(), Name = "", Active = true });
            return list;
        }
        /* Defenzivně — hodnota může teoreticky přijít ze starší/ručně upravené DB jako null. */
        if (cfg.Recipients is not null)
            foreach (var r in cfg.Recipients)
                if (r != null && r.Active && !string.IsNullOrWhiteSpace(r.Phone)) list.Add(r);
        // With no active list entries, notify.sms.to is split on commas and semicolons: "a, b;;c"
        // gives three recipients.
        if (list.Count == 0)         /* seznam prázdný = dřívější nastavení */
            foreach (var p in (cfg.To ?? "").Split(new[] { ',', ';' }))
                if (!string.IsNullOrWhiteSpace(p))
                    list.Add(new SmsRecipient { Phone = p.Trim(), Name = "", Active = true });
        return list;
    }

    /// <summary>
    /// Both a header name and a key are required. An empty stored header name therefore counts as a
    /// missing key unless the local gateway fills it.
    /// </summary>
    static bool HasApiKey(SmsGatewayConfig? cfg)
        => cfg is not null && !string.IsNullOrWhiteSpace(cfg.ApiKeyHeader) && !string.IsNullOrWhiteSpace(cfg.ApiKey);

    /// <summary>
    /// Throws on any failure; SendSms catches the exception and records it per recipient.
    /// </summary>
    static void SendOneSms(SmsGatewayConfig cfg, SmsRecipient? recipient, string message)
    {
        // Checked again for callers that do not go through SendSms.
        if (!HasApiKey(cfg)) throw new InvalidOperationException(MissingApiKeyError);
        // Only "GET" (in any case) sends a GET; every other method value sends POST.
        var get = string.Equals(cfg.Method, "GET", StringComparison.OrdinalIgnoreCase);

        /* Šablona URL s {placeholdery} (url-encoded) — povolena v GET i POST. */
        var urlStr = Subst(cfg.Url, recipient!, message, EscapeMode.Url);

        // URL placeholders were filled with Uri.EscapeDataString values, so the message "a b&c"
        // appears in the URL as "a%20b%26c".
        using var req = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, urlStr);

        if (!string.IsNullOrEmpty(cfg.User))
        {
            // HTTP Basic credentials: "user:password" as UTF-8 in Base64, sent only when User is
            // set.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.User + ":" + cfg.Password));
            req.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic);
        }
        // The header name is trimmed; the key value is sent as stored.
        if (!string.IsNullOrWhiteSpace(cfg.ApiKeyHeader) && !string.IsNullOrEmpty(cfg.ApiKey))
            req.Headers.TryAddWithoutValidation(cfg.ApiKeyHeader.Trim(), cfg.ApiKey);

        /* Tělo + Content-Type jen u POST. Content-Type se nastavuje přímo na obsahu. */
        if (!get)
        {
            // Parameters are cut off, so "application/json; charset=utf-8" gives
            // "application/json".
            var mt = MediaType(cfg.ContentType);
            // Escaping follows the media type: application/json gives JSON escaping,
            // application/x-www-form-urlencoded gives URL escaping, and text/plain inserts values
            // unchanged.
            var escMode = mt.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 ? EscapeMode.Json
                        : mt.IndexOf("form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0 ? EscapeMode.Url
                        : EscapeMode.None;
            var body = Subst(cfg.BodyTemplate ?? "", recipient!, message, escMode);
            // The body is encoded as UTF-8.
            req.Content = new StringContent(body, Encoding.UTF8, mt);
            // StringContent adds a charset parameter; this header is replaced with the bare media
            // type, so the request declares no charset while the bytes stay UTF-8.
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mt);
        }

        // Waits synchronously through the 15-second client; a timeout or connection failure
        // surfaces as an exception.
        var resp = _http.SendAsync(req).GetAwaiter().GetResult();
        // Any non-2xx status becomes an exception carrying the status code, the reason and up to
        // 200 characters of the response body.
        if (!resp.IsSuccessStatusCode)
        {
            string snippet = "";
            // Failing to read the error body is ignored, so the status code is still reported.
            try { snippet = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); } catch { }
            throw new Exception($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} {Truncate(snippet, 200)}");
        }
    }

    /* Timeout TCP spojení a TLS handshaku při zkoušce dostupnosti brány. */
    const int ProbeTimeoutMs = 4000;

    /* Zkouška dostupnosti brány: TCP spojení, u HTTPS navíc otisk certifikátu a zda je důvěryhodný. */
    public static bool ProbeSmsGateway(SmsGatewayConfig? cfg, out string status)
        => ProbeSmsGateway(cfg, out status, out _, out _);

    /// <summary>
    /// Besides the status text, returns the certificate fingerprint and whether it is trusted, so
    /// the configuration tool can show the fingerprint for confirmation.
    /// </summary>
    public static bool ProbeSmsGateway(SmsGatewayConfig? cfg,
                                       out string status,
                                       out string? tlsFingerprint,
                                       out bool tlsTrusted)
    {
        // Stays null and false unless an HTTPS handshake returns a certificate.
        tlsFingerprint = null;
        tlsTrusted = false;

        // Invalid settings or an unreachable host end the probe here with ProbeTcp's status.
        if (!ProbeTcp(cfg, out status, out var uri)) return false;
        // Plain HTTP needs nothing beyond the TCP check.
        if (uri is null || uri.Scheme != Uri.UriSchemeHttps) return true;

        try
        {
            // A second connection is opened just for the TLS handshake.
            using var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(uri.Host, uri.Port);
            // TCP has already succeeded, so a slow connect here still returns true, only without
            // TLS details.
            if (!connect.Wait(ProbeTimeoutMs)) { Observe(connect); return true; }   /* TCP je v pořádku, o TLS nevíme nic */

            // Filled by the validation callback during the handshake.
            SslPolicyErrors errs = SslPolicyErrors.None;
            byte[]? raw = null;
            using (var ssl = new SslStream(
                tcp.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, _, e) => { errs = e; raw = cert?.GetRawCertData(); return true; }))
            {
                // The callback returns true for every certificate, so a self-signed certificate
                // does not abort the handshake and its bytes can be read. A handshake that does
                // not finish within 4 s returns true without a fingerprint.
                if (!ssl.AuthenticateAsClientAsync(uri.Host).Wait(ProbeTimeoutMs)) return true;   /* handshake nedoběhl včas */
            }
            // No certificate was seen, so no TLS result is reported.
            if (raw is null) return true;

            tlsFingerprint = CertFingerprint(raw);
            // The pin is taken from the given settings rather than the static field, so the probe
            // reflects settings that have not yet been used for sending.
            var pin = NormalizeFingerprint(cfg!.TlsFingerprint);
            // The same rule as the clients' validation callback: normal validation passes, or the
            // pin matches.
            tlsTrusted = (errs == SslPolicyErrors.None) || (pin.Length > 0 && pin == tlsFingerprint);
            status = status + (tlsTrusted ? " · HTTPS ověřeno" : " · HTTPS: certifikát zatím nepotvrzen");
            return true;
        }
        catch (Exception ex)
        {
            // A TLS failure makes the whole probe false; Flatten turns an AuthenticationException
            // into the fixed certificate message.
            status = status + " · HTTPS selhalo: " + Flatten(ex);
            return false;
        }
    }

    /* Vyzvedne výjimku opuštěného tasku, ať nezůstane nepozorovaná. */
    internal static void Observe(Task? t)
        => t?.ContinueWith(x => { _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>
    /// Checks the settings and URL, then tries a TCP connection within ProbeTimeoutMs.
    /// </summary>
    static bool ProbeTcp(SmsGatewayConfig? cfg, out string status, out Uri? uri)
    {
        uri = null;
        if (cfg is null) { status = "SMS konfigurace není k dispozici"; return false; }
        if (string.IsNullOrWhiteSpace(cfg.Url)) { status = "URL SMS brány není nastavena"; return false; }
        // The URL must be absolute and have a host; a relative or malformed value is reported
        // together with the text as typed.
        if (!Uri.TryCreate(cfg.Url.Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
        { status = "Neplatná URL brány: " + cfg.Url; uri = null; return false; }

        // When Uri reports no port (-1), the scheme default is used, for example 443 for https.
        int port = uri.Port > 0 ? uri.Port : (uri.Scheme == Uri.UriSchemeHttps ? 443 : 80);
        var addr = uri.Host + ":" + port;
        try
        {
            using var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(uri.Host, port);
            // The pending connect task is left behind through Observe, and the TcpClient is
            // disposed on return.
            if (!connect.Wait(ProbeTimeoutMs)) { Observe(connect); status = "Neodpovídá (" + addr + ")"; return false; }
            status = "Dostupná (" + addr + ")"; return true;
        }
        catch (Exception ex) { status = "Nedostupná (" + addr + "): " + Flatten(ex); return false; }
    }

    /* Stav brány jako surový JSON z /status. */
    public static bool FetchGatewayStatus(SmsGatewayConfig? cfg, out string? rawJson, out string? error)
        => FetchGatewayPath(cfg, "/status", out rawJson, out error);

    /// <summary>
    /// Asks the gateway for the SIM credit.
    /// </summary>
    public static bool FetchGatewayCredit(SmsGatewayConfig? cfg, out string? credit, out string? error)
    {
        credit = null;
        // Fails with FetchGatewayPath's error when the request itself fails.
        if (!FetchGatewayPath(cfg, "/credit", out var raw, out error)) return false;

        /* Kredit z pole credit_response, případně credit; jinak celá odpověď. */
        var body = JsonField(raw ?? "", "credit_response") ?? JsonField(raw ?? "", "credit");
        // The credit_response field comes first, then credit, then the whole response; line breaks
        // become spaces for display.
        credit = (body ?? raw ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // "ERROR" anywhere in the text, in any case, is treated as the modem failing to return the
        // credit.
        if (credit.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            error = "Modem kredit nevrátil (" + Truncate(credit, 120) + "). Modem jen s LTE neumí USSD dotaz na kredit.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sends a GET to a fixed path on the gateway's host.
    /// </summary>
    static bool FetchGatewayPath(SmsGatewayConfig? cfg, string path, out string? rawJson, out string? error)
    {
        rawJson = null; error = null;
        if (cfg is null) { error = "SMS konfigurace není k dispozici"; return false; }
        if (string.IsNullOrWhiteSpace(cfg.Url)) { error = "URL SMS brány není nastavena"; return false; }

        // The API key is required here too.
        if (!HasApiKey(cfg)) { error = MissingApiKeyError; return false; }

        // _statusHttp's handler reads the same static pin, so the pin must be set before this
        // request.
        UsePin(cfg);

        if (!Uri.TryCreate(cfg.Url.Trim(), UriKind.Absolute, out var baseUri))
        { error = "Neplatná URL brány: " + cfg.Url; return false; }
        var url = new Uri(baseUri, path).ToString();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(cfg.ApiKeyHeader) && !string.IsNullOrEmpty(cfg.ApiKey))
                req.Headers.TryAddWithoutValidation(cfg.ApiKeyHeader.Trim(), cfg.ApiKey);

            // Uses the 45-second client, because the gateway answers these queries through the
            // modem.
            var resp = _statusHttp.SendAsync(req).GetAwaiter().GetResult();
            // The body is read before the status check, so an error message can include up to 200
            // characters of it.
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            { error = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} {Truncate(body, 200)}"; return false; }
            rawJson = body;
            return true;
        }
        catch (Exception ex) { error = Flatten(ex); return false; }
    }

    /// <summary>
    /// Sends one message to all addresses in To through SMTP.
    /// </summary>
    public static bool SendMail(MailConfig? cfg, string subject, string body, out string? error)
    {
        error = null;
        if (cfg is null)  { error = "E-mail konfigurace není k dispozici"; return false; }
        if (string.IsNullOrWhiteSpace(cfg.Host)) { error = "SMTP server (host) není nastaven"; return false; }
        // From is used when set; otherwise User serves as the sender address.
        var from = !string.IsNullOrWhiteSpace(cfg.From) ? cfg.From : (!string.IsNullOrWhiteSpace(cfg.User) ? cfg.User : null);
        if (string.IsNullOrWhiteSpace(from)) { error = "Odesílatel (from/user) není nastaven"; return false; }

        var to = new List<string>();
        // Addresses are split on commas and semicolons, and blank parts are skipped.
        foreach (var p in (cfg.To ?? "").Split(new[] { ',', ';' }))
            if (!string.IsNullOrWhiteSpace(p)) to.Add(p.Trim());
        if (to.Count == 0) { error = "Není zadán příjemce (e-mail)"; return false; }

        try
        {
            using var msg = new MailMessage();
            // An invalid address throws here and is reported through the catch below.
            msg.From = new MailAddress(from);
            foreach (var t in to) msg.To.Add(t);
            msg.Subject = subject ?? "";
            msg.Body = body ?? "";
            msg.BodyEncoding = System.Text.Encoding.UTF8;
            msg.SubjectEncoding = System.Text.Encoding.UTF8;

            // Port and SSL come straight from MailConfig, which LoadMail defaults to 587 and true.
            using var smtp = new SmtpClient(cfg.Host, cfg.Port);
            smtp.EnableSsl = cfg.Ssl;
            // 15000 ms applies to the synchronous Send below.
            smtp.Timeout = 15000;
            // Credentials are sent only when a user name is set.
            if (!string.IsNullOrEmpty(cfg.User))
                smtp.Credentials = new NetworkCredential(cfg.User, cfg.Password ?? "");
            smtp.Send(msg);
            return true;
        }
        catch (Exception ex) { error = Flatten(ex); return false; }
    }

    /* {placeholder} → hodnota; values má klíče lowercase (bez závorek).
       Neznámý placeholder zůstane beze změny, prázdná šablona → prázdný string. */
    public static string FillTemplate(string? template, IDictionary<string, string?>? values)
    {
        // Null or empty gives "".
        if (string.IsNullOrEmpty(template)) return "";
        // Only letters inside braces are matched, and the key is looked up in lowercase. "{Level}:
        // {name}" with level = ALARM and name = Tank gives "ALARM: Tank", while "{foo}" and
        // "{tag_1}" stay as written.
        return Regex.Replace(template, @"\{([A-Za-z]+)\}", m =>
            values is not null && values.TryGetValue(m.Groups[1].Value.ToLowerInvariant(), out var v) ? (v ?? "") : m.Value);
    }

    /* Zástupné symboly a výchozí šablony e-mailu. */
    public static readonly string[] MailPlaceholders = { "level", "name", "tag", "description", "value", "limit", "direction", "time", "server", "message", "source" };
    /// <summary>
    /// With a level and a name filled in, the subject reads, for example, "ALARM: Tank".
    /// </summary>
    public const string DefaultMailSubject = "{level}: {name}";
    /// <summary>
    /// Used when the stored body template is blank; its lines use CRLF.
    /// </summary>
    public const string DefaultMailBody =
        "{message}\r\n\r\nTag:      {tag}\r\nPopis:    {description}\r\nHodnota:  {value}\r\nMez:      {limit}\r\nČas:      {time}\r\nServer:   {server}\r\n\r\n-- \r\n{source}";

    /// <summary>
    /// A template of only whitespace counts as empty.
    /// </summary>
    static string NonEmpty(string? v, string def) => !string.IsNullOrWhiteSpace(v) ? v! : def;

    /* Substituce v šabloně těla SMS nebo v URL šabloně.
       Escape hodnoty podle místa - JSON zvlášť, protože uvozovky, zpětná lomítka a
       nové řádky by jinak rozbily celé tělo POST požadavku. */
    enum EscapeMode { None, Url, Json }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so {Phone} stays as written. {message} is replaced
    /// last, so placeholder text typed inside a message is not substituted again.
    /// </summary>
    static string Subst(string? template, SmsRecipient? recipient, string message, EscapeMode mode)
        => (template ?? "")
            .Replace("{phone}",   Escape(recipient?.Phone, mode), StringComparison.Ordinal)
            .Replace("{name}",    Escape(recipient?.Name,  mode), StringComparison.Ordinal)
            .Replace("{source}",  Escape(SourceName, mode),       StringComparison.Ordinal)
            .Replace("{message}", Escape(message, mode),          StringComparison.Ordinal);

    /// <summary>
    /// A null value becomes "" before escaping.
    /// </summary>
    static string Escape(string? s, EscapeMode mode)
    {
        s ??= "";
        return mode switch
        {
            EscapeMode.Url  => Uri.EscapeDataString(s),
            EscapeMode.Json => JsonEscape(s),
            _               => s
        };
    }

    /// <summary>
    /// Produces JSON string content without the surrounding quotes; JsonUnescape reverses it.
    /// </summary>
    static string JsonEscape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b");  break;
                case '\f': sb.Append("\\f");  break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < ' ' || c > '~') sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        return sb.ToString();
    }

    /// <summary>
    /// Null, blank or parameter-only values such as " ;x" fall back to application/json.
    /// </summary>
    static string MediaType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return DefaultSmsContentType;
        var semi = contentType.IndexOf(';');
        var mt = (semi >= 0 ? contentType[..semi] : contentType).Trim();
        return string.IsNullOrEmpty(mt) ? DefaultSmsContentType : mt;
    }

    /// <summary>
    /// Compares case-insensitively, so "TRUE" and "True" both match "true".
    /// </summary>
    static bool Eq(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null or empty text gives "".
    /// </summary>
    static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Line breaks become spaces, so the text fits on one status or error line.
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // A 250-character text gives its first 200 characters plus "…".
        return s.Length <= max ? s : s.Substring(0, max) + "…";
    }

    /* Zprávy celého řetězce výjimek; chyba certifikátu → srozumitelná hláška pro uživatele. */
    static string Flatten(Exception ex)
    {
        // A certificate failure anywhere in the chain gives the fixed message telling the user to
        // confirm the fingerprint.
        if (IsCertError(ex)) return UntrustedCertError;
        var sb = new StringBuilder();
        // Otherwise the messages from the outermost to the innermost exception are joined with " →
        // ".
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (sb.Length > 0) sb.Append(" → ");
            sb.Append(e.Message);
        }
        return sb.ToString();
    }
}
