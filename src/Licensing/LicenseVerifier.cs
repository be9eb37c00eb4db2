/*
 * Accepts a Base64 RSA signature as a license when it verifies against any MAC address of the
 * machine's qualifying network adapters. For each MAC, the signed text is built and then checked
 * with up to three RSA/SHA-256 verification calls. GetMacAddress uses the same adapter list but
 * picks a single adapter and formats its address with colons for display. Errors are turned into
 * false, an empty list or "UNBEKANNT" instead of being thrown.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    internal static class LicenseVerifier
    {
        // *** Enthaelt NUR den oeffentlichen Schluessel. Der private Schluessel ist nicht enthalten. ***
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>pnzq//QhJSxKYOkiFDxanQSHpKUDs5kIyrd7yWUOnieEKOpvoRavgMfpm9z14H3DyMsDyVaI2tDYPcBMXP2bIecFwkHvEDEYmCvuDsQwTCzeUR4RObCVNwIzK83mfNsChARedaDw7i5ZV7OdXYiDT1nGcpA4eE44k7NHCHLppL7KartjpnCe+9Q20HR6HHwX/MVUmPYois+7SZE7oSS1V3v5u1oV/eE77qhMVfuYH+QaoadjgNj4jSLHSG9V32qSZcGx6JMVy+7Ng+oxLka/AkrYk0TcwGLTd6mhZaRsrfqMiRuI9MEsfTIbLTBjm8d8P3mXD1eloWq7x5jPOwK6rQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// This is part of every signed text, so changing it makes every issued key fail
        /// verification.
        /// </summary>
        public const string SigningSuffix = "LanraBex_Fronius_Verto";

        /// <summary>
        /// Returns false for null or whitespace input, malformed Base64, no usable adapters, or no
        /// matching signature; any exception also yields false.
        /// </summary>
        public static bool VerifyLicenseKey(string lizenzBase64)
        {
            if (string.IsNullOrWhiteSpace(lizenzBase64))
                return false;

            try
            {
                // Trim tolerates surrounding whitespace in a pasted key. Invalid Base64 throws,
                // and the catch below turns that into false.
                byte[] signatur = Convert.FromBase64String(lizenzBase64.Trim());
                string[] macAdressen = HoleMacAdressen();

                // HoleMacAdressen returns an empty array on failure, so in practice this check
                // catches the no-adapter case.
                if (macAdressen == null || macAdressen.Length == 0)
                    return false;

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);

                    // Each local MAC is tried in turn, and the first valid signature returns true,
                    // so the license may be bound to any one of them.
                    foreach (string mac in macAdressen)
                    {
                        // Signed text is the 12 hex digits without separators, a colon, then the
                        // suffix, e.g. "00155D0A1B2C:LanraBex_Fronius_Verto". The colon-separated
                        // form that GetMacAddress reports is not what is signed.
                        string daten = mac.ToUpperInvariant() + ":" + SigningSuffix;
                        byte[] datenBytes = Encoding.UTF8.GetBytes(daten);

                        if (PruefeRsaSignatur(rsa, datenBytes, signatur))
                            return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each attempt catches its own exceptions, so a call form that throws falls through to the
        /// next one. The result is false only when all three reject or throw.
        /// </summary>
        private static bool PruefeRsaSignatur(RSACryptoServiceProvider rsa, byte[] nutzdaten, byte[] signatur)
        {
            // Variante 1: SHA256-Hash + VerifyHash mit SHA256-OID
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(nutzdaten);
                    if (rsa.VerifyHash(hash, "2.16.840.1.101.3.4.2.1", signatur))
                        return true;
                }
            }
            catch { }

            // Variante 2: VerifyData mit SHA256-Hashobjekt
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    if (rsa.VerifyData(nutzdaten, sha256, signatur))
                        return true;
                }
            }
            catch { }

            // Variante 3: Explizit über CryptoConfig.MapNameToOID
            try
            {
                // MapNameToOID turns the name into an OID string, which this VerifyData overload
                // accepts as the hash algorithm.
                if (rsa.VerifyData(nutzdaten, CryptoConfig.MapNameToOID("SHA256"), signatur))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// These substrings are matched against the lowercased adapter name, so "docker0" or
        /// "br-1a2b" count as filtered. Only GetMacAddress uses this list.
        /// </summary>
        private static readonly string[] virtuelleInterfacesFilter = new string[]
        {
            "docker", "veth", "br-", "virbr", "tun", "tap", "wg", "vmnet", "vboxnet"
        };

        /// <summary>
        /// Keeps adapters whose address is six bytes and not all zero, excluding loopback and
        /// tunnel types; any exception gives an empty array.
        /// </summary>
        private static NetworkInterface[] HolePhysischeAktiveNics()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(aa => aa.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && aa.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && aa.GetPhysicalAddress() != null
                        && aa.GetPhysicalAddress().GetAddressBytes().Length == 6
                        && aa.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0))
                    .ToArray();
            }
            catch
            {
                return new NetworkInterface[] { };
            }
        }

        private static bool IstNetworkInterfaceFiltered(NetworkInterface ni)
        {
            // A null name becomes empty, matches no pattern, and the adapter counts as unfiltered.
            string name = (ni.Name ?? "").ToLowerInvariant();
            return virtuelleInterfacesFilter.Any(pattern => name.Contains(pattern));
        }

        public static string GetMacAddress()
        {
            try
            {
                NetworkInterface[] nics = HolePhysischeAktiveNics();
                if (nics.Length == 0) return "UNBEKANNT";

                // Preference runs from an unfiltered adapter that is Up, to any unfiltered
                // adapter, to the first adapter even if filtered. First cannot throw because nics
                // is non-empty here.
                NetworkInterface nic =
                    nics.FirstOrDefault(n => !IstNetworkInterfaceFiltered(n) && n.OperationalStatus == OperationalStatus.Up)
                    ?? nics.FirstOrDefault(n => !IstNetworkInterfaceFiltered(n))
                    ?? nics.First();

                string raw = nic.GetPhysicalAddress().ToString().ToUpperInvariant();
                StringBuilder sb = new StringBuilder();
                // A colon goes before each even index after 0, so "00155D0A1B2C" becomes
                // "00:15:5D:0A:1B:2C".
                for (int i = 0; i < raw.Length; i++)
                {
                    if (i > 0 && i % 2 == 0) sb.Append(':');
                    sb.Append(raw[i]);
                }
                return sb.ToString();
            }
            catch { }
            return "UNBEKANNT";
        }

        /// <summary>
        /// No name filter or status check is applied, so every adapter from HolePhysischeAktiveNics
        /// is a candidate. Distinct removes repeats when adapters share an address.
        /// </summary>
        private static string[] HoleMacAdressen()
        {
            try
            {
                return HolePhysischeAktiveNics()
                    .Select(ni => ni.GetPhysicalAddress().ToString().ToUpperInvariant())
                    .Where(mac => !string.IsNullOrEmpty(mac) && mac.Length == 12)
                    .Distinct()
                    .ToArray();
            }
            catch
            {
                return new string[] { };
            }
        }
    }
}
