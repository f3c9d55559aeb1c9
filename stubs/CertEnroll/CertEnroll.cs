// Stand-in for the Windows CertEnroll COM interop (CERTENROLLLib), which these machines lack.
// Only the types and members CertificateUtils calls. The key pair and the self-signed certificate
// are made for real with Mono.Security; InstallResponse puts the certificate with its key into
// LocalMachine\My, and CreatePFX gives the PKCS#12 in base64.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MonoX509 = Mono.Security.X509;

namespace CERTENROLLLib
{
	public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }
	public enum X509KeySpec { XCN_AT_NONE = 0, XCN_AT_KEYEXCHANGE = 1, XCN_AT_SIGNATURE = 2 }
	public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE = 0, XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2 }
	public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }
	public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }
	public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }
	public enum X509CertificateEnrollmentContext { ContextUser = 1, ContextMachine = 2 }
	public enum InstallResponseRestrictionFlags { AllowNone = 0, AllowUntrustedCertificate = 2 }
	public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }
	public enum PFXExportOptions { PFXExportEEOnly = 0, PFXExportChainNoRoot = 1, PFXExportChainWithRoot = 2 }

	public class CX500DistinguishedName
	{
		public string Name { get; private set; }

		public void Encode(string name, X500NameFlags flags)
		{
			// Parsing checks the name the way CertEnroll would refuse a malformed one.
			Name = new X500DistinguishedName(name).Name;
		}
	}

	public class CX509PrivateKey
	{
		public string ProviderName { get; set; }
		public bool MachineContext { get; set; }
		public int Length { get; set; }
		public X509KeySpec KeySpec { get; set; }
		public X509PrivateKeyExportFlags ExportPolicy { get; set; }
		internal RSA Key { get; private set; }

		public void Create()
		{
			Key = new RSACryptoServiceProvider(Length);
		}
	}

	public class CObjectId
	{
		public string Value { get; private set; }

		public void InitializeFromValue(string value)
		{
			Value = value;
		}

		public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algorithmFlags, string algorithmName)
		{
			string oid = CryptoConfig.MapNameToOID(algorithmName);
			if (oid == null)
				throw new CryptographicException("Unknown algorithm: " + algorithmName);
			Value = oid;
			Name = algorithmName;
		}

		internal string Name { get; private set; }
	}

	public class CObjectIds : List<CObjectId>
	{
	}

	public class CX509Extension
	{
		internal MonoX509.X509Extension Extension { get; set; }
	}

	public class CX509ExtensionEnhancedKeyUsage : CX509Extension
	{
		public void InitializeEncode(CObjectIds usages)
		{
			var eku = new MonoX509.Extensions.ExtendedKeyUsageExtension();
			foreach (CObjectId usage in usages)
				eku.KeyPurpose.Add(usage.Value);
			Extension = eku;
		}
	}

	public class CX509Extensions : List<CX509Extension>
	{
	}

	public class CX509CertificateRequestCertificate
	{
		public CX500DistinguishedName Subject { get; set; }
		public CX500DistinguishedName Issuer { get; set; }
		public DateTime NotBefore { get; set; }
		public DateTime NotAfter { get; set; }
		public CObjectId HashAlgorithm { get; set; }
		public CX509Extensions X509Extensions { get; private set; }
		internal CX509PrivateKey PrivateKey { get; private set; }
		internal byte[] RawData { get; private set; }

		public CX509CertificateRequestCertificate()
		{
			X509Extensions = new CX509Extensions();
		}

		public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string template)
		{
			PrivateKey = privateKey;
		}

		/// <summary>
		/// Builds and signs the certificate with the private key (self-signed).
		/// </summary>
		public void Encode()
		{
			var builder = new MonoX509.X509CertificateBuilder(3);
			byte[] serial = Guid.NewGuid().ToByteArray();
			serial[0] &= 0x7F;
			builder.SerialNumber = serial;
			builder.SubjectName = Subject.Name;
			builder.IssuerName = Issuer.Name;
			builder.NotBefore = NotBefore.ToUniversalTime();
			builder.NotAfter = NotAfter.ToUniversalTime();
			builder.SubjectPublicKey = PrivateKey.Key;
			builder.Hash = HashAlgorithm != null ? HashAlgorithm.Name : "SHA256";
			foreach (CX509Extension extension in X509Extensions)
				builder.Extensions.Add(extension.Extension);
			RawData = builder.Sign(PrivateKey.Key);
		}
	}

	public class CX509Enrollment
	{
		private CX509CertificateRequestCertificate request;
		public string CertificateFriendlyName { get; set; }

		public void InitializeFromRequest(CX509CertificateRequestCertificate request)
		{
			this.request = request;
		}

		/// <summary>
		/// For a self-signed request the request is the certificate itself, in base64.
		/// </summary>
		public string CreateRequest()
		{
			return Convert.ToBase64String(request.RawData);
		}

		/// <summary>
		/// Installs the certificate with its private key into the LocalMachine My store.
		/// </summary>
		public void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password)
		{
			if (Convert.ToBase64String(request.RawData) != response)
				throw new CryptographicException("The response does not match the request.");
			var certificate = new X509Certificate2(Convert.FromBase64String(CreatePFX("", PFXExportOptions.PFXExportEEOnly)), "",
				X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();

			// Mono's store keeps the certificate without its key; the key goes into the machine key
			// store under the container Mono looks up for a stored certificate: its hash in hex.
			string container = BitConverter.ToString(new MonoX509.X509Certificate(request.RawData).Hash).Replace("-", "");
			var parameters = new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseMachineKeyStore };
			using (var key = new RSACryptoServiceProvider(parameters))
			{
				// Imported first: Mono persists the key it holds when PersistKeyInCsp is set, and
				// before an import that is a freshly made one.
				key.ImportParameters(request.PrivateKey.Key.ExportParameters(true));
				key.PersistKeyInCsp = true;
			}
		}

		/// <summary>
		/// The certificate and its private key as PKCS#12, in base64. A self-signed certificate is
		/// its own chain, so every export option gives the same content.
		/// </summary>
		public string CreatePFX(string password, PFXExportOptions options)
		{
			var pfx = new MonoX509.PKCS12();
			pfx.Password = password;
			// The friendly name travels as the certificate bag's friendlyName attribute (BMPString).
			var attributes = new Hashtable();
			if (!string.IsNullOrEmpty(CertificateFriendlyName))
				attributes["1.2.840.113549.1.9.20"] = new ArrayList { Encoding.BigEndianUnicode.GetBytes(CertificateFriendlyName) };
			pfx.AddCertificate(new MonoX509.X509Certificate(request.RawData), attributes);
			pfx.AddPkcs8ShroudedKeyBag(request.PrivateKey.Key);
			return Convert.ToBase64String(pfx.GetBytes());
		}
	}
}
