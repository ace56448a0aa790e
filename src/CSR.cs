/*
 * Builds RSA certificate requests and later installs the certificate issued for them. CreateCSR
 * makes a key that persists in a machine key container named by a fresh GUID and records that name
 * in the application settings. It then signs a PKCS#10 request whose subject and DNS alternative
 * names come from InputCSR. CompleteCSR reads that setting back, reopens the same container and
 * checks the certificate's public key against it. It then adds the certificate and key to the
 * Local Machine Personal store through an in-memory PKCS#12. The setting is the only link between
 * the two calls, so CreateCSR must run first, and a later CreateCSR replaces the pending key.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace VelriDor
{
    class CSR
    {
        /// <summary>
        /// Generates a key pair and a PKCS#10 request for it. The key stays in the RSA machine key
        /// store and its container name in the settings, so CompleteCSR can join it with the
        /// issued certificate later.
        /// </summary>
        public static OutputCSR CreateCSR(InputCSR input)
        {
            // An empty e-mail is allowed and is left out of the subject; only a filled-in address
            // is checked.
            if (!string.IsNullOrEmpty(input.Email) && !Utils.IsValidEmail(input.Email))
            {
                throw new Exception("Please enter a valid E-mail address!");
            }

            // A new GUID for each request gives each key its own container.
            string containerName = Guid.NewGuid().ToString();
            AsymmetricCipherKeyPair keyPair;

            try
            {
                CspParameters csp = new CspParameters { KeyContainerName = containerName, Flags = CspProviderFlags.UseMachineKeyStore };
                // PersistKeyInCsp keeps the key in the container after the provider is disposed;
                // without it the key would be removed and CompleteCSR could not open it.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(input.KeySize, csp) { PersistKeyInCsp = true })
                {
                    // The key pair is copied into BouncyCastle form before the provider is
                    // disposed, so it can sign and be written as PEM below.
                    keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
                }
            }
            catch
            {
                throw new Exception("STORE-PK");
            }

            try
            {
                // The name is saved before the request is built, so a failure later in this method
                // still leaves the new container as the pending one.
                Properties.Settings.Default.KeyContainerName = containerName;
                Properties.Settings.Default.Save();
            }
            catch
            {
                throw new Exception("SETTINGS-KCN");
            }

            // each part of the subject is added only when it was filled in
            ArrayList oids = new ArrayList();
            ArrayList values = new ArrayList();
            // The order of these calls sets the order of the subject attributes; for example, if
            // only CommonName and Country are filled, the subject is CN then C.
            AddName(oids, values, X509Name.CN, input.CommonName);
            AddName(oids, values, X509Name.O, input.Organization);
            AddName(oids, values, X509Name.OU, input.Department);
            AddName(oids, values, X509Name.L, input.City);
            AddName(oids, values, X509Name.ST, input.State);
            AddName(oids, values, X509Name.C, input.Country);
            AddName(oids, values, X509Name.E, input.Email);

            // the alternative names go into an extension request
            ArrayList names = new ArrayList();
            // Commas, CR and LF all act as separators, so "a.com, b.com\r\nc.com" gives three
            // names; the Trim check drops pieces that hold only spaces.
            foreach (string name in (input.Subject ?? string.Empty).Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (name.Trim().Length > 0)
                {
                    names.Add(new GeneralName(GeneralName.DnsName, name.Trim()));
                }
            }

            // With no alternative names, the request carries an empty attribute set.
            DerSet attributes = new DerSet();
            if (names.Count > 0)
            {
                X509ExtensionsGenerator extensions = new X509ExtensionsGenerator();
                extensions.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames((GeneralName[])names.ToArray(typeof(GeneralName))));
                // The extensions are wrapped in a PKCS#9 extensionRequest attribute, which is how
                // a PKCS#10 request asks for extensions.
                attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            }

            // The request is signed with the new private key using SHA-256 with RSA, and
            // IsValidCSR checks this signature.
            Pkcs10CertificationRequest request = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private), new X509Name(oids, values), keyPair.Public, attributes);

            return new OutputCSR { CSRPem = ToPem(request), PrivateKeyPem = ToPem(keyPair.Private) };
        }

        public static bool IsValidCSR(string fileName)
        {
            using (StreamReader reader = File.OpenText(fileName))
            {
                // The cast assumes the PEM holds a request; any read or cast exception goes to the
                // caller.
                Pkcs10CertificationRequest request = (Pkcs10CertificationRequest)new PemReader(reader).ReadObject();
                // Verify checks the request's signature against the public key inside the request.
                return request.Verify();
            }
        }

        /// <summary>
        /// Joins the issued certificate with the key kept by CreateCSR and adds it to the Personal
        /// store of the Local Machine.
        /// </summary>
        public static bool CompleteCSR(string fileName)
        {
            // This value is set by CreateCSR; an empty value means no pending key has been
            // recorded.
            string containerName = Properties.Settings.Default.KeyContainerName;
            if (string.IsNullOrEmpty(containerName))
            {
                Utils.Warn("No pending Certificate Request was found!\r\nPlease generate your CSR first.");
                return false;
            }

            Org.BouncyCastle.X509.X509Certificate cert;
            try
            {
                // A parse exception and a null result both end in the same warning below.
                cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(fileName));
            }
            catch
            {
                cert = null;
            }
            if (cert == null)
            {
                Utils.Warn("Please select a valid certificate file!");
                return false;
            }

            X509Store store = null;
            try
            {
                AsymmetricCipherKeyPair keyPair;
                // UseExistingKey makes the provider fail if the container is missing, rather than
                // create a new key; the catch below reports that failure.
                CspParameters csp = new CspParameters { KeyContainerName = containerName, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
                {
                    keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
                }

                // RSA key parameters compare by modulus and exponent, so only a certificate issued
                // for this request's key is accepted.
                if (!cert.GetPublicKey().Equals(keyPair.Public))
                {
                    Utils.Warn("The selected certificate does not match the pending Certificate Request!");
                    return false;
                }

                // a PKCS#12 carries the key with the certificate, on Windows and under Mono alike
                Pkcs12Store pkcs12 = new Pkcs12StoreBuilder().Build();
                // The container name serves as both the PKCS#12 alias and its password; the same
                // string opens the data again for X509Certificate2 below.
                pkcs12.SetKeyEntry(containerName, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(cert) });
                MemoryStream data = new MemoryStream();
                pkcs12.Save(data, containerName.ToCharArray(), new SecureRandom());

                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // MachineKeySet with PersistKeySet puts the imported key in the machine store and
                // keeps it there, so the installed certificate keeps a usable private key.
                store.Add(new X509Certificate2(data.ToArray(), containerName, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet));
                return true;
            }
            catch (Exception ex)
            {
                Utils.Error(ex.Message);
                return false;
            }
            finally
            {
                // store is still null when the method returns before reaching the store, for
                // example on a key mismatch.
                if (store != null) store.Close();
            }
        }

        /// <summary>
        /// Fills the two parallel lists that X509Name pairs up by index; null or empty values are
        /// skipped, so no blank attribute enters the subject.
        /// </summary>
        private static void AddName(IList oids, IList values, DerObjectIdentifier oid, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                oids.Add(oid);
                values.Add(value);
            }
        }

        /// <summary>
        /// Writes a request or key object as PEM text; Flush pushes any buffered output into the
        /// StringWriter before it is read.
        /// </summary>
        private static string ToPem(object obj)
        {
            StringWriter text = new StringWriter();
            PemWriter pem = new PemWriter(text);
            pem.WriteObject(obj);
            pem.Writer.Flush();
            return text.ToString();
        }
    }
}
