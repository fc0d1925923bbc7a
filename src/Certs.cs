/*
 * Lists the current user's personal certificates with their key, usage and issuer-chain details,
 * and signs a caller-supplied SHA-256 digest with a chosen certificate's private key. Listing
 * reads the personal store once, builds one issuer pool from six stores, and describes each
 * certificate from its extensions, its key-provider property and an issuer chain walked through
 * that pool. Signing looks the certificate up by thumbprint, checks the request, and dispatches on
 * the algorithm to an RSA or ECDSA path. The RSA path can retry through another provider, and
 * ECDSA output is re-encoded as DER. Provider failures are turned into HelperError codes by
 * Classify.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlsaVik
{
    // Certificate store enumeration, issuer chain building and digest signing
    // with the keys held by the Windows certificate store.
    internal static class Certs
    {
        /// <summary>
        /// Provider names compared case-insensitively; a certificate whose key provider is named
        /// and not in this set is reported as hardware-backed in the listing, and during RSA
        /// signing membership decides between re-opening the key in the AES CSP and trying the
        /// Smart Card KSP.
        /// </summary>
        private static readonly HashSet<string> SoftwareProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft Software Key Storage Provider",
            "Microsoft Enhanced RSA and AES Cryptographic Provider",
            "Microsoft Enhanced Cryptographic Provider v1.0",
            "Microsoft Base Cryptographic Provider v1.0",
            "Microsoft Strong Cryptographic Provider",
            "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider",
            "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider",
            "Microsoft Base DSS Cryptographic Provider",
            "Microsoft DH SChannel Cryptographic Provider",
            "Microsoft RSA SChannel Cryptographic Provider",
        };

        /// <summary>
        /// Parallel to KeyUsageFlags: the name at index i is emitted when the flag at the same
        /// index is set, so both arrays must keep the same order and length (nine entries).
        /// </summary>
        private static readonly string[] KeyUsageNames =
        {
            "digitalSignature", "nonRepudiation", "keyEncipherment", "dataEncipherment",
            "keyAgreement", "keyCertSign", "cRLSign", "encipherOnly", "decipherOnly",
        };

        private static readonly X509KeyUsageFlags[] KeyUsageFlags =
        {
            X509KeyUsageFlags.DigitalSignature, X509KeyUsageFlags.NonRepudiation,
            X509KeyUsageFlags.KeyEncipherment, X509KeyUsageFlags.DataEncipherment,
            X509KeyUsageFlags.KeyAgreement, X509KeyUsageFlags.KeyCertSign, X509KeyUsageFlags.CrlSign,
            X509KeyUsageFlags.EncipherOnly, X509KeyUsageFlags.DecipherOnly,
        };

        private const int CERT_KEY_PROV_INFO_PROP_ID = 2;
        private const uint PP_CLIENT_HWND = 1u;

        /// <summary>
        /// Mirrors the native key-provider-info record field for field; the two string fields are
        /// pointers into the buffer returned by CertGetCertificateContextProperty and are valid
        /// only while that buffer is alive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public IntPtr pwszContainerName;
            public IntPtr pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// Called twice by ProviderOf: first with a null buffer to learn the size, then with an
        /// allocated buffer to receive the data.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(
            IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);

        /// <summary>
        /// Used only with PP_CLIENT_HWND, passing the window handle by reference as the parameter
        /// data.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptSetProvParam(
            IntPtr hProv, uint dwParam, ref IntPtr pbData, uint dwFlags);

        // ------------------------------------------------------------- list

        public static Dictionary<string, object> List()
        {
            // The returned list is always wrapped in Program.Ok, so a missing personal store
            // yields an empty certificates array rather than an error.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            List<object> certs = new List<object>();
            try { store.Open(OpenFlags.OpenExistingOnly); }
            catch (CryptographicException) { return Program.Ok(new Dictionary<string, object> { { "certificates", certs } }); }

            try
            {
                // The pool is built once here and shared by every Entry call, so the six issuer
                // stores are opened once per listing rather than once per certificate.
                List<X509Certificate2> pool = IssuerPool();
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Any exception while describing one certificate drops only that certificate;
                    // the rest of the store is still listed.
                    try { certs.Add(Entry(cert, pool)); }
                    catch { /* skip certs we cannot fully describe */ }
                }
            }
            finally { store.Close(); }

            return Program.Ok(new Dictionary<string, object> { { "certificates", certs } });
        }

        /// <summary>
        /// Builds one listing record; dates are converted to UTC and formatted with a literal Z,
        /// and thumbprint and serial are upper-cased so callers can compare them as plain strings.
        /// </summary>
        private static Dictionary<string, object> Entry(X509Certificate2 c, List<X509Certificate2> pool)
        {
            string provider;
            uint provType;
            // A false result (no provider property) forces hasPrivateKey, providerType and
            // isHardware to false or empty below, even if the runtime reports a private key.
            bool hasKeyProvider = ProviderOf(c, out provider, out provType);

            List<object> usages = new List<object>();
            List<object> eku = new List<object>();
            bool ca = false;
            // Extensions are scanned once; a key-usage extension contributes names, an
            // enhanced-key-usage extension contributes dotted OIDs, and any basic-constraints
            // extension with the CA flag marks the certificate as a CA.
            foreach (X509Extension ext in c.Extensions)
            {
                X509KeyUsageExtension ku = ext as X509KeyUsageExtension;
                if (ku != null)
                    for (int i = 0; i < KeyUsageFlags.Length; i++)
                        if ((ku.KeyUsages & KeyUsageFlags[i]) != 0) usages.Add(KeyUsageNames[i]);

                X509EnhancedKeyUsageExtension ek = ext as X509EnhancedKeyUsageExtension;
                if (ek != null)
                    foreach (Oid o in ek.EnhancedKeyUsages) eku.Add(o.Value);

                X509BasicConstraintsExtension bc = ext as X509BasicConstraintsExtension;
                if (bc != null && bc.CertificateAuthority) ca = true;
            }

            // Only the two OIDs tested here get friendly names; any other public-key algorithm is
            // reported by its dotted OID.
            string keyAlg = c.PublicKey.Oid.Value == "1.2.840.113549.1.1.1" ? "RSA"
                          : c.PublicKey.Oid.Value == "1.2.840.10045.2.1" ? "ECDSA"
                          : c.PublicKey.Oid.Value;

            // Each issuer in the chain is emitted as base64 DER; the leaf itself is not in this
            // list, only in certDerB64.
            List<string> chain = new List<string>();
            foreach (X509Certificate2 ci in ChainOf(c, pool)) chain.Add(Convert.ToBase64String(ci.RawData));

            // providerType is "cng" when the provider type is zero and "csp" otherwise, and an
            // empty string when no provider property exists.
            return new Dictionary<string, object>
            {
                { "thumbprint", c.Thumbprint.ToUpperInvariant() },
                { "subject", c.Subject },
                { "issuer", c.Issuer },
                { "serialHex", c.SerialNumber.ToUpperInvariant() },
                { "notBefore", c.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
                { "notAfter", c.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
                { "hasPrivateKey", hasKeyProvider && c.HasPrivateKey },
                { "keyUsage", usages },
                { "extendedKeyUsage", eku },
                { "keyAlgorithm", keyAlg },
                { "isCa", ca },
                { "provider", provider ?? "" },
                { "providerType", hasKeyProvider ? (provType == 0 ? "cng" : "csp") : "" },
                { "isHardware", hasKeyProvider && !String.IsNullOrEmpty(provider) && !SoftwareProviders.Contains(provider) },
                { "friendlyName", c.FriendlyName ?? "" },
                { "certDerB64", Convert.ToBase64String(c.RawData) },
                { "chainDerB64", chain },
            };
        }

        // ------------------------------------------------------------ chain

        // Provider name + type via the CAPI property (works for CSP and KSP).
        private static bool ProviderOf(X509Certificate2 c, out string provider, out uint provType)
        {
            // Outputs are set before any early return so callers always see null and zero on
            // failure.
            provider = null;
            provType = 0;
            int len = 0;
            // A failed size query or a zero length means the certificate has no key-provider
            // property, which is reported as false.
            if (!CertGetCertificateContextProperty(c.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref len) || len <= 0)
                return false;
            IntPtr buf = Marshal.AllocHGlobal(len);
            try
            {
                // The second call can still fail, so its result is checked even though the size
                // query succeeded.
                if (!CertGetCertificateContextProperty(c.Handle, CERT_KEY_PROV_INFO_PROP_ID, buf, ref len))
                    return false;
                CRYPT_KEY_PROV_INFO info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(buf, typeof(CRYPT_KEY_PROV_INFO));
                // The provider string is copied out here, inside the try, because it points into
                // buf and becomes invalid once the finally frees it.
                provider = info.pwszProvName == IntPtr.Zero ? "" : Marshal.PtrToStringUni(info.pwszProvName);
                provType = info.dwProvType;
                return true;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // CA / Root / My certificates from both stores — the pool used to find
        // the issuer certificates the signed CMS must carry.
        private static List<X509Certificate2> IssuerPool()
        {
            // Certificates are appended as found, so the same certificate can appear more than
            // once when it sits in several stores; ChainOf tolerates this through its seen set.
            List<X509Certificate2> pool = new List<X509Certificate2>();
            StoreName[] names = { StoreName.CertificateAuthority, StoreName.Root, StoreName.My };
            StoreLocation[] locs = { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
            // Two locations times three store names gives six stores; a store that cannot be
            // opened is skipped, and Close runs in every case.
            foreach (StoreLocation loc in locs)
                foreach (StoreName name in names)
                {
                    X509Store s = new X509Store(name, loc);
                    try
                    {
                        s.Open(OpenFlags.OpenExistingOnly);
                        foreach (X509Certificate2 c in s.Certificates) pool.Add(c);
                    }
                    catch { /* store not accessible */ }
                    finally { s.Close(); }
                }
            return pool;
        }

        /// <summary>
        /// Returns the subject key identifier as bytes, or null when the extension is absent or its
        /// hex string has an odd length.
        /// </summary>
        private static byte[] Ski(X509Certificate2 c)
        {
            foreach (X509Extension ext in c.Extensions)
            {
                X509SubjectKeyIdentifierExtension ski = ext as X509SubjectKeyIdentifierExtension;
                if (ski != null) return HexBytes(ski.SubjectKeyIdentifier);
            }
            return null;
        }

        /// <summary>
        /// Hand-parses the authority key identifier extension far enough to return its
        /// keyIdentifier bytes; every malformed or unexpected shape returns null, which makes
        /// ChainOf fall back to name matching alone.
        /// </summary>
        private static byte[] Aki(X509Certificate2 c)
        {
            foreach (X509Extension ext in c.Extensions)
            {
                if (ext.Oid == null || ext.Oid.Value != "2.5.29.35") continue;
                byte[] d = ext.RawData;                       // AuthorityKeyIdentifier ::= SEQUENCE
                // The value must start with a SEQUENCE tag and have at least a tag and a length
                // byte.
                if (d.Length < 2 || d[0] != 0x30) return null;
                int p = 1;
                int len;
                // The outer length is read only to move p past it onto the first field.
                if (!ReadLen(d, ref p, out len)) return null;
                // Only the optional keyIdentifier field is read; if the first field has another
                // tag, null is returned.
                if (p < d.Length && d[p] == 0x80)             // keyIdentifier [0] IMPLICIT
                {
                    p++;
                    int klen;
                    // Rejects a key identifier whose declared length runs past the end of the
                    // extension data.
                    if (!ReadLen(d, ref p, out klen) || p + klen > d.Length) return null;
                    byte[] k = new byte[klen];
                    Array.Copy(d, p, k, 0, klen);
                    return k;
                }
                return null;                                  // an issuer/serial form — match by subject only
            }
            return null;
        }

        /// <summary>
        /// Reads a DER length at p and advances p past it; for example bytes 0x81 0x90 give n = 1
        /// and len = 0x90 = 144, leaving p two bytes further on.
        /// </summary>
        private static bool ReadLen(byte[] d, ref int p, out int len)
        {
            len = 0;
            if (p >= d.Length) return false;
            int b = d[p++];
            // Short form: a single byte below 0x80 is the length itself.
            if (b < 0x80) { len = b; return true; }
            int n = b & 0x7F;
            // Long form is accepted only with one to three length bytes that fit in the array;
            // indefinite length (n = 0) is refused.
            if (n == 0 || n > 3 || p + n > d.Length) return false;
            for (int i = 0; i < n; i++) len = (len << 8) | d[p++];
            return true;
        }

        /// <summary>
        /// Converts the hex text of a key identifier to bytes; for example "0A 1B" loses its space
        /// and becomes {0x0A, 0x1B}.
        /// </summary>
        private static byte[] HexBytes(string hex)
        {
            if (hex == null) return null;
            hex = hex.Replace(" ", "");
            // An odd number of digits cannot form whole bytes, so null is returned instead of a
            // partial array.
            if (hex.Length % 2 != 0) return null;
            byte[] b = new byte[hex.Length / 2];
            // A non-hex pair makes Convert.ToByte throw rather than return null.
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Null on either side counts as unequal, so two absent identifiers never match each other.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Issuer chain leaf-first: find the issuer by AuthorityKeyIdentifier (or
        // SubjectName==IssuerName), validate-agnostic, stop at a self-signed cert.
        private static List<X509Certificate2> ChainOf(X509Certificate2 leaf, List<X509Certificate2> pool)
        {
            // The walk runs upward from the leaf; the leaf itself is never added, and results are
            // in issuer order up to the last one found.
            List<X509Certificate2> chain = new List<X509Certificate2>();
            X509Certificate2 cur = leaf;
            // Thumbprints already used, starting with the leaf, are excluded as candidates so
            // duplicate pool entries or a cross-signed loop cannot repeat a certificate.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { leaf.Thumbprint };

            // At most eight issuers are added even if the pool would allow a longer path.
            for (int depth = 0; depth < 8; depth++)
            {
                // Raw name bytes are compared, so a certificate whose subject and issuer encode
                // identically ends the walk without adding anything for it.
                if (SameBytes(cur.SubjectName.RawData, cur.IssuerName.RawData)) break; // self-signed

                byte[] aki = Aki(cur);
                X509Certificate2 best = null;
                foreach (X509Certificate2 cand in pool)
                {
                    // A candidate must have a subject name byte-equal to the current certificate's
                    // issuer name.
                    if (!SameBytes(cand.SubjectName.RawData, cur.IssuerName.RawData)) continue;
                    if (aki != null)
                    {
                        byte[] s = Ski(cand);
                        // A candidate without a subject key identifier is still accepted; only a
                        // present and different identifier rules it out.
                        if (s != null && !SameBytes(s, aki)) continue;
                    }
                    if (seen.Contains(cand.Thumbprint)) continue;
                    // Because && binds tighter than ||, the first matching candidate is always
                    // taken, and a later one replaces it only if it expires later and its
                    // NotBefore is not after the local current time.
                    if (best == null || cand.NotAfter > best.NotAfter
                        && cand.NotBefore <= DateTime.Now) best = cand;
                }
                // No acceptable issuer ends the chain where it is, so partial chains are returned
                // without error.
                if (best == null) break;
                chain.Add(best);
                seen.Add(best.Thumbprint);
                cur = best;
            }
            return chain;
        }

        // ------------------------------------------------------------- sign

        private static X509Certificate2 FindByThumbprint(string thumb)
        {
            // Searches only the current user's personal store, the same store List reads.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                // Passing false for validOnly lets expired or untrusted certificates be found;
                // when several match, the first is used.
                X509Certificate2Collection found = store.Certificates.Find(
                    X509FindType.FindByThumbprint, thumb, false);
                return found.Count > 0 ? found[0] : null;
            }
            catch (CryptographicException) { return null; }
            finally { store.Close(); }
        }

        /// <summary>
        /// Validates the whole request before touching the store, then signs and returns the
        /// signature as base64; every error leaves as a HelperError with a code.
        /// </summary>
        public static Dictionary<string, object> SignHash(Dictionary<string, object> req)
        {
            string thumb = Program.Str(req, "thumbprint");
            string digestB64 = Program.Str(req, "digestB64");
            string alg = Program.Str(req, "alg");

            // A thumbprint must be exactly 40 hex characters; the store search itself is
            // case-insensitive, so either case is accepted.
            if (thumb == null || thumb.Length != 40 || !IsHex(thumb))
                throw new HelperError("Invalid certificate thumbprint", "invalid");
            if (alg != "RSA-PKCS1-SHA256" && alg != "ECDSA-SHA256")
                throw new HelperError("Unsupported signature algorithm", "invalid");

            byte[] digest;
            // A missing digest decodes as an empty array and is then rejected by the 32-byte
            // length check below.
            try { digest = Convert.FromBase64String(digestB64 ?? ""); }
            catch (FormatException) { throw new HelperError("Invalid digest", "invalid"); }
            if (digest.Length != 32)
                throw new HelperError("The digest must be a SHA-256 hash (32 bytes)", "invalid");

            // The window handle is optional; anything missing, non-numeric, zero or negative
            // leaves it zero, which disables all parent-window steps below.
            IntPtr hwnd = IntPtr.Zero;
            string hwndStr = Program.Str(req, "hwnd");
            long hwndVal;
            if (hwndStr != null && Int64.TryParse(hwndStr, out hwndVal) && hwndVal > 0)
                hwnd = new IntPtr(hwndVal);

            // A null result covers both a certificate that is absent and a personal store that
            // cannot be opened.
            X509Certificate2 cert = FindByThumbprint(thumb);
            if (cert == null)
                throw new HelperError("The certificate is not in the Windows certificate store. " +
                    "Insert the USB token it belongs to.", "not-found");
            if (!cert.HasPrivateKey)
                throw new HelperError("The private key of this certificate is not available. " +
                    "Insert the USB token it belongs to.", "no-key");

            // Ask the provider to attach its PIN dialog to the caller's window.
            if (hwnd != IntPtr.Zero)
            {
                try
                {
                    IntPtr h = hwnd;
                    // A zero provider handle is passed, and any exception from this call is
                    // swallowed so signing continues either way.
                    CryptSetProvParam(IntPtr.Zero, PP_CLIENT_HWND, ref h, 0);
                }
                catch { /* not supported by this provider */ }
            }

            // HelperError from the algorithm paths passes through unchanged; anything else is
            // mapped by Classify.
            try
            {
                byte[] raw;
                if (alg == "RSA-PKCS1-SHA256")
                    raw = SignRsa(cert, digest, hwnd);
                else
                    raw = SignEcdsa(cert, digest, hwnd);

                return Program.Ok(new Dictionary<string, object>
                {
                    { "signatureB64", Convert.ToBase64String(raw) },
                });
            }
            catch (HelperError) { throw; }
            catch (Exception e) { throw Classify(e); }
        }

        // Re-opens a smart-card CNG (KSP) key by container name with a PIN parent
        // window and signs with it. Returns null if the container cannot be opened
        // via the KSP, is not RSA, or does not match the certificate's key.
        private static byte[] SignViaSmartCardKsp(X509Certificate2 cert, string container,
            byte[] digest, IntPtr hwnd)
        {
            // A missing container name means there is nothing to open, which the caller treats as
            // a fallback miss.
            if (String.IsNullOrEmpty(container)) return null;
            CngKey key;
            try
            {
                // Only the smart-card key storage provider is tried, and an open failure returns
                // null rather than throwing.
                key = CngKey.Open(container, new CngProvider("Microsoft Smart Card Key Storage Provider"),
                    CngKeyOpenOptions.None);
            }
            catch (CryptographicException) { return null; }
            try
            {
                // Returning inside the try still runs the finally, so the opened key is disposed
                // on every path.
                if (key.Algorithm != CngAlgorithm.Rsa) return null;
                if (hwnd != IntPtr.Zero)
                {
                    try { key.ParentWindowHandle = hwnd; } catch { /* not supported */ }
                }
                using (RSACng rsa = new RSACng(key))
                using (RSA pub = cert.GetRSAPublicKey())
                {
                    // The moduli are compared so a container name that resolves to some other key
                    // on the card never produces a signature that the certificate cannot verify.
                    if (pub == null || !SameBytes(rsa.ExportParameters(false).Modulus,
                            pub.ExportParameters(false).Modulus))
                        return null;            // not the same key — fall back
                    return rsa.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            finally { key.Dispose(); }
        }

        /// <summary>
        /// Signs with PKCS#1 v1.5 padding over the given SHA-256 digest; the key obtained from the
        /// certificate is disposed in the finally whatever path returns.
        /// </summary>
        private static byte[] SignRsa(X509Certificate2 cert, byte[] digest, IntPtr hwnd)
        {
            RSA rsa = cert.GetRSAPrivateKey();
            if (rsa == null)
                throw new HelperError("This certificate does not have an RSA key", "unsupported");
            try
            {
                // Smart-card tokens: bind the PIN dialog to AlsaVik's window.
                RSACng cng = rsa as RSACng;
                // The parent window can be set only on a CNG-backed key; CSP-backed keys skip this
                // step.
                if (cng != null && hwnd != IntPtr.Zero)
                {
                    try { cng.Key.ParentWindowHandle = hwnd; } catch { /* not supported */ }
                }
                try
                {
                    // The first attempt uses the key exactly as the certificate exposes it; only
                    // the failure below leads to a retry.
                    return rsa.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                catch (CryptographicException ce)
                {
                    // A CAPI key whose provider lacks SHA-256 is rejected with
                    // NTE_BAD_ALGID (0x80090008). Software keys are re-opened in the
                    // AES provider, which supports SHA-256.
                    RSACryptoServiceProvider csp = rsa as RSACryptoServiceProvider;
                    // Any other error, or a non-CSP key, is rethrown unchanged so Classify sees
                    // the original exception.
                    if (csp == null || ce.HResult != unchecked((int)0x80090008))
                        throw;
                    CspKeyContainerInfo info = csp.CspKeyContainerInfo;
                    // A missing provider name is compared as empty, which is not in the set and so
                    // takes the token path.
                    if (!SoftwareProviders.Contains(info.ProviderName ?? ""))
                    {
                        // Token key: re-open via the Smart Card KSP and bind our own
                        // parent window so the vendor PIN dialog is attached to us.
                        byte[] viaKsp = SignViaSmartCardKsp(cert, info.KeyContainerName, digest, hwnd);
                        if (viaKsp != null) return viaKsp;
                        // When the KSP path yields nothing, the original algorithm error is
                        // rethrown rather than a new one.
                        throw;
                    }
                    // Same container, key number and machine-store flag as the original key, with
                    // UseExistingKey so a missing container throws instead of creating a new key.
                    CspParameters p = new CspParameters(
                        24 /* PROV_RSA_AES */, "Microsoft Enhanced RSA and AES Cryptographic Provider",
                        info.KeyContainerName);
                    p.KeyNumber = (int)info.KeyNumber;
                    p.Flags = CspProviderFlags.UseExistingKey |
                        (info.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : 0);
                    using (RSACryptoServiceProvider aesCsp = new RSACryptoServiceProvider(p))
                    {
                        // Keeping the key persisted stops disposal of this wrapper from deleting
                        // the existing container.
                        aesCsp.PersistKeyInCsp = true;
                        return aesCsp.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
            }
            finally { rsa.Dispose(); }
        }

        /// <summary>
        /// Signs the digest with the certificate's ECDSA key and returns a DER-encoded signature;
        /// the key is disposed in the finally.
        /// </summary>
        private static byte[] SignEcdsa(X509Certificate2 cert, byte[] digest, IntPtr hwnd)
        {
            ECDsa ecdsa = cert.GetECDsaPrivateKey();
            if (ecdsa == null)
                throw new HelperError("This certificate does not have an ECDSA key", "unsupported");
            try
            {
                // Only CNG-backed keys can take a parent window; other implementations sign
                // without one.
                ECDsaCng cng = ecdsa as ECDsaCng;
                if (cng != null && hwnd != IntPtr.Zero)
                {
                    try { cng.Key.ParentWindowHandle = hwnd; } catch { /* not supported */ }
                }
                // The raw signature is r‖s, CMS wants ECDSA-Sig-Value = SEQUENCE{r,s}.
                return EcdsaToDer(ecdsa.SignHash(digest));
            }
            finally { ecdsa.Dispose(); }
        }

        // Converts a raw fixed-width r‖s ECDSA signature to DER.
        public static byte[] EcdsaToDer(byte[] p1363)
        {
            // The input is split into two equal halves; for a P-256 signature of 64 bytes, r and s
            // are 32 bytes each.
            int half = p1363.Length / 2;
            // Each half becomes a DER INTEGER of at most 35 bytes for a 32-byte half, so the P-256
            // SEQUENCE body is at most 70 bytes and takes a one-byte length.
            byte[] r = DerInt(p1363, 0, half);
            byte[] s = DerInt(p1363, half, half);
            List<byte> inner = new List<byte>();
            inner.AddRange(r);
            inner.AddRange(s);
            List<byte> outer = new List<byte> { 0x30 };
            outer.AddRange(DerLen(inner.Count));
            outer.AddRange(inner);
            return outer.ToArray();
        }

        /// <summary>
        /// Leading zero bytes are stripped while at least one byte remains; for example a half of
        /// 00 00 9F followed by 29 more bytes keeps 9F onward (30 bytes), then gains a 00 prefix
        /// because 9F has its top bit set, giving a 31-byte body.
        /// </summary>
        private static byte[] DerInt(byte[] src, int off, int len)
        {
            int start = 0;
            while (start < len - 1 && src[off + start] == 0) start++;
            List<byte> body = new List<byte>();
            // The extra zero keeps the INTEGER positive, since DER reads a leading top bit as a
            // sign.
            if ((src[off + start] & 0x80) != 0) body.Add(0);
            for (int i = off + start; i < off + len; i++) body.Add(src[i]);

            // Tag 0x02 is INTEGER, followed by the encoded length and the body.
            List<byte> tlv = new List<byte> { 0x02 };
            tlv.AddRange(DerLen(body.Count));
            tlv.AddRange(body);
            return tlv.ToArray();
        }

        /// <summary>
        /// Encodes a DER length: below 128 in one byte, below 256 as 0x81 plus one byte, otherwise
        /// as 0x82 plus two bytes; for example 200 becomes 0x81 0xC8.
        /// </summary>
        private static byte[] DerLen(int n)
        {
            if (n < 0x80) return new byte[] { (byte)n };
            if (n < 0x100) return new byte[] { 0x81, (byte)n };
            // Values of 65536 or more would lose their high bits here.
            return new byte[] { 0x82, (byte)(n >> 8), (byte)n };
        }

        /// <summary>
        /// Accepts upper- and lower-case hex digits; an empty string passes, but SignHash checks
        /// the length first.
        /// </summary>
        private static bool IsHex(string s)
        {
            foreach (char c in s)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        // Maps any crypto / provider failure to a typed error code.
        private static HelperError Classify(Exception e)
        {
            // Walks inner exceptions until it reaches a CryptographicException or runs out, so a
            // wrapped provider error is classified by its own HRESULT and message.
            Exception root = e;
            while (root.InnerException != null && !(root is CryptographicException))
                root = root.InnerException;

            // The HRESULT is read as unsigned so it can be compared with the hex literals below.
            uint hr = unchecked((uint)root.HResult);
            string msg = Program.Describe(root);
            // The lower-cased message lets cancellation be detected by text when no known code
            // matches.
            string low = msg.ToLowerInvariant();

            // user dismissed the Windows security / provider PIN dialog
            if (hr == 0x000004C7u || hr == 0x800704C7u ||
                hr == 0x8010006Eu || hr == 0x80090036u ||     // SCARD_W_CANCELLED_BY_USER
                low.Contains("canceled by the user") || low.Contains("cancelled by the user"))
                return new HelperError("Signing was cancelled.", "cancelled");

            // Checks run in order and the first match wins, so a cancellation code or text takes
            // precedence over the PIN and token codes.
            if (hr == 0x8010006Bu || hr == 0x80090033u)       // SCARD_W_WRONG_CHV
                return new HelperError("Wrong PIN. Check the token PIN and try again (tokens lock after a few wrong tries).", "wrong-pin");
            if (hr == 0x8010006Cu || hr == 0x80090031u)       // SCARD_W_CHV_BLOCKED
                return new HelperError("The token PIN is blocked. Unblock it with the token's own utility (PUK / SO PIN).", "pin-blocked");

            // Several distinct codes all map to the same no-token error telling the user to insert
            // the token.
            if (hr == 0x8010000Cu ||                          // SCARD_E_NO_SMARTCARD
                hr == 0x80100069u || hr == 0x80100066u ||
                hr == 0x8010002Eu ||
                hr == 0x80090030u || hr == 0x80090035u)
                return new HelperError("No USB token found. Insert the token this certificate belongs to.", "no-token");

            // A missing key set gets the same no-key code that SignHash uses when the certificate
            // reports no private key.
            if (hr == 0x80090016u || hr == 0x8009000Du)       // NTE_BAD_KEYSET
                return new HelperError("The private key was not found. Insert the USB token this certificate belongs to.", "no-key");

            if (hr == 0x80090008u || hr == 0x80090029u)       // NTE_BAD_ALGID
                return new HelperError("The token driver does not support SHA-256 signing: " + msg, "unsupported");

            // Any unrecognised failure keeps its described message and gets the generic failed
            // code.
            return new HelperError(msg, "failed");
        }
    }
}
