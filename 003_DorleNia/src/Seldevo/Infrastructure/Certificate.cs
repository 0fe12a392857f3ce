/*
 * Builds, with BouncyCastle, a self-signed root and a server certificate signed by it, installs
 * them in LocalMachine stores, and later finds a certificate by subject and issuer together with
 * its private key. The server's RSA key lives in a persistent machine key container called
 * "Seldevo " plus the subject, so GetCertificateFromStore can reattach the key when the stored
 * certificate does not carry it. The root's key exists only while SetupCertificate runs. Until a
 * matching certificate is in the store, the lookup gives null.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Seldevo.Infrastructure
{
    /// <summary>
    /// The connector's TLS certificate: a "CN=127.0.0.1" server certificate issued by the "CN=Torvovel CA" root.
    /// The server certificate's private key is kept in a machine key container named after its subject.
    /// </summary>
    public static class Certificate
    {
        private const string CaName = "Torvovel CA";
        private const string ServerName = "127.0.0.1";

        /// <summary>
        /// Returns the certificate of the given subject and issuer with its private key, or null.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStore(StoreName storeName, StoreLocation storeLocation, string subject, string issuer)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // Passing false reads the subject's simple name and passing true reads the
                    // issuer's; both must equal the arguments exactly, or the certificate is
                    // skipped.
                    if (certificate.GetNameInfo(X509NameType.SimpleName, false) != subject ||
                        certificate.GetNameInfo(X509NameType.SimpleName, true) != issuer)
                        continue;

                    if (certificate.HasPrivateKey)
                        return certificate;

                    // UseExistingKey makes the constructor throw CryptographicException when no
                    // container of that name exists; OpenKeyContainer turns that into null, and
                    // the loop moves on to the next certificate.
                    RSACryptoServiceProvider key = OpenKeyContainer(subject, CspProviderFlags.UseExistingKey);
                    if (key != null)
                        return certificate.CopyWithPrivateKey(key);
                }
                return null;
            }
            finally
            {
                // The store is closed in finally, so it also closes after an early return from
                // inside the loop or an exception.
                store.Close();
            }
        }

        /// <summary>
        /// Creates the "CN=Torvovel CA" root in LocalMachine Root and the "CN=127.0.0.1" server certificate
        /// issued by it, valid for localhost too, in LocalMachine TrustedPublisher.
        /// </summary>
        public static void SetupCertificate()
        {
            SecureRandom random = new SecureRandom();
            AsymmetricCipherKeyPair caKeys;
            // The root key is made in memory, exported with its private parameters into a
            // BouncyCastle pair, and the provider is disposed; nothing persists it, so the root
            // that goes into the store has no private key and cannot sign anything later.
            using (RSACryptoServiceProvider caRsa = new RSACryptoServiceProvider(2048))
            {
                caKeys = DotNetUtilities.GetRsaKeyPair(caRsa.ExportParameters(true));
            }
            X509Name caName = new X509Name("CN=" + CaName);

            // Issuer and subject are the same name, and the certificate is signed at 320 with its
            // own private key, which makes it self-signed.
            X509V3CertificateGenerator generator = NewGenerator(random, caName, caName, caKeys.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            Org.BouncyCastle.X509.X509Certificate caCertificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKeys.Private, random));

            // Without UseExistingKey the machine container is created when missing and otherwise
            // reopened, so running setup again signs the same server key under a new root.
            RSACryptoServiceProvider serverRsa = OpenKeyContainer(ServerName, CspProviderFlags.NoFlags);
            generator = NewGenerator(random, caName, new X509Name("CN=" + ServerName), DotNetUtilities.GetRsaPublicKey(serverRsa.ExportParameters(false)));
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new[] {
                new GeneralName(GeneralName.IPAddress, ServerName), new GeneralName(GeneralName.DnsName, "localhost") }));
            Org.BouncyCastle.X509.X509Certificate serverCertificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKeys.Private, random));

            // Writing to LocalMachine stores needs administrator rights. Each run adds a new root
            // and server certificate with fresh serials and thumbprints, and the lookup returns
            // the first match in store order.
            AddToStore(StoreName.Root, new X509Certificate2(caCertificate.GetEncoded()));
            AddToStore(StoreName.TrustedPublisher, new X509Certificate2(serverCertificate.GetEncoded()).CopyWithPrivateKey(serverRsa));
        }

        private static X509V3CertificateGenerator NewGenerator(SecureRandom random, X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // The serial is a random 120-bit probable prime, so it is positive, and two
            // certificates almost never share one.
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            // Validity runs in UTC from one day before now to ten years ahead.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(publicKey);
            return generator;
        }

        private static RSACryptoServiceProvider OpenKeyContainer(string subject, CspProviderFlags flags)
        {
            // UseMachineKeyStore puts the key in the machine store instead of the current user's
            // profile, so any account on the machine that can read it finds the same container.
            CspParameters parameters = new CspParameters
            {
                KeyContainerName = "Seldevo " + subject,
                Flags = CspProviderFlags.UseMachineKeyStore | flags
            };
            try
            {
                // PersistKeyInCsp keeps the key in the container after this provider object is
                // disposed.
                return new RSACryptoServiceProvider(2048, parameters) { PersistKeyInCsp = true };
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private static void AddToStore(StoreName storeName, X509Certificate2 certificate)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }
    }
}
