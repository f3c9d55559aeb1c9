using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;
using Microsoft.Win32;
using System.Net;

namespace GarmeTor
{
	public static class CertificateUtils
	{
		/*
		 * Validates whether or not the OS being used supports HTTPS
		 * Only OS versions newer than 6.1 (Windows 7 / Server 2008 R2) are considered to support it.
		 */
		public static bool DoesOSVersionSupportHTTPS(OperatingSystem OSVersion)
		{
			// Version 6.1 gives false; 6.2 and 10.0 give true.
			return (OSVersion.Version.Major > 6) || (OSVersion.Version.Major == 6 && OSVersion.Version.Minor > 1);
		}

		private static X509Certificate2 GetInstalledSelfSignedCertificate()
		{
			string thumbprint = GetSelfSignedCertificateThumbprint();

			// An empty registry thumbprint skips the store lookup. Only the LocalMachine Root
			// store is searched.
			return string.IsNullOrEmpty(thumbprint) ?
				null : GetCertificateByThumbprint(thumbprint, StoreName.Root, StoreLocation.LocalMachine);
		}

		public static bool IsSelfSignedCertificateInstalled()
		{
			return GetInstalledSelfSignedCertificate() != null;
		}

		public static bool IsSelfSignedCertificateValid()
		{
			X509Certificate2 activeCertificate = GetInstalledSelfSignedCertificate();
			return activeCertificate != null && activeCertificate.Verify();
		}

		/// <summary>
		/// Installs when missing, then verifies. With forceInstall, a failed check triggers a
		/// reinstall and true is returned without verifying again. Without it, only the current
		/// state is reported.
		/// </summary>
		public static bool ValidateSelfSignedCertificate(bool forceInstall)
		{
			bool valid = IsSelfSignedCertificateInstalled();
			if (!valid && forceInstall)
				InstallSelfSignedCertificate();

			valid = IsSelfSignedCertificateValid();
			if (!valid && forceInstall)
			{
				ReinstallSelfSignedCertificate();
				valid = true;
			}

			return valid;
		}

		/**
		 * Public Functions
		 */
		#region Public Functions

		public static void InstallSelfSignedCertificate()
		{
			// The common name is this machine's host name.
			X509Certificate2 certificate = CreateSelfSignedCertificate(Dns.GetHostName(), "Garmetor LAN Self-Signed Certificate");
			if (certificate == null)
				throw new Exception("Failed to create a self-signed certificate!");

			InstallSelfSignedCertificate(certificate, StoreName.Root, StoreLocation.LocalMachine);
			// The thumbprint is recorded only after the Root store add succeeds, so the registry
			// never points at a certificate that failed to install.
			SetSelfSignedCertificateThumbprint(certificate.Thumbprint);
		}

		public static void ReinstallSelfSignedCertificate()
		{
			UninstallSelfSignedCertificate();
			InstallSelfSignedCertificate();
		}

		public static void UninstallSelfSignedCertificate()
		{
			// The My lookup uses the registry thumbprint, so it must run before that value is
			// cleared below. The machine-context enrollment leaves a copy of the certificate in
			// LocalMachine My.
			X509Certificate2 certificate = GetInstalledSelfSignedCertificate();
			// Since we have an installed certificate, we must remove the certificate (from your computer's certificate manager) in the
			// 'My' certificate store that refers to the old certificate..
			X509Certificate2 previousCertificate = GetCertificateByThumbprint(GetSelfSignedCertificateThumbprint(),
				StoreName.My, StoreLocation.LocalMachine);
			if (certificate != null)
			{
				X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
				store.Open(OpenFlags.ReadWrite);
				store.Remove(certificate);
				store.Close();

				// The registry entry is cleared only when the Root copy was found and removed.
				SetSelfSignedCertificateThumbprint(String.Empty);
			}

			if (previousCertificate != null)
			{
				X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				store.Open(OpenFlags.ReadWrite);
				store.Remove(previousCertificate);
				store.Close();
			}
		}

		public static void BindSelfSignedCertificate(short port, Guid appID, bool forceBind)
		{
			// Throws ArgumentNullException when no installed certificate is found.
			BindCertificateByThumbprint(GetInstalledSelfSignedCertificate(), port, appID, forceBind);
		}

		#endregion

		/**
		 * Local Functions
		 */
		#region Local Functions

		/*
		 * Function to add a certificate to a certificate store.
		 * StoreName and StoreLocation refer to where the certificate will be installed (at what level)
		 */
		private static void InstallSelfSignedCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
		{
			try
			{
				if (certificate == null)
					throw new ArgumentNullException("certificate");

				X509Store store = new X509Store(storeName, storeLocation);
				store.Open(OpenFlags.ReadWrite);
				store.Add(certificate);
				store.Close();

			} catch (Exception e)
			{
				throw e;
			}
		}

		/*
		 * Function to create a self-signed SSL server certificate
		 * @subjectName: The owner of the certificate (used as the certificate's common name)
		 * @friendlyName: The friendly name shown for the certificate
		 * 
		 * The output is an exportable certificate loaded from the generated PFX.
		 */
		private static X509Certificate2 CreateSelfSignedCertificate(string subjectName, string friendlyName)
		{
			CX500DistinguishedName dn = new CX500DistinguishedName();
			dn.Encode("CN=" + subjectName, X500NameFlags.XCN_CERT_NAME_STR_NONE);

			CX509PrivateKey privateKey = new CX509PrivateKey();
			// Writing LocalMachine stores and keys generally needs administrator rights.
			privateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
			privateKey.MachineContext = true;
			privateKey.Length = 2048;
			privateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
			// Plaintext export is needed so CreatePFX below can include the private key.
			privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
			privateKey.Create();

			// create SHA(256) 
			var hashobj = new CObjectId();
			hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
				ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
				AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

			// add extended key usage (1.3.6.1.5.5.7.3.1 is for SSL Server)
			var oid = new CObjectId();
			oid.InitializeFromValue("1.3.6.1.5.5.7.3.1");
			var oidlist = new CObjectIds();
			oidlist.Add(oid);
			var eku = new CX509ExtensionEnhancedKeyUsage();
			eku.InitializeEncode(oidlist);

			// create the self signing request
			var cert = new CX509CertificateRequestCertificate();
			// The empty string means no certificate template.
			cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
			cert.Subject = dn;
			cert.Issuer = dn; // the issuer and the subject are the same
			// Valid from now for ten years, in local time.
			cert.NotBefore = DateTime.Now;
			cert.NotAfter = DateTime.Now.AddYears(10);
			cert.X509Extensions.Add((CX509Extension)eku); // add the EKU
			cert.HashAlgorithm = hashobj; // Specify the hashing algorithm
			cert.Encode(); // encode the certificate

			// Do the final enrollment process
			var enroll = new CX509Enrollment();
			enroll.InitializeFromRequest(cert); // load the certificate
			enroll.CertificateFriendlyName = friendlyName; // Optional: add a friendly name

			// The request is installed back as its own response. AllowUntrustedCertificate is
			// required because the self-signed certificate is not yet trusted at this point.
			string csr = enroll.CreateRequest(); // Output request
												 // and install it back as the response
			enroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate,
				csr, EncodingType.XCN_CRYPT_STRING_BASE64, ""); // no password
																// output a base64 encoded PFX
			
			string base64 = enroll.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot);
			// The PFX uses an empty password, so it is loaded with "" as well. Exportable keeps
			// the key exportable in the returned object.
			return new X509Certificate2(Convert.FromBase64String(base64), "", X509KeyStorageFlags.Exportable);
		}

		// Function used to fetch a certificate by its thumbprint
		private static X509Certificate2 GetCertificateByThumbprint(string thumbprint, StoreName storeName, StoreLocation storeLocation)
		{
			X509Store store = new X509Store(storeName, storeLocation);
			store.Open(OpenFlags.ReadOnly);

			// With validOnly false, expired or untrusted certificates still match; the first match
			// is returned.
			X509Certificate2Collection certificates = store.Certificates.Find(
				X509FindType.FindByThumbprint, thumbprint, false);
			store.Close();

			return (certificates != null) && (certificates.Count > 0) ? certificates[0] : null;
		}

		// Returns the thumbprint of the self-signed certificate from the registry
		private static string GetSelfSignedCertificateThumbprint()
		{
			return DockInfo.GetLocalMachineRegistryValue("NxSoapServer", "CertThumbprint").ToString();
		}

		private static void SetSelfSignedCertificateThumbprint(string thumbprint)
		{
			string path = DockInfo.GetLocalMachineRegistryPath("NxSoapServer");
			// Writes go to the 32-bit registry view even on 64-bit Windows.
			using (RegistryKey localMachine = RegistryKey.OpenBaseKey(
				RegistryHive.LocalMachine, RegistryView.Registry32))
			{
				RegistryKey registryKey = localMachine.OpenSubKey(path, true);
				if (registryKey == null)
				{
					// The handle from CreateSubKey is discarded and the key is reopened writable.
					localMachine.CreateSubKey(path);
					registryKey = localMachine.OpenSubKey(path, true);
				}

				registryKey.SetValue("CertThumbprint", thumbprint, RegistryValueKind.String);
			}
		}

		/*
		 * Function to bind a certificate to a process app id (the service) by necessity of HTTPS support.
		 * In contrast to installing and creating certificates, this does NOT use the C# SDk, as binding an cert is not supported.
		 */
		private static void BindCertificateByThumbprint(X509Certificate2 certificate, short port, Guid appID, bool forceBind)
		{
			if (certificate == null)
				throw new ArgumentNullException("certificate");
			if (string.IsNullOrEmpty(appID.ToString()))
				throw new ArgumentNullException("appID");

			// Does nothing more when the thumbprint already appears in the netsh output for this
			// port.
			if (IsCertificateThumbprintBounded(certificate.Thumbprint, port))
				return;

			// Deleting the old binding first, ignoring failure when none exists, lets the add
			// below succeed. netsh refuses to add over an existing binding for the same ipport.
			if (forceBind == true)
				UnbindCertificate(port, true);

			// The thumbprint goes into the netsh command line, so only letters and digits are
			// allowed.
			if (!certificate.Thumbprint.All(char.IsLetterOrDigit))
			{
				throw new System.Exception("Failed to bind invalid client certificate:" + Environment.NewLine +
					"Cert Thumbprint: " + certificate.Thumbprint);
			}

			Process p = new Process();
			p.StartInfo = new ProcessStartInfo()
			{
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
				CreateNoWindow = true,
				FileName = "netsh.exe",
				Arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}", port, certificate.Thumbprint, appID),
				RedirectStandardOutput = true
			};

			using (Process netshProcess = p)
			{
				netshProcess.Start();
				netshProcess.WaitForExit();
				if (netshProcess.ExitCode != 0)
				{
					// Standard output is read only on failure, to put netsh's message into the
					// exception.
					using (StreamReader reader = netshProcess.StandardOutput)
					{
						string stdOutput = reader.ReadToEnd();
						throw new System.Exception(string.Format("Failed to bind client certificate for the following parameters:" + Environment.NewLine +
							" Exit Code: {0}" + Environment.NewLine + " Cert Thumbprint: {1}" + Environment.NewLine + " Port: {2} " + Environment.NewLine + "{3} ",
							netshProcess.ExitCode, certificate.Thumbprint, port,
							stdOutput));
					}
				}
			}

		}

		/*
		 * Function used to unbind a certificate (as in the above method, uses netsh)
		 */
		private static void UnbindCertificate(short port, bool silent)
		{
			Process p = new Process();
			p.StartInfo = new ProcessStartInfo()
			{
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
				CreateNoWindow = true,
				FileName = "netsh.exe",
				Arguments = string.Format("http delete sslcert ipport=0.0.0.0:{0}", port)
			};

			using (Process netshProcess = p)
			{
				netshProcess.Start();
				netshProcess.WaitForExit();
				if (netshProcess.ExitCode != 0 && !silent)
					throw new System.Exception(string.Format("Failed to unbind client certificate for port: {0}", port));
			}
		}

		/*
		 * Function to see if a key thumbprint is bound to a service via NetSH
		 */
		private static bool IsCertificateThumbprintBounded(string certThumbprint, short port)
		{
			if (string.IsNullOrEmpty(certThumbprint))
				throw new ArgumentNullException("certThumbprint");

			bool success = false;

			Process p = new Process();
			p.StartInfo = new ProcessStartInfo()
			{
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
				CreateNoWindow = true,
				FileName = "netsh.exe",
				Arguments = string.Format("http show sslcert ipport=0.0.0.0:{0}", port), 
				RedirectStandardOutput = true
			};

			using (Process netshProcess = p)
			{
				netshProcess.Start();
				netshProcess.WaitForExit();

				using (StreamReader reader = netshProcess.StandardOutput)
				{
					string stdOutput = reader.ReadToEnd();
					// Matched case-insensitively, since X509Certificate2.Thumbprint is uppercase
					// hex and netsh may print the hash in another case.
					success = (stdOutput.IndexOf(certThumbprint, StringComparison.OrdinalIgnoreCase) >= 0);
				}
			}

			return success;
		}


		#endregion
	}
}
