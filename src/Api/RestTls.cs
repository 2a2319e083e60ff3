/*
 * Supplies the server certificate for the HTTPS REST endpoint. LoadOrCreate tries sources in a
 * fixed order: a PFX file named in the settings, then a thumbprint looked up in the Windows
 * LocalMachine\My store, and otherwise the service's own certificate in the data directory, reused
 * by LoadOwn or generated by CreateOwn. Whichever source is used, the result must hold a private
 * key. On success the SHA-1 thumbprint and SHA-256 fingerprint are published in static properties;
 * on failure null is returned with a message in error. CreateOwn stores the generated PFX through
 * WritePrivate, which narrows file permissions before the key bytes are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using DormeLor.Platform;

namespace DormeLor.Api
{
    /// <summary>
    /// Serverový certifikát pro HTTPS REST API (gateway).
    /// </summary>
    public static class RestTls
    {
        /// <summary>Soubor, který služba generuje sama, pokud není zadaný vlastní certifikát.</summary>
        public const string OwnFileName = "rest-tls.pfx";

        /// <summary>SHA-256 otisk certifikátu, bajty oddělené dvojtečkou.</summary>
        public static string Sha256Fingerprint { get; private set; }
        /// <summary>SHA-1 otisk („thumbprint“, hex).</summary>
        public static string Thumbprint { get; private set; }

        public static string OwnPath => Path.Combine(AppPaths.DataDir, OwnFileName);

        /// <summary>
        /// Vrátí serverový certifikát podle nastavení (soubor, jinak otisk v úložišti
        /// Windows); pokud žádný nastaven není, načte nebo vygeneruje vlastní.
        /// </summary>
        public static X509Certificate2 LoadOrCreate(RestEndpointSettings s, out string error)
        {
            // Cleared first so error is null whenever a certificate is returned; any exception
            // below, such as a wrong PFX password, becomes a message instead of being thrown.
            error = null;
            try
            {
                X509Certificate2 cert;
                if (!string.IsNullOrEmpty(s.CertFile))
                {
                    // A relative CertFile is resolved against the data directory, e.g.
                    // 'tls/server.pfx' becomes DataDir/tls/server.pfx; an absolute path is used
                    // unchanged.
                    string path = Path.IsPathRooted(s.CertFile)
                        ? s.CertFile : Path.Combine(AppPaths.DataDir, s.CertFile);
                    if (!File.Exists(path))
                    {
                        error = "soubor certifikátu " + path + " neexistuje";
                        return null;
                    }
                    cert = X509CertificateLoader.LoadPkcs12FromFile(path, s.CertPassword,
                        X509KeyStorageFlags.DefaultKeySet);
                }
                else if (!string.IsNullOrEmpty(s.CertThumbprint) && OperatingSystem.IsWindows())
                {
                    // Reached only on Windows; elsewhere a configured thumbprint is skipped and
                    // the own-certificate branch runs instead.
                    cert = FindByThumbprint(s.CertThumbprint);
                    if (cert == null)
                    {
                        error = "certifikát " + s.CertThumbprint + " není v LocalMachine\\My (nebo nemá privátní klíč)";
                        return null;
                    }
                }
                else
                {
                    // Reuse the stored own certificate while it stays valid for more than 30 days,
                    // otherwise generate and store a new one.
                    cert = LoadOwn() ?? CreateOwn();
                }

                // Checked for every source, since a PFX file may carry no key; the store lookup
                // already skips keyless entries.
                if (!cert.HasPrivateKey)
                {
                    error = "certifikát nemá privátní klíč";
                    return null;
                }

                // Set only after all checks pass, so a failed load leaves the previous values in
                // place.
                Thumbprint = cert.Thumbprint;
                Sha256Fingerprint = FingerprintOf(cert);
                return cert;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Hex-formats the SHA-256 of the DER bytes as upper-case pairs joined by colons, e.g.
        /// bytes 0A 1B FF give '0A:1B:FF'; a full fingerprint has 32 pairs.
        /// </summary>
        public static string FingerprintOf(X509Certificate2 cert)
        {
            byte[] h = SHA256.HashData(cert.RawData);
            return string.Join(":", h.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns the first matching certificate that has a private key, or null; the false
        /// argument to Find means expired or untrusted certificates are still returned.
        /// </summary>
        private static X509Certificate2 FindByThumbprint(string thumb)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 c in store.Certificates.Find(
                    X509FindType.FindByThumbprint, thumb, false))
                {
                    if (c.HasPrivateKey) return c;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is absent, unreadable, keyless or expires within 30 days, so
        /// LoadOrCreate falls back to CreateOwn, which overwrites it.
        /// </summary>
        private static X509Certificate2 LoadOwn()
        {
            if (!File.Exists(OwnPath)) return null;
            try
            {
                X509Certificate2 c = X509CertificateLoader.LoadPkcs12FromFile(OwnPath, "",
                    X509KeyStorageFlags.DefaultKeySet);
                // pokud nám brzy vyprší, vygenerujeme nový
                return c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(30) ? c : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a self-signed RSA-2048/SHA-256 certificate for ten years, naming the machine
        /// name, its DNS name, localhost, loopback and each up non-loopback IPv4 address as
        /// alternative names.
        /// </summary>
        private static X509Certificate2 CreateOwn()
        {
            string name = Environment.MachineName;
            string fqdn = name;
            // If resolution fails the plain machine name stays as the DNS name; Distinct below
            // then drops the duplicate.
            try { fqdn = Dns.GetHostEntry(name).HostName; } catch { }

            using (RSA rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=" + name + ", O=Brirevan INDUSTRY", rsa,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                var san = new SubjectAlternativeNameBuilder();
                foreach (string dns in new[] { name, fqdn, "localhost" }.Distinct(StringComparer.OrdinalIgnoreCase))
                    san.AddDnsName(dns);
                san.AddIpAddress(IPAddress.Loopback);
                foreach (IPAddress ip in LocalIPv4())
                    san.AddIpAddress(ip);
                req.CertificateExtensions.Add(san.Build());

                // End-entity certificate, not a CA; key usage limited to signing and key
                // encipherment.
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                // serverAuth
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

                // Validity starts one day back so clients whose clock runs slightly behind do not
                // see it as not yet valid.
                using (X509Certificate2 c = req.CreateSelfSigned(
                    DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                {
                    // certifikát s privátním klíčem
                    byte[] pfx = c.Export(X509ContentType.Pfx, "");
                    WritePrivate(OwnPath, pfx);
                    // A fresh instance is loaded from the PFX bytes because c is disposed when the
                    // using block ends; the same password is used as in LoadOwn.
                    return X509CertificateLoader.LoadPkcs12(pfx, "", X509KeyStorageFlags.DefaultKeySet);
                }
            }
        }

        /// <summary>
        /// Creates an empty temp file, narrows its permissions, then writes the data and moves it
        /// over the target, so key bytes only go into a file whose access is already restricted.
        /// </summary>
        private static void WritePrivate(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, Array.Empty<byte>());
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var acl = new FileSecurity();
                    // Protect the ACL and drop inherited rules, so only the entries added below
                    // apply: SYSTEM, Administrators and the current user, each with full control.
                    acl.SetAccessRuleProtection(true, false);
                    var sids = new List<SecurityIdentifier>
                    {
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                    };
                    SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
                    // The current user is added only when it is not one of the two SIDs already
                    // listed, avoiding a duplicate rule.
                    if (user != null && !sids.Contains(user)) sids.Add(user);
                    foreach (SecurityIdentifier sid in sids)
                        acl.AddAccessRule(new FileSystemAccessRule(sid
                            , FileSystemRights.FullControl, AccessControlType.Allow));
                    new FileInfo(tmp).SetAccessControl(acl);
                }
                else
                {
                    File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch (Exception ex)
            {
                // A permission failure is only logged; the certificate is still written.
                ConsoleLogger.Warn("[RestAPI] Nelze omezit práva k " + path + ": " + ex.Message);
            }
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, true);
        }

        /// <summary>
        /// IPv4 addresses of interfaces that are up, without loopback; an enumeration error returns
        /// what was collected so far, possibly nothing.
        /// </summary>
        private static IEnumerable<IPAddress> LocalIPv4()
        {
            var list = new List<IPAddress>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                            list.Add(ua.Address);
                }
            }
            catch { }
            return list.Distinct();
        }
    }
}
