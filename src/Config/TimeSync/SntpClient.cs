/*
 * Queries a single NTP server over UDP with one client-mode SNTP packet and reports clock offset,
 * round-trip delay, stratum and reference ID in an SntpResult. Query parses an optional port,
 * resolves the host and tries each resolved address in turn through QueryAddress until one
 * succeeds. Every exception it catches becomes Success=false with an error message. QueryAddress
 * fills the shared result only when an answer passes its checks. ReadTimestamp and WriteTimestamp
 * convert between DateTime and the 64-bit NTP timestamp format of 32-bit seconds plus a 32-bit
 * fraction.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace DormeLor.Config.TimeSync
{
    /// <summary>
    /// Minimální SNTP klient (RFC 5905, jen dotazovací mód 3). Dotazuje se vždy
    /// jednoho serveru; případný fallback na další servery řeší volající.
    /// </summary>
    public static class SntpClient
    {
        // 1900-01-01 00:00:00 UTC
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Dotáže se jednoho SNTP serveru. Při nedostupnosti/chybě vrací
        /// <c>Success = false</c> a <c>Error</c>; nikdy nevyhazuje výjimky nahoru.
        /// </summary>
        public static SntpResult Query(string server, int timeoutMs = 3000)
        {
            // CheckedUtc is set before any network work, so a failed result still records when the
            // attempt was made; a successful one overwrites it with T4.
            SntpResult res = new SntpResult { Server = (server ?? "").Trim(), CheckedUtc = DateTime.UtcNow };
            try
            {
                // Podpora "host:port"
                string host = res.Server;
                int port = 123;
                // A ":port" suffix is split off only when the text has exactly one colon after the
                // first character and a numeric tail, so a bare IPv6 literal such as "::1" is left
                // whole.
                int colon = host.LastIndexOf(':');
                int parsedPort;
                if (colon > 0 && host.IndexOf(':') == colon && int.TryParse(host.Substring(colon + 1), out parsedPort))
                {
                    port = parsedPort;
                    host = host.Substring(0, colon);
                }
                // Square brackets at either end are removed, so "[::1]" resolves as the literal
                // ::1.
                host = host.Trim('[', ']');
                if (host.Length == 0) throw new ArgumentException("Není zadán NTP server.");

                // IP adresa přímo, jinak přes DNS; adresy se zkouší postupně
                IPAddress[] addrs;
                IPAddress literal;
                // A literal IP address skips DNS. Otherwise Dns.GetHostAddresses is used, and it
                // throws a SocketException for a name it cannot resolve, which the handlers below
                // report.
                if (IPAddress.TryParse(host, out literal)) addrs = new[] { literal };
                else addrs = Dns.GetHostAddresses(host);
                if (addrs.Length == 0) throw new Exception("Název serveru nejde přeložit (DNS).");

                Exception lastEx = null;
                foreach (IPAddress addr in addrs)
                {
                    // The first address that returns a valid answer ends Query with the filled
                    // result. A failure is stored so the next address can be tried.
                    try { QueryAddress(addr, port, timeoutMs, res); return res; }
                    catch (Exception ex) { lastEx = ex; }
                }
                // The last stored exception is rethrown, so its SocketError code decides which
                // handler below writes the message.
                throw lastEx ?? new Exception("Bez odpovědi");
            }
            catch (SocketException sex) when (sex.SocketErrorCode == SocketError.TimedOut)
            {
                // Receive raises TimedOut once ReceiveTimeout passes without a reply.
                res.Error = "Server neodpovídá (UDP 123) – zkontrolujte adresu a firewall.";
            }
            catch (SocketException sex) when (sex.SocketErrorCode == SocketError.HostNotFound || sex.SocketErrorCode == SocketError.NoData)
            {
                res.Error = "Název serveru nejde přeložit (DNS).";
            }
            catch (Exception ex)
            {
                res.Error = ex.Message;
            }
            // Reached only through the handlers above. Values such as Stratum that a failed
            // attempt already wrote stay in the result.
            res.Success = false;
            return res;
        }

        private static void QueryAddress(IPAddress addr, int port, int timeoutMs, SntpResult res)
        {
            // 48 B SNTP paket: LI=0, VN=4, Mode=3 (klient) → 0x23
            byte[] req = new byte[48];
            // 0x23 is 00 100 011 in binary: leap indicator 0, version 4, mode 3 (client). All
            // other bytes stay zero.
            req[0] = 0x23;

            using (Socket s = new Socket(addr.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                s.ReceiveTimeout = timeoutMs;
                s.SendTimeout = timeoutMs;
                // Connecting the UDP socket fixes the peer, so Send and Receive need no endpoint
                // and the socket only receives datagrams from that address.
                s.Connect(new IPEndPoint(addr, port));

                // T1 = čas odeslání; T4 se dopočítá ze stopek
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                DateTime t1 = DateTime.UtcNow;
                // T1 is written into the transmit-timestamp field at offset 40.
                WriteTimestamp(req, 40, t1);
                s.Send(req);

                // Odpověď může být delší než 48 B (rozšíření), proto větší buffer
                byte[] resp = new byte[512];
                int n = s.Receive(resp);
                double rtMs = sw.Elapsed.TotalMilliseconds;
                // T4 is T1 plus the stopwatch time, so a change to the system clock during the
                // exchange does not distort the round trip.
                DateTime t4 = t1.AddMilliseconds(rtMs);

                // 48 bytes is the fixed SNTP header; any shorter reply cannot contain the
                // timestamps at offsets 32 and 40.
                if (n < 48) throw new Exception("Neplatná odpověď NTP (krátký paket).");

                // Mode musí být server (4) nebo broadcast (5)
                int mode = resp[0] & 0x07;
                // The leap indicator is in the top two bits of byte 0; the mode is in the low
                // three bits.
                int leap = resp[0] >> 6;
                if (mode != 4 && mode != 5)
                    throw new Exception("Neplatná odpověď NTP (mode " + mode + ").");

                res.Stratum = resp[1];
                // Stratum 0 marks a Kiss-o'-Death reply, whose four-character ASCII code sits in
                // the reference-ID bytes 12–15.
                if (res.Stratum == 0)
                    throw new Exception("Server odmítl dotaz (Kiss-o'-Death " + System.Text.Encoding.ASCII.GetString(resp, 12, 4) + ").");
                // Leap value 3 or stratum 16 or higher means the server's own clock is not
                // synchronized, so its time is not used.
                if (leap == 3 || res.Stratum >= 16)
                    throw new Exception("NTP server běží, ale sám NENÍ synchronizovaný (stratum " + res.Stratum + ").");

                // T2 is read from the receive-timestamp field and T3 from the transmit-timestamp
                // field. A zero T3 decodes to exactly the epoch, which the next check rejects.
                DateTime t2 = ReadTimestamp(resp, 32);   // čas přijetí dotazu serverem
                DateTime t3 = ReadTimestamp(resp, 40);   // čas odpovědi serveru
                if (t3 == NtpEpoch) throw new Exception("Neplatná odpověď NTP (nulový čas).");

                // Worked example, in ms relative to T1: T1=0, T2=110, T3=112, T4=20. The offset is
                // ((110−0)+(112−20))/2 = 101 and the delay is (20−0)−(112−110) = 18.
                double offsetMs = ((t2 - t1).TotalMilliseconds + (t3 - t4).TotalMilliseconds) / 2.0;
                double delayMs = (t4 - t1).TotalMilliseconds - (t3 - t2).TotalMilliseconds;

                res.Address = addr.ToString();
                res.OffsetMs = Math.Round(offsetMs, 1);
                // Both values are rounded to 0.1 ms, and a negative computed delay is reported as
                // 0.
                res.DelayMs = Math.Round(Math.Max(0, delayMs), 1);
                // The estimated server time at the moment the reply arrived is T4 plus the offset.
                res.ServerTimeUtc = t4.AddMilliseconds(offsetMs);
                res.CheckedUtc = t4;
                // For stratum 1 the reference ID is an ASCII source code with trailing NULs
                // removed; for higher strata it is shown as a dotted IPv4 address.
                res.ReferenceId = res.Stratum == 1
                    ? System.Text.Encoding.ASCII.GetString(resp, 12, 4).TrimEnd('\0')
                    : string.Format("{0}.{1}.{2}.{3}", resp[12], resp[13], resp[14], resp[15]);
                res.Success = true;
                res.Error = "";
            }
        }

        /// <summary>
        /// Example: seconds 0x80000000 with fraction 0x80000000 give 2147483648.5 s after 1900. A
        /// seconds value without its top bit set is taken as era 1, which adds 2^32 s.
        /// </summary>
        private static DateTime ReadTimestamp(byte[] b, int o)
        {
            ulong secs = ((ulong)b[o] << 24) | ((ulong)b[o + 1] << 16) | ((ulong)b[o + 2] << 8) | b[o + 3];
            ulong frac = ((ulong)b[o + 4] << 24) | ((ulong)b[o + 5] << 16) | ((ulong)b[o + 6] << 8) | b[o + 7];
            double ms = (double)secs * 1000.0 + (double)frac * 1000.0 / 4294967296.0;
            // Nejvyšší bit sekund nulový → éra 1 (čas po roce 2036).
            if (secs < 0x80000000UL) ms += 4294967296000.0;
            return NtpEpoch.AddMilliseconds(ms);
        }

        private static void WriteTimestamp(byte[] b, int o, DateTime utc)
        {
            double ms = (utc - NtpEpoch).TotalMilliseconds;
            ulong secs = (ulong)(ms / 1000.0);
            // The fraction is in units of 1/2^32 s, so half a second gives 2147483648.
            ulong frac = (ulong)((ms % 1000.0) * 4294967296.0 / 1000.0);
            // Masking to 32 bits makes times in era 1 wrap to small values, which ReadTimestamp
            // maps back to era 1.
            secs &= 0xFFFFFFFFUL;
            b[o] = (byte)(secs >> 24); b[o + 1] = (byte)(secs >> 16); b[o + 2] = (byte)(secs >> 8); b[o + 3] = (byte)secs;
            b[o + 4] = (byte)(frac >> 24); b[o + 5] = (byte)(frac >> 16); b[o + 6] = (byte)(frac >> 8); b[o + 7] = (byte)frac;
        }
    }
}
