using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace GarmeTor.Tests
{
    /// <summary>
    /// Mono keeps the machine's certificate and key stores under /usr/share/.mono, a fixed place; the
    /// tests move them into a temporary folder for their run (the host's part), and find the netsh
    /// stand-in on PATH with its bindings in a temporary file.
    /// </summary>
    public sealed class MachineCertificateStores : IDisposable
    {
        public readonly TempFolder Folder = new TempFolder();
        public string BindingsFile { get { return Folder.File("sslcert-bindings.txt"); } }

        public MachineCertificateStores()
        {
            var storeManager = typeof(Mono.Security.X509.X509StoreManager);
            // Points the local-machine store root at the temporary certs folder, then clears the
            // cached machine store so that a store built on the old path is not reused.
            storeManager.GetField("_localMachinePath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Folder.File("certs"));
            storeManager.GetField("_machineStore", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // Marked as existing, so that Mono takes the folder as it is instead of working out its own again.
            Directory.CreateDirectory(Folder.File("keypairs"));
            // KeyPairPersistence is looked up in both mscorlib and Mono.Security, each copy with
            // its own static fields, so private keys saved through either one land in the
            // temporary keypairs folder.
            foreach (var assembly in new[] { typeof(object).Assembly, storeManager.Assembly })
            {
                var keys = assembly.GetType("Mono.Security.Cryptography.KeyPairPersistence");
                keys.GetField("_machinePath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Folder.File("keypairs"));
                keys.GetField("_machinePathExists", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            }
            string testFolder = Path.GetDirectoryName(typeof(MachineCertificateStores).Assembly.Location);
            // The prefix check keeps a repeated fixture construction from adding the folder to
            // PATH twice; the ':' separator is the Unix form.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(testFolder + ":"))
                Environment.SetEnvironmentVariable("PATH", testFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_SSLCERT_FILE", BindingsFile);
        }

        public static X509Certificate2[] Find(StoreName name, string subject)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try { return store.Certificates.Cast<X509Certificate2>().Where(c => c.Subject == subject).ToArray(); }
            finally { store.Close(); }
        }

        public void Dispose()
        {
            Folder.Dispose();
        }
    }

    /// <summary>
    /// Test classes in the same xUnit collection never run in parallel, because they share the same
    /// registry values and machine stores.
    /// </summary>
    [Collection("registry")]
    public class CertificateUtilsTests : IClassFixture<MachineCertificateStores>
    {
        readonly MachineCertificateStores stores;
        readonly string subject = "CN=" + Dns.GetHostName();

        public CertificateUtilsTests(MachineCertificateStores stores)
        {
            this.stores = stores;
            // xUnit builds a new instance for every test, so each test begins with the certificate
            // uninstalled, whatever the previous test left behind.
            CertificateUtils.UninstallSelfSignedCertificate();
        }

        static string Thumbprint()
        {
            // After an uninstall this reads as an empty string.
            return DockInfo.GetLocalMachineRegistryValue("NxSoapServer", "CertThumbprint").ToString();
        }

        static string[] MachineWideKeyPairs()
        {
            // This is the real machine-wide key folder, outside the redirected one; comparing its
            // files before and after the install shows that no key was written there.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "keypairs");
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        [Fact]
        public void InstallsTheSelfSignedCertificateAndItsKey()
        {
            string[] machineWideKeyPairs = MachineWideKeyPairs();
            CertificateUtils.InstallSelfSignedCertificate();
            Assert.True(CertificateUtils.IsSelfSignedCertificateInstalled());

            X509Certificate2 root = MachineCertificateStores.Find(StoreName.Root, subject).Single();
            Assert.Equal(Thumbprint(), root.Thumbprint);
            Assert.Equal(subject, root.Issuer);
            Assert.Equal("sha256RSA", root.SignatureAlgorithm.FriendlyName);
            Assert.Equal(2048, root.PublicKey.Key.KeySize);
            // The ten-year lifetime is accepted within a day either way, because the install and
            // this check happen at different moments.
            Assert.InRange(root.NotAfter, DateTime.Now.AddYears(10).AddDays(-1), DateTime.Now.AddYears(10).AddDays(1));
            var usage = root.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single();
            // 1.3.6.1.5.5.7.3.1 is the server authentication purpose, which a TLS server
            // certificate needs.
            Assert.Equal("1.3.6.1.5.5.7.3.1", usage.EnhancedKeyUsages[0].Value);

            X509Certificate2 mine = MachineCertificateStores.Find(StoreName.My, subject).Single();
            Assert.Equal(root.Thumbprint, mine.Thumbprint);
            Assert.True(mine.HasPrivateKey);
            // The stored key is the certificate's own: what it signs, the certificate's public key verifies.
            byte[] data = Encoding.ASCII.GetBytes("signed by the certificate's key");
            byte[] signature = ((RSA)mine.PrivateKey).SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.True(((RSA)mine.PublicKey.Key).VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.NotEmpty(Directory.GetFiles(stores.Folder.File("keypairs")));
            Assert.Equal(machineWideKeyPairs, MachineWideKeyPairs());

            // X509Chain builds to this root, but Mono's Verify() looks for trust anchors only in the
            // store its TLS layer reads (filled by cert-sync), not where X509Store puts them.
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Assert.True(chain.Build(root));
            // Chain building aside, the installed certificate is reported invalid, and validation
            // without force returns false.
            Assert.False(CertificateUtils.IsSelfSignedCertificateValid());
            Assert.False(CertificateUtils.ValidateSelfSignedCertificate(false));

            // Forced, the invalid certificate is replaced by a new one.
            Assert.True(CertificateUtils.ValidateSelfSignedCertificate(true));
            Assert.NotEqual(root.Thumbprint, Thumbprint());
            // The registry thumbprint is that of the only root left, so the replaced certificate
            // was removed from the Root store.
            Assert.Equal(Thumbprint(), MachineCertificateStores.Find(StoreName.Root, subject).Single().Thumbprint);
        }

        [Fact]
        public void UninstallsFromBothStores()
        {
            Assert.False(CertificateUtils.ValidateSelfSignedCertificate(false));
            CertificateUtils.InstallSelfSignedCertificate();
            // Reinstalling over an installed certificate leaves exactly one copy in each store.
            CertificateUtils.ReinstallSelfSignedCertificate();
            Assert.Single(MachineCertificateStores.Find(StoreName.Root, subject));
            Assert.Single(MachineCertificateStores.Find(StoreName.My, subject));

            CertificateUtils.UninstallSelfSignedCertificate();
            Assert.False(CertificateUtils.IsSelfSignedCertificateInstalled());
            Assert.Equal("", Thumbprint());
            Assert.Empty(MachineCertificateStores.Find(StoreName.Root, subject));
            Assert.Empty(MachineCertificateStores.Find(StoreName.My, subject));
        }

        [Fact]
        public void BindsTheCertificateToAPort()
        {
            var appId = new Guid("4dc3e181-e14b-4a21-b022-59fc669b0914");
            // Binding before any certificate is installed throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => CertificateUtils.BindSelfSignedCertificate(8443, appId, false));

            CertificateUtils.InstallSelfSignedCertificate();
            CertificateUtils.BindSelfSignedCertificate(8443, appId, false);
            string first = Thumbprint();
            Assert.Equal("0.0.0.0:8443 " + first.ToLowerInvariant() + " {" + appId + "}", File.ReadAllText(stores.BindingsFile).Trim());
            // Binding the same certificate to the same port again does not throw.
            CertificateUtils.BindSelfSignedCertificate(8443, appId, false);

            CertificateUtils.ReinstallSelfSignedCertificate();
            // After a reinstall, an unforced bind to the already-bound port throws, and its
            // message carries the new thumbprint; a forced bind replaces the binding.
            Assert.Contains("Cert Thumbprint: " + Thumbprint(), Assert.Throws<Exception>(() => CertificateUtils.BindSelfSignedCertificate(8443, appId, false)).Message);
            CertificateUtils.BindSelfSignedCertificate(8443, appId, true);
            Assert.Equal("0.0.0.0:8443 " + Thumbprint().ToLowerInvariant() + " {" + appId + "}", File.ReadAllText(stores.BindingsFile).Trim());
        }

        [Fact]
        public void HttpsNeedsAVersionAboveSixPointOne()
        {
            // The boundary lies between 6.1 and 6.2: versions 5.2 and 6.1 give false, while 6.2
            // and 10.0 give true.
            Assert.False(CertificateUtils.DoesOSVersionSupportHTTPS(new OperatingSystem(PlatformID.Win32NT, new Version(6, 1))));
            Assert.True(CertificateUtils.DoesOSVersionSupportHTTPS(new OperatingSystem(PlatformID.Win32NT, new Version(6, 2))));
            Assert.True(CertificateUtils.DoesOSVersionSupportHTTPS(new OperatingSystem(PlatformID.Win32NT, new Version(10, 0))));
            Assert.False(CertificateUtils.DoesOSVersionSupportHTTPS(new OperatingSystem(PlatformID.Win32NT, new Version(5, 2))));
        }
    }
}
