using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace AlsaVik.Tests
{
    // A CA and a leaf that it issued, made with openssl and put into Mono's CurrentUser My store
    // with certmgr: the leaf with its private key, the CA without one. All is removed afterwards.
    public class TestCertificates : IDisposable
    {
        public readonly X509Certificate2 Ca, Leaf;
        private readonly string dir = Path.Combine(HelperProcess.ConfigHome, "work");

        // The leaf's key is fixed: when a private exponent is shorter than the modulus, Mono hands it
        // to its TLS library with a leading zero byte, which that library refuses, and the stored
        // certificate then has no private key. Some keys that openssl makes are such keys.
        private const string LeafKey =
            "-----BEGIN PRIVATE KEY-----\n" +
            "MIICeQIBADANBgkqhkiG9w0BAQEFAASCAmMwggJfAgEAAoGBANinfivosTglLE1b\n" +
            "ycuRIrtrnP9fTg1eXRNrNx8ubPiIsahmxsOmij8XndAfajyJBjkeE3nLcWDF1dII\n" +
            "YI59QNu34IHFzZFtKTEnDgeRu1S3QgrQjjOU80W3Tz4+ITssRPPee4+/VEVqs3Dd\n" +
            "KHoLFEue7Ij12KYgKde7nacsnS25AgMBAAECgYEAmeBkYaVUcW8dhxghPB8qDvmA\n" +
            "uXQkSKRz8P3eWZwss1zK6bONipp3aBZK9O3LE5GyxNCSvpd7QGNi2Vkv0yQs8lIf\n" +
            "UM393ctyllNm+SNPuHAIR+YTcWWQzydQp128KLgCgzJi5Lguj+scpyimenTs3pAL\n" +
            "z8mqANKI/rFhHG0VX/ECQQD4ru9sn6+zHMdUkmp1wPU4mHDqlPywXIQUuIrBrp53\n" +
            "mxhtlinasnUhmDhk9In54rHE4KQC+OwXFT/INyWjOnt9AkEA3wdRJXXz2M/3U7oY\n" +
            "Gws4aK/Q+4fo+4LQyrufhnAfrAQ6o00pmSJxWuJUOE7ZCB4E2eVaPwfzHuCRzMgi\n" +
            "Y4U37QJBAMvAiOq2634VVjw0uoVAU6rLO7j32RGmu5E+onGOYMgeiyU+o4xMKywb\n" +
            "TBlrQqE62+wzIi5NRSKkhl3E0VGr2QECQQDEhZoHPExGO9pfuJcNHXHzLRkkyrmN\n" +
            "BdQdD/6dY6dE1+UjiBajjSn9P3metDuhX3I+3k4LRGICTzeqDp/eucBxAkEAk4nW\n" +
            "HK63+fPgC4vzLxI2xfWZWBd/+//iRIAbVxvrYs2T/56XHLSAoOgWb1qZUcgrHpKL\n" +
            "nu0FCgqtC9qBRV8oqA==\n" +
            "-----END PRIVATE KEY-----\n";

        public TestCertificates()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "leaf.key"), LeafKey);
            File.WriteAllText(Path.Combine(dir, "leaf.ext"), "basicConstraints=CA:FALSE\nsubjectKeyIdentifier=hash\n" +
                "authorityKeyIdentifier=keyid\nkeyUsage=digitalSignature,nonRepudiation\nextendedKeyUsage=clientAuth,emailProtection\n");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 2 -subj /CN=AlsaVikTestCA");
            Run("openssl", "req -new -key leaf.key -out leaf.csr -subj /CN=AlsaVikTestLeaf");
            Run("openssl", "x509 -req -in leaf.csr -CA ca.pem -CAkey ca.key -days 2 -extfile leaf.ext -out leaf.pem");
            Run("openssl", "x509 -in ca.pem -outform DER -out ca.cer");
            Run("openssl", "x509 -in leaf.pem -outform DER -out leaf.cer");
            Run("openssl", "pkcs12 -export -inkey leaf.key -in leaf.pem -out leaf.pfx -passout pass:test " +
                "-keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Run("certmgr", "-add -c My ca.cer");
            Run("certmgr", "-add -c My leaf.cer");
            Run("certmgr", "-importKey -c -p test My leaf.pfx");
            Ca = new X509Certificate2(Path.Combine(dir, "ca.cer"));
            Leaf = new X509Certificate2(Path.Combine(dir, "leaf.cer"));
        }

        private void Run(string file, string args)
        {
            HelperProcess.Exec(file, args, dir);
        }

        public void Dispose()
        {
            Directory.Delete(HelperProcess.ConfigHome, true);
        }
    }

    public class CertsTests : IClassFixture<TestCertificates>
    {
        private readonly TestCertificates certs;

        public CertsTests(TestCertificates certs)
        {
            this.certs = certs;
        }

        private static IDictionary EntryOf(X509Certificate2 cert, ArrayList entries)
        {
            foreach (IDictionary entry in entries)
                if ((string)entry["thumbprint"] == cert.Thumbprint) return entry;
            throw new Xunit.Sdk.XunitException(cert.Subject + " is not listed");
        }

        [Fact]
        public void ListCertsDescribesEachCertificateWithItsIssuerChain()
        {
            var reply = HelperProcess.Ask("{\"cmd\":\"list-certs\"}");
            Assert.Equal(true, reply["ok"]);
            var entries = (ArrayList)reply["certificates"];

            var leaf = EntryOf(certs.Leaf, entries);
            Assert.Equal("CN=AlsaVikTestLeaf", leaf["subject"]);
            Assert.Equal("CN=AlsaVikTestCA", leaf["issuer"]);
            Assert.Equal(new object[] { "digitalSignature", "nonRepudiation" }, ((ArrayList)leaf["keyUsage"]).ToArray());
            Assert.Equal(new object[] { "1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.4" }, ((ArrayList)leaf["extendedKeyUsage"]).ToArray());
            Assert.Equal(false, leaf["isCa"]);
            Assert.Equal(new object[] { Convert.ToBase64String(certs.Ca.RawData) }, ((ArrayList)leaf["chainDerB64"]).ToArray());

            var ca = EntryOf(certs.Ca, entries);
            Assert.Equal(true, ca["isCa"]);
            Assert.Empty((ArrayList)ca["chainDerB64"]);
        }

        private static string SignRequest(string thumbprint, byte[] digest, string alg)
        {
            return "{\"cmd\":\"sign-hash\",\"thumbprint\":\"" + thumbprint + "\",\"digestB64\":\"" +
                Convert.ToBase64String(digest) + "\",\"alg\":\"" + alg + "\"}";
        }

        [Fact]
        public void SignHashSignsWithTheStoredKeyAndReportsEachError()
        {
            byte[] digest = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            var replies = HelperProcess.Run("",
                SignRequest(certs.Leaf.Thumbprint, digest, "RSA-PKCS1-SHA256"),
                SignRequest("ABC", digest, "RSA-PKCS1-SHA256"),
                SignRequest(certs.Leaf.Thumbprint, digest, "RSA-PSS-SHA256"),
                SignRequest(certs.Leaf.Thumbprint, new byte[20], "RSA-PKCS1-SHA256"),
                SignRequest(new string('0', 40), digest, "RSA-PKCS1-SHA256"),
                SignRequest(certs.Ca.Thumbprint, digest, "RSA-PKCS1-SHA256"));

            Assert.Equal(true, replies[0]["ok"]);
            byte[] signature = Convert.FromBase64String((string)replies[0]["signatureB64"]);
            Assert.True(certs.Leaf.GetRSAPublicKey().VerifyHash(digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            Assert.Equal("invalid", replies[1]["code"]);
            Assert.Equal("invalid", replies[2]["code"]);
            Assert.Equal("invalid", replies[3]["code"]);
            Assert.Equal("not-found", replies[4]["code"]);
            Assert.Equal("no-key", replies[5]["code"]);
        }
    }

    public class SigningRulesTests
    {
        [Fact]
        public void EcdsaToDerPadsHighBitsAndDropsLeadingZeros()
        {
            Assert.Equal(new byte[] { 0x30, 0x0B, 0x02, 0x03, 0x00, 0x9F, 0xAB, 0x02, 0x04, 0x7F, 0x00, 0x00, 0x01 },
                Certs.EcdsaToDer(new byte[] { 0x00, 0x00, 0x9F, 0xAB, 0x7F, 0x00, 0x00, 0x01 }));
            // A P-521 signature needs the long form of the SEQUENCE length.
            byte[] p521 = Certs.EcdsaToDer(Enumerable.Repeat((byte)0xFF, 132).ToArray());
            Assert.Equal(new byte[] { 0x30, 0x81, 138, 0x02, 67, 0x00, 0xFF }, p521.Take(7).ToArray());
            Assert.Equal(141, p521.Length);
        }

        private static HelperError Classify(Exception e)
        {
            return (HelperError)Private.Call(typeof(Certs), "Classify", e);
        }

        [Fact]
        public void ClassifyMapsProviderCodesToErrorCodes()
        {
            Assert.Equal("wrong-pin", Classify(new HrException(0x8010006B, null)).Code);
            Assert.Equal("pin-blocked", Classify(new HrException(0x8010006C, null)).Code);
            Assert.Equal("cancelled", Classify(new HrException(0x800704C7, null)).Code);
            var other = Classify(new InvalidOperationException("outer", new CryptographicException("The provider said no.")));
            Assert.Equal("failed", other.Code);
            Assert.Equal("The provider said no.", other.Message);
        }
    }
}
