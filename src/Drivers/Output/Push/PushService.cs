/*
 * Turns alarm events into APNs notifications for registered devices, working on one background
 * thread. Attach starts that thread once; Enqueue places events in a bounded queue without
 * waiting, and the loop expands each taken event into one Job per eligible device in Pending, then
 * ProcessPending sends due jobs and reschedules retryable failures. Settings are reloaded from the
 * database for each event and each batch, while a single ApnsSender is cached and rebuilt only
 * when team id, key id or encrypted key change. Counters, Last and QueueLength report state to
 * administration, and SendTest sends one message directly on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Threading;
using DormeLor.Config;
using DormeLor.Data;
using ConfigDatabase = DormeLor.Config.ConfigDatabase;

namespace DormeLor.Drivers.Output.Push
{
    // Rozesílání alarmů jako APNs notifikace do PWA na iPhonu. Události přicházejí přes Enqueue,
    // odesílá je vlastní vlákno, ať tlak alarmů nikdy nezdrží volajícího.
    //
    // Při každé události se vyřadí zařízení odhlášeného uživatele / role bez alarms.view;
    // RoleSeesTag navíc filtruje, zda role daný tag vidí.
    public static class PushService
    {
        /// <summary>
        /// Guards starting the worker and the cached sender together with its stamp.
        /// </summary>
        private static readonly object InitLock = new object();
        private static ConfigDatabase _db;
        private static Thread _worker;
        private static IPushSender _sender;
        private static string _senderStamp;
        /// <summary>
        /// Changed only through Interlocked so the worker and SendTest can both count.
        /// </summary>
        private static long _sent, _failed, _dropped;

        // Omezená fronta (1000 událostí), při zaplnění se událost zahodí.
        private static readonly BlockingCollection<AlarmEvent> Events = new BlockingCollection<AlarmEvent>(new ConcurrentQueue<AlarmEvent>(), 1000);

        // Pending = čeká na odeslání (opakování). Jen z worker vlákna + uzamčeno, seznam je malý.
        private static readonly List<Job> Pending = new List<Job>();
        /// <summary>
        /// MinValue makes the first loop pass purge at once; only the worker thread touches it.
        /// </summary>
        private static DateTime _lastPurge = DateTime.MinValue;

        // Stav posledního pokusu pro administraci.
        public static volatile Status Last = new Status();
        /// <summary>
        /// Interlocked.Read returns the 64-bit counter as a whole even on 32-bit runtimes.
        /// </summary>
        public static long SentCount    { get { return Interlocked.Read(ref _sent); } }
        public static long FailedCount  { get { return Interlocked.Read(ref _failed); } }
        public static long DroppedCount { get { return Interlocked.Read(ref _dropped); } }
        /// <summary>
        /// Mixes two units: queued events plus per-device jobs, so one event can show up as several
        /// jobs once handled.
        /// </summary>
        public static int  QueueLength  { get { lock (Pending) return Events.Count + Pending.Count; } }

        // Volitelný filtr (role, tag) => smí role tag vidět.
        public static Func<string, string, bool> RoleSeesTag;

        public static void Attach(ConfigDatabase db)
        {
            // Only the first non-null database is taken; later calls return early, and the check
            // is repeated under the lock so two racing callers start one thread.
            if (db == null || _worker != null) return;
            lock (InitLock) { if (_worker != null) return; _db = db; _worker = new Thread(Loop) { IsBackground = true, Name = "Push_APNs" }; _worker.Start(); }
        }

        private static ConfigDatabase Db() { return _db; }

        // Nesmí čekat – při plné frontě se událost jen započítá jako zahozená.
        public static void Enqueue(AlarmEvent e)
        {
            // Before Attach events are ignored without being counted; TryAdd has no timeout, so
            // with 1000 events queued it fails at once and the drop is counted.
            if (e == null || _worker == null) return;
            if (!Events.TryAdd(e)) Interlocked.Increment(ref _dropped);
        }

        // ----- APNs odesílací klient (drží se jeden pro dané Team ID / Key ID / klíč) -----

        private static IPushSender Sender(PushStore.Settings s, out string error)
        {
            // Returns the cached sender when the stamp matches, otherwise builds one; on failure
            // it returns null and sets error for Last or the test result.
            error = null;
            if (!s.KeyLoaded) { error = "Klíč .p8 není nahrán."; return null; }
            if (!ApnsSender.IsId(s.TeamId) || !ApnsSender.IsId(s.KeyId)) { error = "Chybí Team ID nebo Key ID."; return null; }
            // The stamp includes the encrypted key, so uploading a new key with the same ids still
            // builds a new sender.
            var key = s.TeamId + "|" + s.KeyId + "|" + s.KeyEnc;
            lock (InitLock)
            {
                if (_sender != null && _senderStamp == key) return _sender;
                // A null result is reported as an undecryptable key, and the previous sender stays
                // cached.
                string pem = ServerSecret.Unprotect(s.KeyEnc);
                if (pem == null) { error = "Klíč .p8 nejde rozšifrovat (chybí secret.key) – nahrajte ho znovu."; return null; }
                try
                {
                    // The new sender is built before the old one is disposed, so a constructor
                    // failure leaves the old sender and its stamp in place.
                    var sender = new ApnsSender(s.TeamId, s.KeyId, pem);
                    try { _sender?.Dispose(); } catch {}
                    _sender = sender; _senderStamp = key;
                    return sender;
                }
                catch (Exception ex) { error = "Klíč .p8: " + ex.Message; return null; }
            }
        }

        // ----- čtecí smyčka -----

        private static void Loop()
        {
            // The loop never ends; as a background thread it stops with the process.
            while (true)
            {
                // Any exception is logged and followed by a one-second pause before the next pass,
                // so a persistent error cannot spin the thread.
                try
                {
                    AlarmEvent e;
                    int wait;
                    // With jobs waiting the take times out after 250 ms, so retries due 5 or 30
                    // seconds later fire promptly; otherwise it waits up to 5 seconds.
                    lock (Pending) { wait = Pending.Count > 0 ? 250 : 5000; }
                    if (Events.TryTake(out e, wait)) Handle(e);
                    // Runs on every pass, with or without a new event, because retries become due
                    // on their own.
                    ProcessPending();

                    // Nepoužívané tokeny po 90 dnech smazat (jednou hodinově, ne en passant v ProcessPending).
                    if ((DateTime.UtcNow - _lastPurge).TotalHours >= 1)
                    {
                        // The timestamp is set before purging, so a failing purge is tried again
                        // only an hour later.
                        _lastPurge = DateTime.UtcNow;
                        var pdb = Db();
                        int purged = pdb != null ? PushStore.PurgeStalePushDevices(pdb, 90) : 0;
                        if (purged > 0) ConsoleLogger.Info("[Push] Smazáno " + purged + " zařízení bez registrace déle než " + 90 + " dní.");
                    }
                }
                catch (Exception ex) { ConsoleLogger.Warn("[Push] " + ex.GetBaseException().Message); Thread.Sleep(1000); }
            }
        }

        // AlarmEvent nese vše potřebné (název, jednotky, typ, hodnotu, mez, uživatele).
        private static void Handle(AlarmEvent e)
        {
            // Settings are read fresh for every event, so configuration changes apply to the next
            // alarm.
            var db = Db(); if (db == null) return;
            var settings = PushStore.LoadPushSettings(db);
            // Bez povolení nebo bez licence VISU se nic neodesílá.
            if (!settings.Enabled || !DormeLor.Config.Licensing.LicenseService.Current.IsFeatureAllowed("VISU")) return;

            // Jen typ alarmu, co projektant vybral v konfiguraci – CLEAR/ACK nejsou SET.
            if (e.Kind == "SET" && e.Level < settings.MinLevel) return;
            if (e.Kind == "ACK" && !settings.OnAck) return;
            if (e.Kind == "CLEAR" && !settings.OnClear) return;

            // An event taken 61 minutes after it happened is counted as dropped rather than sent.
            if ((DateTime.UtcNow - e.AtUtc).TotalHours >= 1) { Interlocked.Increment(ref _dropped); return; }

            string err;
            var sender = Sender(settings, out err);
            // Without a usable sender the reason goes to Last and the event is discarded without
            // being counted as dropped.
            if (sender == null) { SetLast(false, err, "", ""); return; }

            // All jobs are due immediately, so the ProcessPending call in the same loop pass sends
            // them.
            foreach (var d in Recipients(db))
            {
                // A null RoleSeesTag means no per-tag filtering.
                var see = RoleSeesTag; if (see != null && !see(d.RoleName, e.ItemId)) continue; // viditelnost tagu pro roli
                var msg = Build(e, d, settings);
                lock (Pending) Pending.Add(new Job { Msg = msg, DeviceId = d.Id, NotBefore = DateTime.UtcNow });
            }
        }

        /// <summary>
        /// Deletes, as a side effect, every device whose user is inactive or whose role lacks
        /// alarms.view, and returns the rest.
        /// </summary>
        private static List<PushStore.Device> Recipients(ConfigDatabase db)
        {
            var list = new List<PushStore.Device>();
            foreach (var d in PushStore.GetPushDevices(db))
            {
                // Stačí zkontrolovat aktivního uživatele + roli „může sledovat alarmy“.
                if (!d.UserActive || !RolePermissions.Has(d.RoleName, "alarms.view"))
                {
                    // Zařízení, jehož uživatel alarmy už nevidí, se smaže.
                    PushStore.DeletePushDevice(db, d.Id);
                    ConsoleLogger.Info("[Push] Odebráno zařízení " + d.TokenPrefix + "… – uživatel " + d.Username + " už alarmy nevidí.");
                    continue;
                }
                list.Add(d);
            }
            return list;
        }

        // ----- Odeslání / opakování -----

        private static void ProcessPending()
        {
            var now = DateTime.UtcNow; List<Job> ready;
            // Due jobs are taken out under the lock and sent outside it, so QueueLength and
            // retries do not wait on network calls.
            lock (Pending) { if (Pending.Count == 0) return; ready = Pending.FindAll(j => j.NotBefore <= now); Pending.RemoveAll(j => j.NotBefore <= now); }
            if (ready.Count == 0) return;

            var db = Db();
            // If the database or a sender is missing, every due job in this batch is counted as
            // dropped.
            var settings = db != null ? PushStore.LoadPushSettings(db) : null;
            string err; var sender = settings != null ? Sender(settings, out err) : null;

            foreach (var j in ready)
            {
                // ExpiresUtc is the event time plus one hour, so late jobs are dropped rather than
                // sent.
                if (sender == null || DateTime.UtcNow >= j.Msg.ExpiresUtc) { Interlocked.Increment(ref _dropped); continue; }
                var r = sender.Send(j.Msg, CancellationToken.None);
                Account(db, j.Msg, j.DeviceId, r, null);
                // A job fails at most three times: after the first retryable failure it waits 5 s,
                // after the second 30 s, and a third failure is not requeued.
                if (!r.Ok && r.Retry && j.Attempt < 2)
                {
                    j.Attempt++; j.NotBefore = DateTime.UtcNow.AddSeconds(j.Attempt == 1 ? 5 : 30);
                    lock (Pending) Pending.Add(j);
                }
            }
        }

        private static void Account(ConfigDatabase db, PushMessage m, long deviceId, PushResult r, string user)
        {
            // Only the first eight token characters are logged and shown.
            string prefix = m.Token.Substring(0, Math.Min(8, m.Token.Length));
            if (r.Ok) { Interlocked.Increment(ref _sent); SetLast(true, "OK", user ?? "", prefix); }
            else
            {
                Interlocked.Increment(ref _failed);
                SetLast(false, r.ToString(), user ?? "", prefix);
                ConsoleLogger.Warn("[Push] APNs " + prefix + "…: " + r);
                // Devices APNs reports as invalid are deleted, so later events no longer target
                // them.
                if (r.RemoveToken && db != null)  // 410 / BadDeviceToken – zařízení zrušeno
                {
                    PushStore.DeletePushDevice(db, deviceId);
                    ConsoleLogger.Info("[Push] Token " + prefix + "… smazán (" + r.Reason + ").");
                }
            }
        }

        private static void SetLast(bool ok, string text, string user, string prefix)
        {
            // Last is replaced by a new object, so readers of the volatile field always see one
            // consistent set of values.
            Last = new Status { At = DateTime.UtcNow, Ok = ok, Text = text ?? "", User = user, TokenPrefix = prefix };
        }

        // Testovací notifikace z administrace (tlačítko u zařízení).
        public static PushResult SendTest(ConfigDatabase db, long deviceId)
        {
            // Runs on the caller's thread and bypasses the queue, the Enabled and licence checks
            // and the retry schedule.
            var settings = PushStore.LoadPushSettings(db);
            string err; var sender = Sender(settings, out err);
            if (sender == null) return new PushResult { Ok = false, Reason = err };
            // Scans all devices; with duplicate ids the last match wins.
            PushStore.Device d = null; foreach (var x in PushStore.GetPushDevices(db)) if (x.Id == deviceId) d = x;
            if (d == null) return new PushResult { Ok = false, Status = 404, Reason = "Zařízení neexistuje." };
            var t = Texts(d.Language);
            var m = Base(d, settings);
            // The fixed collapse id makes repeated tests replace each other, and the root path
            // opens the app home.
            m.Title = t.TestTitle; m.Body = t.TestBody; m.Path = "/"; m.CollapseId = "test"; m.AlarmId = null;
            var r = sender.Send(m, CancellationToken.None);
            Account(db, m, d.Id, r, d.Username);
            return r;
        }

        // ----- Sestavení zprávy v jazyce zařízení -----

        public sealed class AlarmEvent
        {
            public string Kind, ItemId, Name, Units, Type, User;
            public int Level;
            public double Value;
            public double? Limit;
            /// <summary>
            /// Defaults to creation time; Handle drops events more than an hour old and Build
            /// derives the expiry from it.
            /// </summary>
            public DateTime AtUtc = DateTime.UtcNow;   // okamžik události – horní hranice 1 h na stáří notifikace
        }

        /// <summary>
        /// Mutable on purpose: ProcessPending raises Attempt and moves NotBefore before requeueing
        /// the same job.
        /// </summary>
        private sealed class Job { public PushMessage Msg; public long DeviceId; public int Attempt; public DateTime NotBefore; }

        public sealed class Status { public DateTime? At; public bool Ok; public string Text = ""; public string User = ""; public string TokenPrefix = ""; }

        private sealed class Lang
        {
            public string Alarm, Alert, Clear, Ack, Above, Below, BackOk, AckedBy, HiddenTitle, HiddenBody, TestTitle, TestBody;
        }

        // Jazyky PWA – čeština, němčina, ostatní → angličtina.
        private static Lang Texts(string lang)
        {
            // The code is matched case-insensitively: "CS" gives Czech, while "sk" or null gives
            // English.
            switch ((lang ?? "").ToLowerInvariant())
            {
                case "cs": return new Lang {
                    Alarm = "Alarm", Alert = "Výstraha", Clear = "V pořádku", Ack = "Potvrzeno",
                    Above = "Hodnota {0} je nad horní mezí {1}", Below = "Hodnota {0} je pod dolní mezí {1}",
                    BackOk = "Hodnota {0} je zpět v mezích.", AckedBy = "Alarm potvrdil(a) {0}.",
                    HiddenTitle = "Nový alarm", HiddenBody = "Otevřete Vizualizaci pro podrobnosti.",
                    TestTitle = "Testovací notifikace", TestBody = "Notifikace ze serveru INDUSTRY fungují."
                };
                case "de": return new Lang {
                    Alarm = "Alarm", Alert = "Warnung", Clear = "Wieder normal", Ack = "Quittiert",
                    Above = "Wert {0} liegt über der oberen Grenze {1}", Below = "Wert {0} liegt unter der unteren Grenze {1}",
                    BackOk = "Wert {0} ist wieder innerhalb der Grenzen.", AckedBy = "Alarm quittiert von {0}.",
                    HiddenTitle = "Neuer Alarm", HiddenBody = "Öffnen Sie die Visualisierung für Details.",
                    TestTitle = "Testbenachrichtigung", TestBody = "Benachrichtigungen vom INDUSTRY-Server funktionieren."
                };
                default: return new Lang {
                    Alarm = "Alarm", Alert = "Warning", Clear = "Back to normal", Ack = "Acknowledged",
                    Above = "Value {0} is above the upper limit {1}", Below = "Value {0} is below the lower limit {1}",
                    BackOk = "Value {0} is back within limits.", AckedBy = "Alarm acknowledged by {0}.",
                    HiddenTitle = "New alarm", HiddenBody = "Open Visualization for details.",
                    TestTitle = "Test notification", TestBody = "Notifications from the INDUSTRY server are working."
                };
            }
        }

        /// <summary>
        /// The device bundle id wins over the settings one; expiry is an hour from now, which Build
        /// replaces with the event time plus an hour.
        /// </summary>
        private static PushMessage Base(PushStore.Device d, PushStore.Settings s)
        {
            return new PushMessage
            {
                Token = d.Token, Environment = d.Environment,
                Topic = string.IsNullOrWhiteSpace(d.BundleId) ? s.BundleId : d.BundleId,
                Subtitle = "INDUSTRY – " + System.Environment.MachineName,
                // thread-id = server → v centru oznámení se alarmy jednoho serveru seskupí.
                ThreadId = d.Server, Server = d.Server ?? "",
                // Po hodině už notifikace nemá smysl doručovat.
                ExpiresUtc = DateTime.UtcNow.AddHours(1)
            };
        }

        private static PushMessage Build(AlarmEvent e, PushStore.Device d, PushStore.Settings s)
        {
            var t = Texts(d.Language);
            var m = Base(d, s);
            m.ExpiresUtc = e.AtUtc.AddHours(1);
            m.AlarmId = e.ItemId;
            // One collapse id per alarm item, so SET, ACK and CLEAR of the same item replace each
            // other on the device.
            m.CollapseId = CollapseId(e.ItemId);
            // Hluboký odkaz na konkrétní alarm.
            m.Path = "/#alarm=" + Uri.EscapeDataString(e.ItemId ?? "");

            // Hidden mode shows generic text and links to the alarm list, but the alarm id still
            // travels in the visu part of the payload.
            if (s.HideDetails) { m.Title = t.HiddenTitle; m.Body = t.HiddenBody; m.Path = "/#alarms"; return m; }

            var unit = string.IsNullOrEmpty(e.Units) ? "" : " " + e.Units;
            var val = Fmt(e.Value) + unit;
            // The default branch covers SET and any other kind.
            switch (e.Kind)
            {
                case "CLEAR":
                    m.Title = t.Clear + ": " + e.Name; m.Body = string.Format(t.BackOk, val);
                    break;
                case "ACK":
                    m.Title = t.Ack + ": " + e.Name; m.Body = string.Format(t.AckedBy, e.User ?? "");
                    break;
                default:
                    // Level 2 or higher gets the alarm title, lower levels the warning title.
                    m.Title = (e.Level >= 2 ? t.Alarm : t.Alert) + ": " + e.Name;
                    bool low = (e.Type ?? "").EndsWith("LOW", StringComparison.OrdinalIgnoreCase);
                    // Type ending in LOW picks the lower-limit text; with Value 81.25, Units
                    // "bar", Limit 80 and no LOW, the English body reads "Value 81.25 bar is above
                    // the upper limit 80 bar", and a missing limit shows a dash.
                    m.Body = string.Format(low ? t.Below : t.Above, val, e.Limit.HasValue ? Fmt(e.Limit.Value) + unit : "–");
                    break;
            }
            return m;
        }

        /// <summary>
        /// Up to two decimals with a point separator; NaN becomes a dash.
        /// </summary>
        private static string Fmt(double v) { return double.IsNaN(v) ? "–" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        // apns-collapse-id je omezený na 64 B – delší id se nahradí zkráceným hashem SHA-256.
        public static string CollapseId(string id)
        {
            // Ids of at most 64 UTF-8 bytes pass unchanged, null becomes empty, and longer ones
            // become "a-" plus the first 20 SHA-256 bytes in lowercase hex, 42 characters in all.
            id = id ?? "";
            if (Encoding.UTF8.GetByteCount(id) <= 64) return id;
            var h = SHA256.HashData(Encoding.UTF8.GetBytes(id));
            return "a-" + Convert.ToHexString(h, 0, 20).ToLowerInvariant();
        }
    }
}
