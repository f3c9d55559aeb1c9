/*
 * Talks to a license server over TCP on behalf of one subkey, and separately fetches cached
 * database passwords. Connecting sends a fixed 176-byte register packet on a fresh socket, or
 * takes a pooled socket matched by that same register value. Most queries go through
 * CheckServerForLicense, which sends a feature code and reads back counts, a licensed flag, an
 * expiration and a free-text tail. The answers are then cached in instance fields until a
 * deactivation clears them. Any send or receive failure marks the socket so Dispose closes it
 * instead of returning it to the pool. The static password cache is shared by all instances and
 * guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GarmeTor
{
	/// <summary>
	/// Holds one connection to the license server plus lazily filled answer caches. The constructor
	/// connects at once, so connection and registry-lookup failures surface from new rather than
	/// from the first query. Caches live per instance, so a new LicenseClient always starts by
	/// asking the server again.
	/// </summary>
	public class LicenseClient : NxSocket
	{
		/// <summary>
		/// Packed and sequential so the marshaled bytes match the wire layout exactly: 4 + 4 + 2 +
		/// 4 + 33 + 129 = 176 bytes, which is also the declared Size and the value Connect stores
		/// in wSize.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1, Size=176)]
		private struct _LicenseRegister
		{
			public UInt32 dwVer;
			public UInt32 dwKey;
			public UInt16 wSize;
			public UInt32 PacketType;
			/// <summary>
			/// Always exactly 33 bytes after SetServer; ByValArray marshaling needs the array
			/// length to equal SizeConst.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=33)]
			public Byte[] szServer;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=129)]
			public Byte[] szDatabase;

			/// <summary>
			/// Copies each character's low byte, so characters above 0xFF lose their high byte. For
			/// "SQL1" the first 4 bytes hold the characters and the other 29 are zero. A name of 33
			/// or more characters fills every byte and anything past 33 is dropped. A null name
			/// throws when its Length is read.
			/// </summary>
			public void SetServer(String serverName)
			{
				szServer = new Byte[33];

				for (int i = 0; i < 33; ++i)
				{
					if (i < serverName.Length)
						szServer[i] = (Byte)serverName[i];
					else
						szServer[i] = 0;
				}
			}

			/// <summary>
			/// Same byte-per-character copy as SetServer, into a 129-byte buffer: shorter names are
			/// zero-padded and longer ones cut at 129 characters.
			/// </summary>
			public void SetDatabase(String database)
			{
				szDatabase = new Byte[129];

				for (int i = 0; i < 129; ++i)
				{
					if (i < database.Length)
						szDatabase[i] = (Byte)database[i];
					else
						szDatabase[i] = 0;
				}
			}

			/// <summary>
			/// Compares the two byte arrays by content through StructuralEqualityComparer rather
			/// than by reference, so two registers built separately from the same server and
			/// database names are equal.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (!(obj is _LicenseRegister))
					return false;

				var other = (_LicenseRegister) obj;

				return this.dwVer == other.dwVer &&
					this.dwKey == other.dwKey &&
					this.wSize == other.wSize &&
					this.PacketType == other.PacketType &&
					System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(this.szServer, other.szServer) &&
					System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(this.szDatabase, other.szDatabase);
			}

			/// <summary>
			/// Mixes the four numeric fields with distinct multipliers and XORs in the hash codes
			/// of the two array objects themselves.
			/// </summary>
			public override int GetHashCode()
			{
				return (int) this.dwVer * 7 ^
					(int) this.dwKey * 93 ^
					(int) this.wSize * 5 ^
					(int) this.PacketType * 311 ^
					this.szServer.GetHashCode() ^
					this.szDatabase.GetHashCode();
			}
		};

		/// <summary>
		/// Built in Connect and reused in Dispose, where it goes back to ConnectedSocketPool with
		/// the socket, so the same value that found or created the socket also keys its return.
		/// </summary>
		private LicenseClient._LicenseRegister licenseRegister;

		private const int LicenseServerPort = 11987;

		private readonly String subkey;
		/// <summary>
		/// Starts true and is only ever cleared, by a failed SendRequest or ReceiveBytes; once
		/// false, Dispose closes the socket instead of pooling it.
		/// </summary>
		private bool recycleSocketWhenDone = true;

		#region Constructors and destructors

		/// <summary>
		/// The subkey must be set before Connect, because Connect reads the server address,
		/// timeout, SQL server and database through it.
		/// </summary>
		public LicenseClient(String subkey)
		{
			this.subkey = subkey;
			this.Connect();
		}

		/// <summary>
		/// Either hands a healthy socket back to the pool or shuts it down. Shutdown and Disconnect
		/// errors are swallowed because the socket is disposed right after either way. Clearing the
		/// field makes a second Dispose skip straight to base.Dispose, and also keeps the pooled
		/// socket away from anything that base.Dispose does to this.socket.
		/// </summary>
		public override void Dispose()
		{
			if (socket != null)
			{
				if (!this.CanReuseSocket()) {
					if (socket.Connected) {
						try {
							socket.Shutdown(SocketShutdown.Both);
							socket.Disconnect(false);
						} catch (Exception) {
						}
					}	
					
					socket.Dispose();
				} else {
					ConnectedSocketPool.PutSocket(socket, licenseRegister);
				}

				this.socket = null;
			}
			base.Dispose();
		}

		/// <summary>
		/// Two reasons to refuse reuse: an earlier I/O failure, or unread bytes still waiting.
		/// Those bytes would otherwise be read as the start of the next owner's reply.
		/// </summary>
		private bool CanReuseSocket() {
			if (!this.recycleSocketWhenDone) {
				return false;
			}
			if (socket.Available > 0)
			{
				// We have some extra data in this socket.  It won't
				// have been used in subsequent packets.  Close it because
				// we don't want it.
				return false;
			}

			return true;
		}

		/// <summary>
		/// The order matters. Build the register first, because it is the pool lookup key. Then get
		/// or open the socket, apply options, and only on a fresh socket send the register. The
		/// endpoint combines the configured server IP with the fixed port 11987.
		/// </summary>
		private void Connect()
		{
			IPEndPoint licenseEndPoint = new IPEndPoint(IPAddress.Parse(DockInfo.GetNxLicenseServerIP(subkey)), LicenseClient.LicenseServerPort);

			SocketType socketType = SocketType.Stream;
			ProtocolType protocolType = ProtocolType.Tcp;

			// The timeout is in seconds. A missing or non-numeric registry value gives 15. Parsed
			// values are clamped to 5..120, so 3 becomes 5, 300 becomes 120 and 30 stays 30.
			int nTimeout;
			if (!Int32.TryParse(DockInfo.GetLocalMachineRegistryValue(subkey, "LicenseClientTimeout").ToString(), out nTimeout))
				nTimeout = 15;
			else
			{
				if (nTimeout < 5)
					nTimeout = 5;
				if (nTimeout > 120)
					nTimeout = 120;
			}

			this.licenseRegister.SetServer(DockInfo.GetSqlServerNameForLicenseOrDefault(subkey));
			this.licenseRegister.SetDatabase(DockInfo.GetDatabase(subkey));
			this.licenseRegister.dwVer = 0;
			this.licenseRegister.dwKey = 0;
			this.licenseRegister.PacketType = (UInt32) NxSocket.PacketType.PACKET_TYPE_LICENSE_REGISTER;
			// Marshal.SizeOf of the packed struct, i.e. 176, so the size field always describes
			// the whole register packet.
			this.licenseRegister.wSize = (UInt16) Marshal.SizeOf(licenseRegister);

			// This is convoluted, but we need to know if we're connected to the server or not.
			// Rather than using a HasConnected property/method, we don't set the socket until a
			// new connection has been established.
			bool reusingSocket = false;
			// The socket field is assigned only from a pooled socket or after a new socket is
			// created. A pooled socket comes back already connected and already registered.
			if ((this.socket = ConnectedSocketPool.GetSocket(licenseEndPoint, socketType, protocolType, licenseRegister)) != null) {
				reusingSocket = true;
			} else {
				this.socket = new Socket(licenseEndPoint.AddressFamily, socketType, protocolType);

				// Connect throws on refusal or timeout, so the constructor fails and no register
				// is sent.
				this.socket.Connect(licenseEndPoint);
			}


			// NoDelay turns off Nagle batching so each small request leaves immediately. The
			// timeouts are applied to pooled sockets too, so every instance uses its own registry
			// timeout.
			this.socket.NoDelay = true;
			this.socket.SendTimeout = nTimeout * 1000;
			this.socket.ReceiveTimeout = nTimeout * 1000;

			if (!reusingSocket) {
				// We're sending a 'Register' message to the license server that will cause
				// it to establish which computer/instance mapping to use with this connection.
				// This register receives no response
				byte[] licenseRegisterBytes = new byte[Marshal.SizeOf(licenseRegister)];
				// Marshals the struct into unmanaged memory and copies those 176 bytes into a
				// managed array, which is the exact byte image the server expects. The buffer is
				// freed before sending.
				IntPtr ptrLr = Marshal.AllocHGlobal(Marshal.SizeOf(licenseRegister));
				Marshal.StructureToPtr(licenseRegister, ptrLr, true);
				Marshal.Copy(ptrLr, licenseRegisterBytes, 0, (int)Marshal.SizeOf(licenseRegister));
				Marshal.FreeHGlobal(ptrLr);
				
				socket.Send(licenseRegisterBytes);
			}
		}

		/// <summary>
		/// Wraps the base send so any exception marks the connection unusable for pooling; the bare
		/// throw rethrows the same exception unchanged to the caller.
		/// </summary>
		protected override void SendRequest(IPacketRequest request, string appendStringToRequest, PacketType packetType)
		{
			try		{
				base.SendRequest(request, appendStringToRequest, packetType);
			}
			catch (Exception) {
				// This socket is in a bad state.  We probably threw an exception above because we got something unexpected.
				// Take this socket and close it so we don't reuse it.
				recycleSocketWhenDone = false;
				throw;
			}
		}

		/// <summary>
		/// Same guard for receives: a timeout or short read leaves the stream position unknown, so
		/// the socket must not be pooled.
		/// </summary>
		protected override byte[] ReceiveBytes(int countBytesToReceive)
		{
			try {
				return base.ReceiveBytes(countBytesToReceive);
			}
			catch (Exception) {
				recycleSocketWhenDone = false;
				throw;
			}
		}

		#endregion

		#region GET methods

		/// <summary>
		/// Caches only a successful reply. A failure throws GarmeTorLicenseException with the
		/// server's code and leaves _licenseKeyLoaded false, so the next call asks again. The
		/// request has no body; only the packet types differ.
		/// </summary>
		private void LoadLicenseKey()
		{
			if (_licenseKeyLoaded == true)
				return;

			var response = SendReceive<_LicenseKeyResponse>(null, PacketType.PACKET_TYPE_LICENSE_KEY_REQUEST, PacketType.PACKET_TYPE_LICENSE_KEY);

			if (response.ResponseEnum == ELicenseResponse.lrSuccess)
			{
				_licenseKeyLoaded = true;
				_licenseKey = (int)response.dwLicenseKey;
				_licenseKeyActivated = response.bActive;
				return;
			}

			throw new GarmeTorLicenseException(response.ResponseEnum);
		}

		/// <summary>
		/// 4-byte response code, 4-byte key, and a Bool marshaled as a 4-byte integer, giving 12
		/// bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1, Size=12)]
		private struct _LicenseKeyResponse
		{
			[MarshalAs(UnmanagedType.U4)]
			public ELicenseResponse ResponseEnum;

			public UInt32 dwLicenseKey;

			[MarshalAs(UnmanagedType.Bool)]
			public Boolean bActive;
		}

		/// <summary>
		/// _licenseKeyActivated tells HandleLicenseCheck and RequestIpad whether the key is a demo
		/// or an activated key; it is only meaningful once _licenseKeyLoaded is true.
		/// </summary>
		private bool _licenseKeyLoaded = false, _licenseKeyActivated = false;
		private int _licenseKey;

		/// <summary>
		/// Loads a count once through the caller's own flag and field passed by ref. On the first
		/// GetPPCCountAllowed call _ppcsLoaded is false, so the server is asked, _ppcsAllowed is
		/// set and the flag becomes true; later calls return the stored value with no traffic. A
		/// failed lookup throws and leaves the flag false.
		/// </summary>
		private void GetLicensedCount(ref bool bLoaded, ref UInt32 nInt, ELicensedFeature elf)
		{
			if (bLoaded == false)
			{
				UInt32 count;
				if (GetLicensedCount(elf, out count))
				{
					nInt = count;
					bLoaded = true;
				}
				else
					throw new GarmeTorLicenseException(GarmeTorLicenseException.ReasonCode.Unknown);
			}
		}

		private bool _ppcsLoaded = false;
		private UInt32 _ppcsAllowed = 0;

		private bool _palmsLoaded = false;
		private UInt32 _palmsAllowed = 0;

		private bool _nexSyncLoaded = false;
		private UInt32 _nexSyncAllowed = 0;

		/// <summary>
		/// Success and the three failure codes for an invalid, fully used or expired license all
		/// count as "the server answered with data", because those replies still carry the licensed
		/// count. Only the other codes make this return false.
		/// </summary>
		private bool GetLicensedCount(ELicensedFeature elf, out UInt32 countLicensed)
		{
			bool licensed;
			UInt32 countUsed;
			DateTime? expiration;
			String extInfo;
			
			switch (CheckServerForLicense(elf, false, "", out licensed, out countLicensed, out countUsed, out expiration, out extInfo))
			{
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					return true;
				default:
					break;
			}

			return false;
		}

		/// <summary>
		/// Each of these count getters throws GarmeTorLicenseException (Unknown) if the server
		/// gives no usable answer, unlike the ID-list getters below, which return null instead.
		/// </summary>
		public UInt32 GetPPCCountAllowed()
		{
			this.GetLicensedCount(ref _ppcsLoaded, ref _ppcsAllowed, ELicensedFeature.lfPPCs);

			return _ppcsAllowed;
		}

		public UInt32 GetPalmCountAllowed()
		{
			this.GetLicensedCount(ref _palmsLoaded, ref _palmsAllowed, ELicensedFeature.lfPalms);

			return _palmsAllowed;
		}

		public UInt32 GetNexSyncCountAllowed()
		{
			this.GetLicensedCount(ref _nexSyncLoaded, ref _nexSyncAllowed, ELicensedFeature.lfNexSync);

			return _nexSyncAllowed;
		}


		public int GetLicenseKey()
		{
			LoadLicenseKey();

			return _licenseKey;
		}

		/// <summary>
		/// Returns null and the count getter returns 0 when the server replied with a hard error,
		/// since EnsureLicensedIDs leaves the array null in that case. A later call retries. The
		/// returned array is the cached one itself.
		/// </summary>
		public Int32[] GetUsedEMRProviderIDs()
		{
			EnsureEMRProviders();

			return _usedEMRProviderIDs;
		}

		public UInt32 GetAllowedEMRProviderCount()
		{
			EnsureEMRProviders();

			return _countEMRProvidersAllowed;
		}

		public Int32[] GetUsedSecEMRProviderIDs()
		{
			EnsureSecEMRProviders();

			return _usedSecEMRProviderIDs;
		}

		public UInt32 GetAllowedSecEMRProviderCount()
		{
			EnsureSecEMRProviders();

			return _countSecEMRProvidersAllowed;
		}

		/// <summary>
		/// Null when the server sent no caret-separated date or an empty date part; see
		/// EnsureSecEMRProviders.
		/// </summary>
		public DateTime? GetSecEMRProviderRestrictionEffectDate()
		{
			EnsureSecEMRProviders();

			return _secEMRProviderRestrictionEffectDate;
		}

		/// <summary>
		/// Compares against the local clock, so the restriction starts at local midnight of the
		/// parsed date when no time was given. With no date this is always false.
		/// </summary>
		public bool IsSecEMRProviderRestrictionInEffect()
		{
			EnsureSecEMRProviders();

			return _secEMRProviderRestrictionEffectDate.HasValue && DateTime.Now >= _secEMRProviderRestrictionEffectDate.Value;
		}

		public Int32[] GetUsedNuanceUserIDs()
		{
			EnsureNuanceUsers();

			return _usedNuanceUserIDs;
		}

		public UInt32 GetAllowedNuanceUserCount()
		{
			EnsureNuanceUsers();

			return _countNuanceUsersAllowed;
		}

		public Int32[] GetUsedPortalProviderIDs()
		{
			EnsurePortalProviders();

			return _usedPortalProviderIDs;
		}

		public UInt32 GetAllowedPortalProviderCount()
		{
			EnsurePortalProviders();

			return _countPortalProvidersAllowed;
		}

		public UInt32 GetAllowedAnalyticsUserCount()
		{
			EnsureAnalyticsUsers();

			return _countAnalyticsUsersAllowed;
		}

		/// <summary>
		/// Uses the throwing ref-based loader, unlike the other provider getters, which fall back
		/// to null or 0.
		/// </summary>
		public UInt32 GetIagnosisProviderCount()
		{
			this.GetLicensedCount(ref _nIagnosisProviderCountLoaded, ref _nIagnosisProviderCount, ELicensedFeature.lfIagnosisProviders);

			return _nIagnosisProviderCount;
		}

		public UInt32 GetAllowedCustomReportingUserCount()
		{
			EnsureCustomReportingUsers();

			return _countCustomReportingUsersAllowed;
		}

		/// <summary>
		/// The server sends a 32-bit count but only its low byte is kept, so 300 arrives here as
		/// 44. If the anchor request failed, this returns 0 and the password is null.
		/// </summary>
		public byte GetAnchorCallerCount()
		{
			EnsureAnchorInfo();

			return anchorCallerCount;
		}

		public String GetAnchorPassword()
		{
			EnsureAnchorInfo();

			return anchorPassword;
		}

		public String GetNuanceLicenseGuid()
		{
			EnsureNuanceLicenseGuid();

			return _nuanceLicenseGuid;
		}

		public Int32[] GetUsedDrFirstPrescribersIDs()
		{
			EnsureDrFirstPrescribers();

			return _usedDrFirstPrescribersIDs;
		}

		public UInt32 GetAllowedDrFirstPrescribersCount()
		{
			EnsureDrFirstPrescribers();

			return _countDrFirstPrescribersAllowed;
		}

		/// <summary>
		/// The list comes from a separate server request and is cleared by
		/// DeactivateDrFirstPrescriber, so the next call after a deactivation refetches it.
		/// </summary>
		public Int32[] GetInactiveDrFirstPrescribersIDs()
		{
			GetInactiveDrFirstPrescribers();

			return inactiveDrFirstPrescribers;
		}

		public Int32[] GetUsedDrFirstEPCSPrescribersIDs()
		{
			EnsureDrFirstEPCSPrescribers();

			return _usedDrFirstEPCSPrescribersIDs;
		}

		public UInt32 GetAllowedDrFirstEPCSPrescribersCount()
		{
			EnsureDrFirstEPCSPrescribers();

			return _countDrFirstEPCSPrescribersAllowed;
		}

		public Int32[] GetInactiveDrFirstEPCSPrescribersIDs()
		{
			GetInactiveDrFirstEPCSPrescribers();

			return inactiveDrFirstEPCSPrescribers;
		}

		/// <summary>
		/// For the ID-list features, a null array means "not loaded yet" and an empty array means
		/// "loaded, nothing used"; the Ensure methods depend on that difference to decide whether
		/// to ask the server.
		/// </summary>
		private Int32[] _usedEMRProviderIDs;
		private UInt32 _countEMRProvidersAllowed;

		private Int32[] _usedSecEMRProviderIDs;
		private UInt32 _countSecEMRProvidersAllowed;
		private DateTime? _secEMRProviderRestrictionEffectDate;

		private Int32[] _usedNuanceUserIDs;
		private UInt32 _countNuanceUsersAllowed;

		private Int32[] _usedPortalProviderIDs;
		private UInt32 _countPortalProvidersAllowed;

		/// <summary>
		/// Features with no ID list need an explicit flag, because a zero count is a valid loaded
		/// value.
		/// </summary>
		private bool _loadedAnalyticsUsersAllowed = false;
		private UInt32 _countAnalyticsUsersAllowed;

		private bool _nIagnosisProviderCountLoaded = false;
		private UInt32 _nIagnosisProviderCount;

		private bool _loadedCustomReportingUsersAllowed = false;
		private UInt32 _countCustomReportingUsersAllowed;

		/// <summary>
		/// 4-byte code, 4-byte caller count and a 51-character in-place string buffer; the declared
		/// Size sets the packet to 60 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 60)]
		private struct AnchorLicenseInfo {
			[MarshalAs(UnmanagedType.U4)]
			public ELicenseResponse response;
			public UInt32 callerCount;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
			public String password;
		};
		private bool anchorInfoLoaded = false;
		private byte anchorCallerCount;
		private String anchorPassword;

		private string _nuanceLicenseGuid;
		private bool _nuanceLicenseGuidLoaded = false;

		private UInt32 _countDrFirstPrescribersAllowed;
		private Int32[] _usedDrFirstPrescribersIDs;
		private Int32[] inactiveDrFirstPrescribers;

		private UInt32 _countDrFirstEPCSPrescribersAllowed;
		private Int32[] _usedDrFirstEPCSPrescribersIDs;
		private Int32[] inactiveDrFirstEPCSPrescribers;

		/// <summary>
		/// concurrentDataLoaded and the two concurrent fields are protected, so derived classes can
		/// read or reset them; LoadConcurrentData fills them.
		/// </summary>
		protected bool concurrentDataLoaded = false;
		protected UInt32 concurrentTSLicensesAllowed;
		/// <summary>
		/// Filled by LoadWorkstations and LoadIpads; null means not yet loaded or the last load
		/// failed, which the public getters turn into an exception.
		/// </summary>
		private String[] _workstationsUsed;
		private UInt32 _workstationsAllowed = 0;

		private String[] _ipadsUsed;
		private UInt32 _ipadsAllowed = 0;
		
		protected String[] concurrentTSPool;

		/// <summary>
		/// A bare 4-byte result code, used for replies whose data, if any, arrives in the appended
		/// string returned by SendReceive.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 4)]
		private struct ResponseOnly {
			[MarshalAs(UnmanagedType.U4)]
			public ELicenseResponse response;
		};

		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 52)]
		private struct NuanceLicenseGuid {
			[MarshalAs(UnmanagedType.U4)]
			public ELicenseResponse response;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
			public String nuanceLicenseGuid;
		};

		/// <summary>
		/// The request body for every feature query: the feature number and an increment flag, each
		/// marshaled as 4 bytes. Increment true asks the server to claim a license for the
		/// extra-info string sent with it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1, Size=8)]
		private struct _LicenseRequest {
			[MarshalAs(UnmanagedType.U4)]
			public ELicensedFeature elfFeature;

			[MarshalAs(UnmanagedType.Bool)]
			public Boolean bIncrement;
		}

		/// <summary>
		/// Mirrors the Windows SYSTEMTIME layout: eight 16-bit fields in this order, 16 bytes. Only
		/// year, month and day are read.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
		private struct _SYSTEMTIME {
			public UInt16 wYear;
			public UInt16 wMonth;
			public UInt16 wDayOfWeek;
			public UInt16 wDay;
			public UInt16 wHour;
			public UInt16 wMinute;
			public UInt16 wSecond;
			public UInt16 wMilliseconds;
		}

		/// <summary>
		/// Field order is the wire order; a year of zero in stExpiration means no expiration.
		/// nPracticeType and nSubscriptionLocalHosted are read only by the raw requests in
		/// GetPracticeType and GetSubscriptionLocalHosted, because CheckServerForLicense does not
		/// return them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1, Size=36)]
		private struct _LicenseRequestResponse {			
			[MarshalAs(UnmanagedType.U4)]
			public ELicenseResponse elrResponse;

			[MarshalAs(UnmanagedType.Bool)]
			public Boolean bLicensed;

			public UInt32 nNumberLicensed;
			public UInt32 nNumberUsed;

			//SYSTEMTIME
			public _SYSTEMTIME stExpiration;

			public uint nPracticeType;

			public uint nSubscriptionLocalHosted;
		}

		/* Licensed Features - used to determine what the software client requests of the software server */
		private enum ELicensedFeature {
			lfWorkstations = 0,
			lfDoctors = 1,
			lfPPCs = 2,
			lfSupportExpiration = 3,
			lfPatientsModule = 4,
			lfScheduler = 5,
			lfBilling = 6,
			lfHCFA = 7,
			lfLetters = 8,
			lfQuotes = 9,
			lfMarketing = 10,
			lfInventory = 11,
			lfEBilling = 12,
			lfMirror = 13,
			lfInform = 14,
			lfQuickbooks = 15,
			lfNexForms = 16,
			lfNexTrak = 17,
			lfCustomRecords = 18,
			lfNexEMR = 19,
			lfHL7 = 20,
			lfNexVoice = 21,
			lfNexWeb = 22,
			lfRetention = 23,
			lfASC = 24,
			lfUnited = 25,
			lfUnicorn = 26,
			lfNexSpa = 27,
			lfPalms = 28,
			lfPracticeType = 29,
			lfPatientCount = 30,
			lfPracticeUsageCount = 31,
			lfLabs = 32,
			lfEMRProviders = 33,
			lfCareCredit = 34,
			lfERemittance = 35,
			lfEEligibility = 36,
			lfCCProcessing = 37,
			lfAdvInventory = 38,
			lfTranscriptions = 39,
			lfFaxing = 40,
			lfBarcodeRead = 41,
			lfSchedStandard = 42,
			lfLWStandard = 43,
			lfEMRStandard = 44,
			lfCycleOfCare = 45,
			lfePrescribe = 46,
			lfNewCrop = 47,
			lfNexWebLeads = 48,
			lfNexWebPortal = 49,
			lfFirstDataBank = 50,
			lfNexSync = 51,
			lfNexPhoto = 52,
			lfTOPSLink = 53,
			lfNxReminder = 54,
			lfBold = 55,
			lfFrames = 56,
			lfDeviceImport = 57,
			lfChaseCCProcessing = 58,
			lfGlassesOrders = 59,
			lfPatientCheckIn = 60,
			lfPQRS = 61,
			lfConcurrentTSLicenses = 62,
			lfEyemaginations = 63,
			lfNexWebEmr = 64,
			lfCodeCorrect = 65,
			lfRecall = 66,
			lfNexEMRCosmetic = 67,
			lfIpadCount = 68,
			lfIpadEnabled = 69,
			lfDrFirstPrescribers = 70,
			lfDrFirstEPCSPrescribers = 71,
			lfERXStaffPrescribers_NotUsed = 72,
			lfNuanceUsers = 73,
			lfDirectMessage = 74,
			lfVisionPayments = 75,
			lfLockboxPayments = 76,
			lfStateASCReports = 77,
			lfAnalyticsUsers = 78,
			lfMPVPatients = 79,
			lfPortalProviders = 80,
			lfICCP = 81,
			lfMPVMessaging = 82,
			lfSubscriptionLocalHosted = 83,
			lfIagnosisProviders = 84,
			lfAzureRemoteApp = 85,
			lfActiveDirectoryLogin = 86,
			lfEnterpriseReporting = 87,
			lfCollections = 88,
			lfCustomReportingUsers = 89,
			lfSecDoctors = 90,
			lfSecEMRProviders = 91,
			lfDrFirst = 92,
			lfMPVOnlineBillPay = 93,
			lfPracticePlusPM = 94,
		};

		/// <summary>
		/// Read from the first 4 bytes of each reply. Throughout the class, codes 0, 7, 8 and 9 are
		/// handled as replies that still carry usable data.
		/// </summary>
		public enum ELicenseResponse {
			lrSuccess = 0,
			lrFailureBadPacket = 1,
			lrFailureNotRegistered = 2,
			lrFailureDataNotFound = 3,
			lrFailureUnknownError = 4,
			lrFailureLicenseNotFound = 5,
			lrFailureDataInvalid = 6,
			lrFailureLicenseInvalid = 7,
			lrFailureLicenseUsageExpired = 8,
			lrFailureLicenseExpired = 9,
			lrFailureBadUpdateCode = 10,
			lrFailureLoggedIn = 11,
		}

		/// <summary>
		/// Splits on '|' and parses each token, so "3|17|42" gives {3, 17, 42}. Null or empty gives
		/// an empty array, never null, which the Ensure methods rely on to mark a feature as
		/// loaded. An empty or non-numeric token, such as from "3||4", throws FormatException from
		/// Int32.Parse.
		/// </summary>
		private static Int32[] PipeStringToIntArray(String list)
		{
			if (!String.IsNullOrEmpty(list)) {
				var tokens = list.Split(new Char[] {'|'});
				Int32[] allowedIDs = new Int32 [tokens.Length];

				int i = 0;
				foreach (var id in tokens) {
					allowedIDs[i] = Int32.Parse(id);
					++i;
				}
				return allowedIDs;
			}
			else
			{
				return new Int32[0];
			}
		}

		/// <summary>
		/// Loads once while ids is null. On a data-bearing reply it stores the allowed count and
		/// the IDs parsed from the free-text tail; on any other reply both refs stay untouched, so
		/// the next call asks again.
		/// </summary>
		private void EnsureLicensedIDs(ELicensedFeature lf, ref Int32[] ids, ref UInt32 countAllowed)
		{
			if (ids == null)
			{
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(lf, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						countAllowed = licensedCount;
						ids = PipeStringToIntArray(extInfo);
						break;
					default:
						break;
				}
			}
		}

		private void EnsureEMRProviders()
		{
			EnsureLicensedIDs(ELicensedFeature.lfEMRProviders, ref _usedEMRProviderIDs, ref _countEMRProvidersAllowed);
		}

		private void EnsureSecEMRProviders()
		{
			// Same load-once rule as EnsureLicensedIDs, but the tail may be "<date>^ids". For
			// "^5|9" the date part is empty, so the date is null and the IDs are {5, 9}. Text with
			// no caret is parsed wholly as IDs. Only the first two caret parts are read.
			if (_usedSecEMRProviderIDs == null) {
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(ELicensedFeature.lfSecEMRProviders, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired: {
							_countSecEMRProvidersAllowed = licensedCount;							

							if (extInfo.Contains("^")) {
								String[] parts = extInfo.Split(new Char[] { '^' });
								String restrictionEffectDateStr = parts[0];
								if (String.IsNullOrEmpty(restrictionEffectDateStr)) {
									_secEMRProviderRestrictionEffectDate = null;
								} else {
									// DateTime.Parse uses the current culture, so the text must be
									// readable there; an unreadable date throws FormatException
									// before the IDs are stored, leaving the cache null.
									_secEMRProviderRestrictionEffectDate = DateTime.Parse(restrictionEffectDateStr);
								}
								_usedSecEMRProviderIDs = PipeStringToIntArray(parts[1]);
							} else {
								_secEMRProviderRestrictionEffectDate = null;
								_usedSecEMRProviderIDs = PipeStringToIntArray(extInfo);
							}
						
							break;
						}
					default:
						break;
				}
			}
		}

		private void EnsureNuanceUsers()
		{
			// Identical in shape to EnsureLicensedIDs: a null array triggers the query, and a hard
			// error leaves both fields as they were.
			if (_usedNuanceUserIDs == null)	{
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(ELicensedFeature.lfNuanceUsers, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_countNuanceUsersAllowed = licensedCount;
						_usedNuanceUserIDs = PipeStringToIntArray(extInfo);
						break;
					default:
						break;
				}
			}
		}

		private void EnsurePortalProviders()
		{
			if (_usedPortalProviderIDs == null) {
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(ELicensedFeature.lfPortalProviders, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_countPortalProvidersAllowed = licensedCount;
						_usedPortalProviderIDs = PipeStringToIntArray(extInfo);
						break;
					default:
						break;
				}
			}
		}

		private void EnsureAnalyticsUsers()
		{
			// Only the count matters here, so the tail text is ignored and the bool flag records
			// that a reply arrived.
			if (!_loadedAnalyticsUsersAllowed) {
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(ELicensedFeature.lfAnalyticsUsers, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_countAnalyticsUsersAllowed = licensedCount;
						_loadedAnalyticsUsersAllowed = true;
						break;
					default:
						break;
				}
			}
		}

		private void EnsureCustomReportingUsers()
		{
			if (!_loadedCustomReportingUsersAllowed) {
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(ELicensedFeature.lfCustomReportingUsers, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_countCustomReportingUsersAllowed = licensedCount;
						_loadedCustomReportingUsersAllowed = true;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Uses its own request and reply packet types rather than the generic license request.
		/// String.Copy gives the cache its own string instance. On a hard error nothing is stored
		/// and the flag stays false, so each call retries.
		/// </summary>
		private void EnsureAnchorInfo() {
			if (!anchorInfoLoaded) {
				var response = SendReceive<AnchorLicenseInfo>(null, PacketType.PACKET_TYPE_LICENSE_ANCHOR_INFO, PacketType.PACKET_TYPE_LICENSE_ANCHOR_INFO_RESPONSE);

				switch (response.response) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						anchorCallerCount = (byte)response.callerCount;
						anchorPassword = String.Copy(response.password);
						anchorInfoLoaded = true;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Same pattern as EnsureAnchorInfo, with a 51-character string buffer as the reply
		/// payload.
		/// </summary>
		private void EnsureNuanceLicenseGuid() {
			if (!_nuanceLicenseGuidLoaded) {
				var response = SendReceive<NuanceLicenseGuid>(null, PacketType.PACKET_TYPE_LICENSE_NUANCE_LICENSE_GUID, PacketType.PACKET_TYPE_LICENSE_NUANCE_LICENSE_GUID_RESPONSE);
				switch (response.response) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_nuanceLicenseGuid = String.Copy(response.nuanceLicenseGuid);
						_nuanceLicenseGuidLoaded = true;
						break;
					default:
						break;
				}
			}
		}

		private void EnsureDrFirstPrescribers() {
			if (_usedDrFirstPrescribersIDs == null) {
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;
				
				switch (CheckServerForLicense(ELicensedFeature.lfDrFirstPrescribers, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_countDrFirstPrescribersAllowed = licensedCount;
						_usedDrFirstPrescribersIDs = PipeStringToIntArray(extInfo);
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Claims a license for one prescriber. It loads the current list first; if that load
		/// failed it returns false without sending anything. With zero licenses it throws before
		/// asking. Otherwise it sends an increment request carrying the ID as text. Success or an
		/// expired license refreshes both caches and returns true. Each listed failure code throws
		/// a message, and unlisted codes such as lrFailureBadUpdateCode or lrFailureLoggedIn fall
		/// through to return false.
		/// </summary>
		public bool RequestDrFirstPrescriber(Int32 prescriberID)
		{
			var prescriberIDAsStr = prescriberID.ToString();

			EnsureDrFirstPrescribers();
			
			if (_usedDrFirstPrescribersIDs != null)
			{
				if (_countDrFirstPrescribersAllowed > 0) {
					bool licensed;
					UInt32 count;
					UInt32 licensedCount;
					DateTime? expiration;
					String extInfo;

					ELicenseResponse licenseResponse = CheckServerForLicense(ELicensedFeature.lfDrFirstPrescribers, true, prescriberIDAsStr, out licensed, out licensedCount, out count, out expiration, out extInfo);

					switch (licenseResponse)
					{
						case ELicenseResponse.lrSuccess:
						case ELicenseResponse.lrFailureLicenseExpired:
							// The increment reply carries the updated count and ID list, so the
							// caches are replaced here instead of being cleared and refetched.
							_countDrFirstPrescribersAllowed = licensedCount;
							_usedDrFirstPrescribersIDs = PipeStringToIntArray(extInfo);
							return true;
						case ELicenseResponse.lrFailureLicenseInvalid:
							throw new Exception("The prescriber ("+ prescriberIDAsStr +" has been de-activated.  He/she can no longer prescribe medications.");
						case ELicenseResponse.lrFailureLicenseUsageExpired:
							// The wording follows the allowed count: 1 adds a singular sentence, 2
							// adds "both", 0 adds nothing, and 3 or more adds "all".
							String str = String.Format("The number of DrFirst licensed prescribers purchased by your office is {0}", _countDrFirstPrescribersAllowed);
							switch (_countDrFirstPrescribersAllowed)
							{
								case 1: 
									str += "  This license has been allocated to another prescriber."; 
									break;
								
								case 2: 
									str += "  Both licenses have been allocated to other prescribers."; 
									break;
								
								case 0:
									break;

								default:
									str += "  All of these licenses have been allocated to other prescribers."; 
									break;
							}
							throw new GarmeTorException(str + "  A new license could not be obtained for this prescriber.\n\nIf you feel you have received this message in error or you wish to purchase additional licenses, please contact GarmeTor at 1-800-555-0100.");

						case ELicenseResponse.lrFailureBadPacket:
						case ELicenseResponse.lrFailureUnknownError:
							throw new Exception("An unexpected error occurred while attempting to deactivate a DrFirst Prescriber license.  Please contact Garmetor for assistance if this problem persists.");

						case ELicenseResponse.lrFailureDataNotFound:
							throw new Exception("The license server has reported failure to connect to your database while attempting to deactivate a DrFirst Prescriber license.  Please check the connection settings on your server.");

						case ELicenseResponse.lrFailureNotRegistered:
							throw new Exception("Failed to register with the license server while attempting to deactivate a DrFirst Prescriber license.  Please contact Garmetor for support.");

						case ELicenseResponse.lrFailureLicenseNotFound:
							throw new Exception("No license information has been found while attempting to deactivate a DrFirst Prescriber license. Please enter your license key in Practice on an available workstation.");

						case ELicenseResponse.lrFailureDataInvalid:
							throw new Exception("Your license information has been corrupted and cannot be read while attempting to deactivate a DrFirst Prescriber license. Please re-enter your license key in Practice on an available workstation.");
					}
				}
				else {
					throw new Exception("The number of DrFirst licensed prescribers purchased by your office is 0." +
						"A new license could not be obtained for this prescriber.\n\n" +
						"If you feel you have received this message in error or you wish to purchase " +
						"additional licenses, please contact GarmeTor at 1-800-555-0100.");
				}

			}
			return false;
		}
		
		/// <summary>
		/// Clears the inactive list before sending, so it is refetched even if this call throws.
		/// The prescriber ID is the request body. On a data-bearing reply the used-ID cache is set
		/// to null, so the next EnsureDrFirstPrescribers reloads it. Unlisted codes return false
		/// and leave that cache alone.
		/// </summary>
		public bool DeactivateDrFirstPrescriber(Int32 prescriberID) {
			inactiveDrFirstPrescribers = null;
			string appendStringToRequest;
			ResponseOnly deactivateResponse = SendReceive<ResponseOnly>(prescriberID, "",
				PacketType.PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTPRES, PacketType.PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTPRES_RESPONSE, out appendStringToRequest);
			switch (deactivateResponse.response) {
				case ELicenseResponse.lrFailureBadPacket:
				case ELicenseResponse.lrFailureUnknownError:
					throw new Exception("An unexpected error occurred while attempting to deactivate a DrFirst Prescriber license.  Please contact Garmetor for assistance if this problem persists.");
				case ELicenseResponse.lrFailureDataNotFound:
					throw new Exception("The license server has reported failure to connect to your database while attempting to deactivate a DrFirst Prescriber license.  Please check the connection settings on your server.");
				case ELicenseResponse.lrFailureNotRegistered:
					throw new Exception("Failed to register with the license server while attempting to deactivate a DrFirst Prescriber license.  Please contact Garmetor for support.");
				case ELicenseResponse.lrFailureLicenseNotFound:
					throw new Exception("No license information has been found while attempting to deactivate a DrFirst Prescriber license. Please enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrFailureDataInvalid:
					throw new Exception("Your license information has been corrupted and cannot be read while attempting to deactivate a DrFirst Prescriber license. Please re-enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					_usedDrFirstPrescribersIDs = null;
					return true;
			}

			return false;
		}

		/// <summary>
		/// Stays loaded once set. The inactive IDs come back in the appended string, not in the
		/// fixed reply, so they are parsed from appendStringToRequest. On an unlisted code the list
		/// remains null and the public getter returns null.
		/// </summary>
		private void GetInactiveDrFirstPrescribers() {
			if (inactiveDrFirstPrescribers != null) {
				return;
			}

			string appendStringToRequest;
			ResponseOnly listInactiveResponses = SendReceive<ResponseOnly>(null, "",
				PacketType.PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTPRES_LIST_REQUEST, PacketType.PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTPRES_LIST, out appendStringToRequest);
			switch (listInactiveResponses.response) {
				case ELicenseResponse.lrFailureBadPacket:
				case ELicenseResponse.lrFailureUnknownError:
					throw new Exception("An unexpected error occurred while attempting to obtain DrFirst Inactive Prescriber list.  Please contact Garmetor for assistance if this problem persists.");
				case ELicenseResponse.lrFailureDataNotFound:
					throw new Exception("The license server has reported failure to connect to your database while attempting to obtain DrFirst Inactive Prescriber list.  Please check the connection settings on your server.");
				case ELicenseResponse.lrFailureNotRegistered:
					throw new Exception("Failed to register with the license server while attempting to obtain DrFirst Inactive Prescriber list.  Please contact Garmetor for support.");
				case ELicenseResponse.lrFailureLicenseNotFound:
					throw new Exception("No license information has been found while attempting to obtain DrFirst Inactive Prescriber list. Please enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrFailureDataInvalid:
					throw new Exception("Your license information has been corrupted and cannot be read while attempting to obtain DrFirst Inactive Prescriber list. Please re-enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					inactiveDrFirstPrescribers = PipeStringToIntArray(appendStringToRequest);
					return;
			}
		}

		/// <summary>
		/// EPCS counterpart of GetInactiveDrFirstPrescribers, with the same codes, messages and
		/// caching rules but its own packet types and field.
		/// </summary>
		private void GetInactiveDrFirstEPCSPrescribers() {
			if (inactiveDrFirstEPCSPrescribers != null) {
				return;
			}

			string appendStringToRequest;
			ResponseOnly listInactiveResponses = SendReceive<ResponseOnly>(null, "",
				PacketType.PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTEPCSPRES_LIST_REQUEST, PacketType.PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTEPCSPRES_LIST, out appendStringToRequest);
			switch (listInactiveResponses.response) {
				case ELicenseResponse.lrFailureBadPacket:
				case ELicenseResponse.lrFailureUnknownError:
					throw new Exception("An unexpected error occurred while attempting to obtain DrFirst Inactive EPCS Prescriber list.  Please contact Garmetor for assistance if this problem persists.");
				case ELicenseResponse.lrFailureDataNotFound:
					throw new Exception("The license server has reported failure to connect to your database while attempting to obtain DrFirst Inactive EPCS Prescriber list.  Please check the connection settings on your server.");
				case ELicenseResponse.lrFailureNotRegistered:
					throw new Exception("Failed to register with the license server while attempting to obtain DrFirst Inactive EPCS Prescriber list.  Please contact Garmetor for support.");
				case ELicenseResponse.lrFailureLicenseNotFound:
					throw new Exception("No license information has been found while attempting to obtain DrFirst Inactive EPCS Prescriber list. Please enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrFailureDataInvalid:
					throw new Exception("Your license information has been corrupted and cannot be read while attempting to obtain DrFirst Inactive EPCS Prescriber list. Please re-enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					inactiveDrFirstEPCSPrescribers = PipeStringToIntArray(appendStringToRequest);
					return;
			}
		}

		/// <summary>
		/// EPCS counterpart of EnsureDrFirstPrescribers, keyed by lfDrFirstEPCSPrescribers and
		/// filling the EPCS fields.
		/// </summary>
		private void EnsureDrFirstEPCSPrescribers() {
			if (_usedDrFirstEPCSPrescribersIDs == null) {
				bool licensed;
				UInt32 count;
				UInt32 licensedCount;
				DateTime? expiration;
				String extInfo;
				
				switch (CheckServerForLicense(ELicensedFeature.lfDrFirstEPCSPrescribers, false, "", out licensed, out licensedCount, out count, out expiration, out extInfo)) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_countDrFirstEPCSPrescribersAllowed = licensedCount;
						_usedDrFirstEPCSPrescribersIDs = PipeStringToIntArray(extInfo);
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Same claim flow as RequestDrFirstPrescriber, against the EPCS caches and feature code:
		/// false if the list cannot be loaded, a throw when zero are allowed, and true with
		/// refreshed caches on success or an expired license.
		/// </summary>
		public bool RequestDrFirstEPCSPrescriber(Int32 prescriberID)
		{
			var prescriberIDAsStr = prescriberID.ToString();

			EnsureDrFirstEPCSPrescribers();

			if (_usedDrFirstEPCSPrescribersIDs != null) {
				if (_countDrFirstEPCSPrescribersAllowed > 0) {
					bool licensed;
					UInt32 count;
					UInt32 licensedCount;
					DateTime? expiration;
					String extInfo;

					ELicenseResponse licenseResponse = CheckServerForLicense(ELicensedFeature.lfDrFirstEPCSPrescribers, true, prescriberIDAsStr, out licensed, out licensedCount, out count, out expiration, out extInfo);

					switch (licenseResponse) {
						case ELicenseResponse.lrSuccess:
						case ELicenseResponse.lrFailureLicenseExpired:
							_countDrFirstEPCSPrescribersAllowed = licensedCount;
							_usedDrFirstEPCSPrescribersIDs = PipeStringToIntArray(extInfo);
							return true;
						case ELicenseResponse.lrFailureLicenseInvalid:
							throw new Exception("The EPCS prescriber (" + prescriberIDAsStr + " has been de-activated.  He/she can no longer prescribe medications.");
						case ELicenseResponse.lrFailureLicenseUsageExpired:
							// Wording rules match the non-EPCS message: 1, 2, 0 and more than 2
							// each give different text.
							String str = String.Format("The number of DrFirst licensed EPCS prescribers purchased by your office is {0}", _countDrFirstEPCSPrescribersAllowed);
							switch (_countDrFirstEPCSPrescribersAllowed) {
								case 1:
									str += "  This license has been allocated to another EPCS prescriber.";
									break;

								case 2:
									str += "  Both licenses have been allocated to other EPCS prescribers.";
									break;

								case 0:
									break;

								default:
									str += "  All of these licenses have been allocated to other EPCS prescribers.";
									break;
							}
							throw new GarmeTorException(str + "  A new license could not be obtained for this DrFirst EPCS prescriber.\n\nIf you feel you have received this message in error or you wish to purchase additional licenses, please contact GarmeTor at 1-800-555-0100.");

						case ELicenseResponse.lrFailureBadPacket:
						case ELicenseResponse.lrFailureUnknownError:
							throw new Exception("An unexpected error occurred while attempting to deactivate a DrFirst EPCS Prescriber license.  Please contact Garmetor for assistance if this problem persists.");

						case ELicenseResponse.lrFailureDataNotFound:
							throw new Exception("The license server has reported failure to connect to your database while attempting to deactivate a DrFirst EPCS Prescriber license.  Please check the connection settings on your server.");

						case ELicenseResponse.lrFailureNotRegistered:
							throw new Exception("Failed to register with the license server while attempting to deactivate a DrFirst EPCS Prescriber license.  Please contact Garmetor for support.");

						case ELicenseResponse.lrFailureLicenseNotFound:
							throw new Exception("No license information has been found while attempting to deactivate a DrFirst EPCS Prescriber license. Please enter your license key in Practice on an available workstation.");

						case ELicenseResponse.lrFailureDataInvalid:
							throw new Exception("Your license information has been corrupted and cannot be read while attempting to deactivate a DrFirst EPCS Prescriber license. Please re-enter your license key in Practice on an available workstation.");
					}
				}
				else {
					throw new Exception("The number of DrFirst licensed EPCS prescribers purchased by your office is 0." +
						"A new license could not be obtained for this DrFirst EPCS prescriber.\n\n" +
						"If you feel you have received this message in error or you wish to purchase " +
						"additional licenses, please contact GarmeTor at 1-800-555-0100.");
				}
			}
			return false;
		}

		/// <summary>
		/// EPCS counterpart of DeactivateDrFirstPrescriber: it clears the inactive EPCS list up
		/// front and the used EPCS list on a data-bearing reply.
		/// </summary>
		public bool DeactivateDrFirstEPCSPrescriber(Int32 prescriberID) {
			inactiveDrFirstEPCSPrescribers = null;
			string appendStringToRequest;
			ResponseOnly deactivateResponse = SendReceive<ResponseOnly>(prescriberID, "",
				PacketType.PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTEPCSPRES, PacketType.PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTEPCSPRES_RESPONSE, out appendStringToRequest);
			switch (deactivateResponse.response) {
				case ELicenseResponse.lrFailureBadPacket:
				case ELicenseResponse.lrFailureUnknownError:
					throw new Exception("An unexpected error occurred while attempting to deactivate a DrFirst EPCS Prescriber license.  Please contact Garmetor for assistance if this problem persists.");
				case ELicenseResponse.lrFailureDataNotFound:
					throw new Exception("The license server has reported failure to connect to your database while attempting to deactivate a DrFirst EPCS Prescriber license.  Please check the connection settings on your server.");
				case ELicenseResponse.lrFailureNotRegistered:
					throw new Exception("Failed to register with the license server while attempting to deactivate a DrFirst EPCS Prescriber license.  Please contact Garmetor for support.");
				case ELicenseResponse.lrFailureLicenseNotFound:
					throw new Exception("No license information has been found while attempting to deactivate a DrFirst EPCS Prescriber license. Please enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrFailureDataInvalid:
					throw new Exception("Your license information has been corrupted and cannot be read while attempting to deactivate a DrFirst EPCS Prescriber license. Please re-enter your license key in Practice on an available workstation.");
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					_usedDrFirstEPCSPrescribersIDs = null;
					return true;
			}

			return false;
		}

		/// <summary>
		/// The single path for generic feature queries. All out values are filled from the reply
		/// whatever the code, so callers must check the returned code before trusting them. A null
		/// extraInfo is sent as an empty string.
		/// </summary>
		private ELicenseResponse CheckServerForLicense(ELicensedFeature elf, Boolean increment, String extraInfo, out Boolean licensed, out UInt32 countLicensed, out UInt32 countUsed, out DateTime? expiration, out String extraInfoReturned)
		{
			var licenseRequest = new _LicenseRequest();
			licenseRequest.elfFeature = elf;
			licenseRequest.bIncrement = increment;
			String extraInfoIn = extraInfo;
			if (extraInfoIn == null) extraInfoIn = "";

			var licenseResponse = SendReceive<_LicenseRequestResponse>(licenseRequest, extraInfoIn, PacketType.PACKET_TYPE_LICENSE_REQUEST, PacketType.PACKET_TYPE_LICENSE_REQUEST_RESPONSE, out extraInfoReturned);

			licensed = licenseResponse.bLicensed;
			countLicensed = licenseResponse.nNumberLicensed;
			countUsed = licenseResponse.nNumberUsed;

			// Handle the expiration date, because expiration == 0/0/0 means that there is _no_ expiration date.
			if (licenseResponse.stExpiration.wYear == 0) {
				expiration = null;
			} else {
				try {
					// The DateTime constructor throws ArgumentOutOfRangeException for impossible
					// dates, such as month 13 or day 0, and the catch turns those into "no
					// expiration".
					expiration = new DateTime(licenseResponse.stExpiration.wYear, licenseResponse.stExpiration.wMonth, licenseResponse.stExpiration.wDay);
				}
				catch (Exception) {
					// This happens when the date isn't valid, like if it's Feb 29 in a non-leap year.
					expiration = null;
				}
			}
			
			return licenseResponse.elrResponse;
		}

		// Practice Type stuff
		private long? nPracticeType = null;

		private long? nSubscriptionLocalHosted = null;
		private DateTime? subcriptionLicenseLockoutDate = null;

		private bool? bAzureRemoteApp = null;

		private bool? bPracticePlusPM = null;

		/// <summary>
		/// Sends the request directly instead of through CheckServerForLicense, because
		/// nPracticeType is not one of its outputs. It returns -1 when no type has ever been
		/// loaded, and a failed query is not cached.
		/// </summary>
		private long GetPracticeType()
		{
			if (nPracticeType != null)
			{
				return nPracticeType.Value;
			}

			_LicenseRequest licenseRequest = new _LicenseRequest();
			licenseRequest.elfFeature = ELicensedFeature.lfPracticeType;
			licenseRequest.bIncrement = false;

			string extraInfoReturned;
			_LicenseRequestResponse licenseResponse = this.SendReceive<_LicenseRequestResponse>(licenseRequest, "", PacketType.PACKET_TYPE_LICENSE_REQUEST, PacketType.PACKET_TYPE_LICENSE_REQUEST_RESPONSE, out extraInfoReturned);

			switch(licenseResponse.elrResponse)
			{
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					nPracticeType = licenseResponse.nPracticeType;
					break;
			}

			return nPracticeType ?? -1;
		}

		/// <summary>
		/// With ignoreCache true it always queries, but on a hard error the previous cached value,
		/// or 0 if none, is returned, because the fields are only written on a data-bearing reply.
		/// The lockout date is refreshed from the same reply.
		/// </summary>
		private long GetSubscriptionLocalHosted(bool ignoreCache)
		{
			if (!ignoreCache && nSubscriptionLocalHosted != null)
			{
				return nSubscriptionLocalHosted.Value;
			}

			_LicenseRequest licenseRequest = new _LicenseRequest();
			licenseRequest.elfFeature = ELicensedFeature.lfSubscriptionLocalHosted;
			licenseRequest.bIncrement = false;

			string extraInfoReturned;
			_LicenseRequestResponse licenseResponse = this.SendReceive<_LicenseRequestResponse>(licenseRequest, "", PacketType.PACKET_TYPE_LICENSE_REQUEST, PacketType.PACKET_TYPE_LICENSE_REQUEST_RESPONSE, out extraInfoReturned);

			switch (licenseResponse.elrResponse)
			{
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					nSubscriptionLocalHosted = licenseResponse.nSubscriptionLocalHosted;

					// Handle the expiration date, because expiration == 0/0/0 means that there is _no_ expiration date... 
					if (licenseResponse.stExpiration.wYear == 0)
					{
						// Same zero-year and invalid-date rules as CheckServerForLicense, applied
						// to the lockout date.
						subcriptionLicenseLockoutDate = null;
					}
					else
					{
						try
						{
							subcriptionLicenseLockoutDate = new DateTime(licenseResponse.stExpiration.wYear, licenseResponse.stExpiration.wMonth, licenseResponse.stExpiration.wDay);
						}
						catch (Exception)
						{
							// This happens when the date isn't valid, like if it's Feb 29 in a non-leap year.
							subcriptionLicenseLockoutDate = null;
						}
					}
					break;
			}

			return nSubscriptionLocalHosted ?? 0;
		}

		/// <summary>
		/// Always forces a fresh query, so the date reflects the server now. If the subscription is
		/// not locally hosted, or no date was sent, the result is DateTime.MaxValue, meaning no
		/// lockout.
		/// </summary>
		private DateTime GetSubscriptionLicenseLockoutDate() {
			if (GetSubscriptionLocalHosted(true) > 0) {
				return subcriptionLicenseLockoutDate ?? DateTime.MaxValue;
			}
			else {
				return DateTime.MaxValue;
			}
		}

		/// <summary>
		/// Reads bLicensed from a raw request. A failed query returns the last cached value, or
		/// false if none was ever loaded.
		/// </summary>
		public bool GetAzureRemoteApp(bool ignoreCache) {
			if (!ignoreCache && bAzureRemoteApp != null) {
				return bAzureRemoteApp.Value;
			}

			_LicenseRequest licenseRequest = new _LicenseRequest();
			licenseRequest.elfFeature = ELicensedFeature.lfAzureRemoteApp;
			licenseRequest.bIncrement = false;

			string extraInfoReturned;
			_LicenseRequestResponse licenseResponse = this.SendReceive<_LicenseRequestResponse>(licenseRequest, "", PacketType.PACKET_TYPE_LICENSE_REQUEST, PacketType.PACKET_TYPE_LICENSE_REQUEST_RESPONSE, out extraInfoReturned);

			switch (licenseResponse.elrResponse) {
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					bAzureRemoteApp = licenseResponse.bLicensed;
					break;
			}

			return bAzureRemoteApp ?? false;
		}

		/// <summary>
		/// Same caching and fallback rules as GetAzureRemoteApp, for the lfPracticePlusPM feature.
		/// </summary>
		public bool GetPracticePlusPM(bool ignoreCache) {
			if (!ignoreCache && bPracticePlusPM != null) {
				return bPracticePlusPM.Value;
			}

			_LicenseRequest licenseRequest = new _LicenseRequest();
			licenseRequest.elfFeature = ELicensedFeature.lfPracticePlusPM;
			licenseRequest.bIncrement = false;

			string extraInfoReturned;
			_LicenseRequestResponse licenseResponse = this.SendReceive<_LicenseRequestResponse>(licenseRequest, "", PacketType.PACKET_TYPE_LICENSE_REQUEST, PacketType.PACKET_TYPE_LICENSE_REQUEST_RESPONSE, out extraInfoReturned);

			switch (licenseResponse.elrResponse) {
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:
					bPracticePlusPM = licenseResponse.bLicensed;
					break;
			}

			return bPracticePlusPM ?? false;
		}

		/// <summary>
		/// Each practice-type property calls GetPracticeType, which queries the server until a type
		/// has been cached.
		/// </summary>
		public bool IsPlastic
		{
			get {
				return GetPracticeType() == (long)EPracticeType.ptPlastic;
			}
		}

		public bool IsReproductive
		{
			get
			{
				return GetPracticeType() == (long)EPracticeType.ptReproductive;
			}
		}

		public bool IsRefractive
		{
			get
			{
				return GetPracticeType() == (long)EPracticeType.ptRefractive;
			}
		}

		public bool IsGarmeTorInternal
		{
			get
			{
				return GetPracticeType() == (long)EPracticeType.ptGarmeTor;
			}
		}

		/// <summary>
		/// Uses the cached hosted value; only a value above zero counts as locally hosted.
		/// </summary>
		public bool IsSubscriptionLocalHosted() {
			return GetSubscriptionLocalHosted(false) > 0L;
		}

		/// <summary>
		/// Checks the cached hosted flag, then GetSubscriptionLicenseLockoutDate queries the server
		/// again, so one call can make two round trips.
		/// </summary>
		public DateTime GetSubscriptionLockoutDate() {
			if (this.IsSubscriptionLocalHosted()) {
				return GetSubscriptionLicenseLockoutDate();
			}
			else {
				return DateTime.MaxValue;
			}
		}

		#endregion


		#region Request/Deactivate Workstation

		/// <summary>
		/// These members are not sent as numbers. GetLicensedFeatureFromComponent maps each one to
		/// an ELicensedFeature, so a new member needs a matching case there or checks for it throw.
		/// </summary>
		public enum LicensedComponent
		{
			Patient,
			Schedule,
			Bill,
			HCFA,
			Letter,
			Quotes,
			Market,
			Inv,
			Ebill,
			Mirror,
			Inform,
			United,
			Practice,
			SurgeryCenter,
			QuickBooks,
			Unicorn,
			NexSpa,
			NexForms,
			NexTrak,
			CustomRecords,
			NexEMR,
			HL7,
			NexVoice,
			NexWeb,
			Retention,
			Labs,
			CareCredit,
			ERemittance,
			EEligibility,
			CCProcessing,
			AdvInventory,
			Transcriptions,
			Faxing,
			BarcodeRead,
			SchedStandard,
			LWStandard,
			EMRStandard,
			CycleOfCare,
			ePrescribe,
			NewCrop,
			NexWebLeads,
			NexWebPortal,
			FirstDataBank,
			NexPhoto,
			TOPSLink,
			NxReminder,
			Bold,
			Frames,
			DeviceImport,
			ChaseCCProcessing,
			GlassesOrders,
			PatientCheckIn,
			PQRS,
			Eyemaginations,
			NexWebEmr,
			CodeCorrect,
			Recall,
			NexEMRCosmetic,
			IpadEnabled,
			DirectMessage,
			VisionPayments,
			LockboxPayments,
			StateASCReports,
			MPVPatients,
			ICCP,
			MPVMessaging,
			ActiveDirectoryLogin,
			EnterpriseReporting,
			Collections,
			DrFirst,
			MPVOnlineBillPay,
		};

		/// <summary>
		/// Cached state for one component. -1 in the use counts means "no limit known" before
		/// loading; after loading, a server count of 0xFFFFFFFF also reads as -1 through the int
		/// cast, which the use check then skips.
		/// </summary>
		class LicensedModule
		{
			public Boolean bLoaded;
			public Boolean bLicensed;
			public int nUsesAllowed;
			public int nUsesUsed;
			public bool bIncremented;
			public DateTime? dtExpiration;

			public LicensedModule()
			{
				this.bLoaded = false;
				this.bLicensed = false;
				this.nUsesAllowed = -1;
				this.nUsesUsed = -1;
				this.bIncremented = false;
				this.dtExpiration = null;
			}
		}

		/// <summary>
		/// One module per component for the life of this instance; CheckForLicense creates entries
		/// on first use.
		/// </summary>
		private Dictionary<LicensedComponent, LicensedModule> _modules = new Dictionary<LicensedComponent, LicensedModule>();

		/// <summary>
		/// Uses the cached module once loaded and queries the server otherwise. For Practice it
		/// first loads the license key, which throws if that fails. If the key is not activated and
		/// the use limit is still -1, the limit becomes 10. On the first call the server reply then
		/// overwrites that, so the cap of 10 only applies on later calls when the server reported
		/// 0xFFFFFFFF.
		/// </summary>
		private bool HandleLicenseCheck(LicensedComponent component, LicensedModule module)
		{
			if (component == LicensedComponent.Practice)
			{
				// We need to handle the 10-use limit case for Practice...
				LoadLicenseKey();

				// Is this a demo license?
				if (_licenseKeyLoaded && !_licenseKeyActivated && module.nUsesAllowed == -1)
				{
					// This is what we want if it's a demo license
					module.nUsesAllowed = 10;
				}
			}

			if (module.bLoaded)
			{
				// First, do we have an expiration date?
				if (module.dtExpiration != null && module.dtExpiration < DateTime.Today)
					return false;

				// Check uses
				if (module.nUsesAllowed != -1)
				{
					// With 10 allowed: 11 used fails; 10 used fails unless this module was
					// incremented; 9 used passes and the answer falls to bLicensed.
					if ((module.nUsesUsed > module.nUsesAllowed) ||
						(!module.bIncremented && module.nUsesAllowed == module.nUsesUsed))
					{
						return false;
					}
				}

				return module.bLicensed;
			}
			else
			{
				return CheckServerForModule(component, module);
			}
		}

		/// <summary>
		/// Static one-to-one mapping; Practice maps to the usage-count feature rather than a module
		/// flag. Any unmapped member throws a plain Exception naming it.
		/// </summary>
		static private ELicensedFeature GetLicensedFeatureFromComponent(LicensedComponent component)
		{
			switch (component)
			{
				case LicensedComponent.Patient:
					return ELicensedFeature.lfPatientsModule;
				case LicensedComponent.Schedule:
					return ELicensedFeature.lfScheduler;
				case LicensedComponent.Bill:
					return ELicensedFeature.lfBilling;
				case LicensedComponent.HCFA:
					return ELicensedFeature.lfHCFA;
				case LicensedComponent.Letter:
					return ELicensedFeature.lfLetters;
				case LicensedComponent.Quotes:
					return ELicensedFeature.lfQuotes;
				case LicensedComponent.Market:
					return ELicensedFeature.lfMarketing;
				case LicensedComponent.Inv:
					return ELicensedFeature.lfInventory;
				case LicensedComponent.Ebill:
					return ELicensedFeature.lfEBilling;
				case LicensedComponent.Mirror:
					return ELicensedFeature.lfMirror;
				case LicensedComponent.Inform:
					return ELicensedFeature.lfInform;
				case LicensedComponent.United:
					return ELicensedFeature.lfUnited;
				case LicensedComponent.Practice:
					return ELicensedFeature.lfPracticeUsageCount;
				case LicensedComponent.SurgeryCenter:
					return ELicensedFeature.lfASC;
				case LicensedComponent.QuickBooks:
					return ELicensedFeature.lfQuickbooks;
				case LicensedComponent.Unicorn:
					return ELicensedFeature.lfUnicorn;
				case LicensedComponent.NexSpa:
					return ELicensedFeature.lfNexSpa;
				case LicensedComponent.NexForms:
					return ELicensedFeature.lfNexForms;
				case LicensedComponent.NexTrak:
					return ELicensedFeature.lfNexTrak;
				case LicensedComponent.CustomRecords:
					return ELicensedFeature.lfCustomRecords;
				case LicensedComponent.NexEMR:
					return ELicensedFeature.lfNexEMR;
				case LicensedComponent.HL7:
					return ELicensedFeature.lfHL7;
				case LicensedComponent.NexVoice:
					return ELicensedFeature.lfNexVoice;
				case LicensedComponent.NexWeb:
					return ELicensedFeature.lfNexWeb;
				case LicensedComponent.Retention:
					return ELicensedFeature.lfRetention;
				case LicensedComponent.Labs:
					return ELicensedFeature.lfLabs;
				case LicensedComponent.CareCredit:
					return ELicensedFeature.lfCareCredit;
				case LicensedComponent.ERemittance:
					return ELicensedFeature.lfERemittance;
				case LicensedComponent.EEligibility:
					return ELicensedFeature.lfEEligibility;
				case LicensedComponent.CCProcessing:
					return ELicensedFeature.lfCCProcessing;
				case LicensedComponent.AdvInventory:
					return ELicensedFeature.lfAdvInventory;
				case LicensedComponent.Transcriptions:
					return ELicensedFeature.lfTranscriptions;
				case LicensedComponent.Faxing:
					return ELicensedFeature.lfFaxing;
				case LicensedComponent.BarcodeRead:
					return ELicensedFeature.lfBarcodeRead;
				case LicensedComponent.SchedStandard:
					return ELicensedFeature.lfSchedStandard;
				case LicensedComponent.LWStandard:
					return ELicensedFeature.lfLWStandard;
				case LicensedComponent.EMRStandard:
					return ELicensedFeature.lfEMRStandard;
				case LicensedComponent.CycleOfCare:
					return ELicensedFeature.lfCycleOfCare;
				case LicensedComponent.ePrescribe:
					return ELicensedFeature.lfePrescribe;
				case LicensedComponent.NewCrop:
					return ELicensedFeature.lfNewCrop;
				case LicensedComponent.NexWebLeads:
					return ELicensedFeature.lfNexWebLeads;
				case LicensedComponent.NexWebPortal:
					return ELicensedFeature.lfNexWebPortal;
				case LicensedComponent.FirstDataBank:
					return ELicensedFeature.lfFirstDataBank;
				case LicensedComponent.NexPhoto:
					return ELicensedFeature.lfNexPhoto;
				case LicensedComponent.TOPSLink:
					return ELicensedFeature.lfTOPSLink;
				case LicensedComponent.NxReminder:
					return ELicensedFeature.lfNxReminder;
				case LicensedComponent.Bold:
					return ELicensedFeature.lfBold;
				case LicensedComponent.Frames:
					return ELicensedFeature.lfFrames;
				case LicensedComponent.DeviceImport:
					return ELicensedFeature.lfDeviceImport;
				case LicensedComponent.ChaseCCProcessing:
					return ELicensedFeature.lfChaseCCProcessing;
				case LicensedComponent.GlassesOrders:
					return ELicensedFeature.lfGlassesOrders;
				case LicensedComponent.PatientCheckIn:
					return ELicensedFeature.lfPatientCheckIn;
				case LicensedComponent.PQRS:
					return ELicensedFeature.lfPQRS;
				case LicensedComponent.Eyemaginations:
					return ELicensedFeature.lfEyemaginations;
				case LicensedComponent.NexWebEmr:
					return ELicensedFeature.lfNexWebEmr;
				case LicensedComponent.CodeCorrect:
					return ELicensedFeature.lfCodeCorrect;
				case LicensedComponent.Recall:
					return ELicensedFeature.lfRecall;
				case LicensedComponent.NexEMRCosmetic:
					return ELicensedFeature.lfNexEMRCosmetic;
				case LicensedComponent.IpadEnabled:
					return ELicensedFeature.lfIpadEnabled;
				case LicensedComponent.DirectMessage:
					return ELicensedFeature.lfDirectMessage;
				case LicensedComponent.VisionPayments:
					return ELicensedFeature.lfVisionPayments;
				case LicensedComponent.LockboxPayments:
					return ELicensedFeature.lfLockboxPayments;
				case LicensedComponent.StateASCReports:
					return ELicensedFeature.lfStateASCReports;
				case LicensedComponent.MPVPatients:
					return ELicensedFeature.lfMPVPatients;
				case LicensedComponent.ICCP:
					return ELicensedFeature.lfICCP;
				case LicensedComponent.MPVMessaging:
					return ELicensedFeature.lfMPVMessaging;
				case LicensedComponent.ActiveDirectoryLogin:
					return ELicensedFeature.lfActiveDirectoryLogin;
				case LicensedComponent.EnterpriseReporting:
					return ELicensedFeature.lfEnterpriseReporting;
				case LicensedComponent.Collections:
					return ELicensedFeature.lfCollections;
				case LicensedComponent.DrFirst:
					return ELicensedFeature.lfDrFirst;
				case LicensedComponent.MPVOnlineBillPay:
					return ELicensedFeature.lfMPVOnlineBillPay;
				default:
					throw new Exception("Unknown licensed component '" + component.ToString() + "'!");
			}
		}

		/// <summary>
		/// The out parameters write bLicensed and dtExpiration straight into the module, even when
		/// the code later throws. bLoaded is set only on data-bearing replies, so after a throw the
		/// next check queries the server again. Hard errors throw GarmeTorLicenseException with the
		/// server's code; codes with no case throw it as lrFailureUnknownError.
		/// </summary>
		private Boolean CheckServerForModule(LicensedComponent component, LicensedModule module)
		{
			ELicensedFeature elf = GetLicensedFeatureFromComponent(component);

			UInt32 licensed,
				uses;
			string extInfoReturned;

			var licenseResponse = this.CheckServerForLicense(elf, false, "", out module.bLicensed, out licensed, out uses, out module.dtExpiration, out extInfoReturned);

			switch (licenseResponse)
			{	
				case ELicenseResponse.lrSuccess:
				case ELicenseResponse.lrFailureLicenseInvalid:
				case ELicenseResponse.lrFailureLicenseUsageExpired:
				case ELicenseResponse.lrFailureLicenseExpired:

					module.nUsesAllowed = (int)licensed;
					module.nUsesUsed = (int)uses;
					module.bLoaded = true;

					if (module.nUsesAllowed != -1)
					{
						// The same use and expiry rules as the cached path in HandleLicenseCheck,
						// checked in the opposite order; both order choices return false for the
						// same inputs.
						if ((module.nUsesAllowed < module.nUsesUsed) ||
							(!module.bIncremented && module.nUsesAllowed == module.nUsesUsed))
						{
							return false;
						}
					}

					if (module.dtExpiration != null && module.dtExpiration < DateTime.Today)
					{
						return false;
					}							

					return module.bLicensed;

				case ELicenseResponse.lrFailureBadPacket:
				case ELicenseResponse.lrFailureNotRegistered:
				case ELicenseResponse.lrFailureDataNotFound:
				case ELicenseResponse.lrFailureUnknownError:
				case ELicenseResponse.lrFailureLicenseNotFound:
				case ELicenseResponse.lrFailureDataInvalid:
					throw new GarmeTorLicenseException(licenseResponse);
				default:
					throw new GarmeTorLicenseException(ELicenseResponse.lrFailureUnknownError);
			}
		}

		/// <summary>
		/// The entry is added before the check runs, so a throwing first check still leaves an
		/// unloaded module that later calls reuse.
		/// </summary>
		public Boolean CheckForLicense(LicensedComponent component)
		{
			LicensedModule module;
			if (_modules.ContainsKey(component))
				module = _modules[component];
			else
			{
				module = new LicensedModule();
				_modules.Add(component, module);
			}

			return this.HandleLicenseCheck(component, module);
		}
			

		/// <summary>
		/// Asks the server to claim a workstation license for this ID and returns quietly only on
		/// lrSuccess. Every other code throws, with the response code, counts and the
		/// used-workstation text appended for diagnosis. lrFailureLicenseExpired and unlisted codes
		/// take the generic message.
		/// </summary>
		public void RequestWorkstation(String workstationID)
		{
			Boolean licensed;
			UInt32 licensedCount,
				countLicensedUsed;
			DateTime? expiration;
			String extInfoReturned;

			var result = this.CheckServerForLicense(ELicensedFeature.lfWorkstations, true, workstationID, out licensed, out licensedCount, out countLicensedUsed, out expiration, out extInfoReturned);

			var resultInfo = String.Format("\nResponse: {0}\nLicenses Allowed: {1}\nLicenses Used: {2}\nWorkstations Used: {3}", result, licensedCount, countLicensedUsed, extInfoReturned);

			switch (result)
			{
				case ELicenseResponse.lrSuccess:
					return;
				case ELicenseResponse.lrFailureDataNotFound:
					throw new Exception("The license server has reported failure to connect to your database. Please check the connection settings on your server." + resultInfo);
				case ELicenseResponse.lrFailureLicenseNotFound:
					throw new Exception("No license information has been found. Please enter your license key in Practice on an available workstation." + resultInfo);
				case ELicenseResponse.lrFailureDataInvalid:
					throw new Exception("Your license information has been corrupted and cannot be read. Please re-enter your license key in Practice on an available workstation." + resultInfo);
				case ELicenseResponse.lrFailureLicenseInvalid:
					throw new Exception("This device has been deactivated. You can no longer log in from this device." + resultInfo);
				case ELicenseResponse.lrFailureLicenseUsageExpired:
					throw new Exception("All of the available licenses have been allocated to other computers on the network. A new license could not be obtained for this device." + resultInfo);
				default:
					throw new Exception("An unexpected error has occurred while attempting to access the license information for "+ workstationID +". Please contact GarmeTor for assistance if this problem persists." + resultInfo);
			}
		}

		/// <summary>
		/// Throwing form: the error text carries the counts, expiration, response code and license
		/// list.
		/// </summary>
		public void RequestIpad(string ipadLicenseText)
		{
			string errorMessage;
			RequestIpad(ipadLicenseText, true, out errorMessage);
		}

		/// <summary>
		/// Non-throwing form: false plus a shorter message; counts are added only when every
		/// license is already taken.
		/// </summary>
		public bool RequestIpadSilent(string ipadLicenseText, out string errorMessage)
		{
			return RequestIpad(ipadLicenseText, false, out errorMessage);
		}

		/// <summary>
		/// Claims an iPad license for the given text and maps the reply to an error message, which
		/// stays null on success. The message is then either thrown or returned, depending on
		/// exceptionIfFailed. For the expired case it loads the license key, which can throw on its
		/// own, to tell an expired key from a key not yet activated.
		/// </summary>
		protected bool RequestIpad(String ipadLicenseText, Boolean exceptionIfFailed, out string errorMessage)
		{
			Boolean licensed;
			UInt32 licensedCount,
				countLicensedUsed;
			DateTime? expiration;
			String extInfoReturned;

			var result = CheckServerForLicense(ELicensedFeature.lfIpadCount, true, ipadLicenseText, out licensed, out licensedCount, out countLicensedUsed, out expiration, out extInfoReturned);

			var everythingButIpadCount = false;

			// Nulled out if there is no error.
			switch (result) {
				case ELicenseResponse.lrSuccess:
					errorMessage = null;
					break;
				case ELicenseResponse.lrFailureDataNotFound:
					errorMessage = "The license server has reported failure to connect to your database. Please check the connection settings on your server.";
					break;
				case ELicenseResponse.lrFailureLicenseNotFound:
					errorMessage = "No license information has been found. Please enter your license key in Practice on an available workstation.";
					break;
				case ELicenseResponse.lrFailureDataInvalid:
					errorMessage = "Your license information has been corrupted and cannot be read. Please re-enter your license key in Practice on an available workstation.";
					break;
				case ELicenseResponse.lrFailureLicenseInvalid:
					errorMessage = "This iPad has been deactivated so you may not log in from it.";
					break;
				case ELicenseResponse.lrFailureLicenseUsageExpired:
					// There are 2 meanings for this when it comes to iPads:
					//     1) License count is 0 => your office does not have an iPad license agreement with GarmeTor and the iPad should not be used.
					//     2) License count > 0 => some other iPad is using the last license and all the licenses are allocated
					if (licensedCount == 0)
					{
						errorMessage = "You are not licensed to use the GarmeTor iPad app.";
					}
					else
					{
						errorMessage = "All available iPad licenses have been allocated to other iPads.";
						everythingButIpadCount = true;
					}
					break;
				case ELicenseResponse.lrFailureLicenseExpired:
					LoadLicenseKey();
					if (_licenseKeyActivated)
						errorMessage = "Your license has expired.";
					else
						errorMessage = "Your license needs to be activated before you can use the GarmeTor iPad app.";
					break;
				default:
					errorMessage = "An unexpected error has occurred while attempting to access the license information for "+ ipadLicenseText +". Please contact GarmeTor for assistance if this problem persists.";
					break;
			}

			if (errorMessage != null) {
				if (everythingButIpadCount || exceptionIfFailed)
				{
					errorMessage += "\r\n\r\niPads Allowed: " + licensedCount.ToString() + "\r\niPads Used: " + countLicensedUsed.ToString();
				}

				// Expiration is appended in both modes when the reply carried one; the raw
				// response code and the licensed-iPad text are added only for the throwing mode.
				errorMessage += expiration == null ? "" : "\r\nExpiration: " + expiration.ToString();

				if (exceptionIfFailed) {
					errorMessage += "\r\nResponse: " + result + "\r\nLicensed iPads: " + extInfoReturned;
					throw new Exception(errorMessage);
				}
				else {
					return false;
				}	
			}

			return true;
		}

		/// <summary>
		/// Returns a new list so callers cannot change the cached array. If loading failed, the
		/// exception text includes the code from LoadWorkstations.
		/// </summary>
		public List<String> GetWorkstationsUsed()
		{
			var response = LoadWorkstations();
			if (_workstationsUsed == null)
				throw new Exception("Failed to load workstation info from the license server. LoadWorkstations returned " + response.ToString());

			return new List<string>(_workstationsUsed);
		}

		/// <summary>
		/// Loads once. The allowed count is written through the out parameter even on a failed
		/// reply, but the used list is set only on a data-bearing reply. An empty tail splits into
		/// a single empty entry, not an empty list. After a successful load, later calls report
		/// lrSuccess without asking.
		/// </summary>
		private ELicenseResponse LoadWorkstations() {
			if (_workstationsUsed == null) {
				var result = CheckServerForLicense(ELicensedFeature.lfWorkstations, false, "",
					out _,
					out _workstationsAllowed,
					out _,
					out _,
					out var workstationsUsedStr);
				switch (result) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_workstationsUsed = workstationsUsedStr.Split(new char[] { '|' });
						break;
				}

				return result;
			}

			return LicenseClient.ELicenseResponse.lrSuccess;
		}

		/// <summary>
		/// Copy-returning wrapper over LoadIpads, with the same throw-on-failure rule as
		/// GetWorkstationsUsed.
		/// </summary>
		public List<String> GetIpadsUsed() {
			var response = LoadIpads();
			if (_ipadsUsed == null)
				throw new Exception("Failed to load ipad info from the license server. LoadIpads returned " + response.ToString());

			return new List<string>(_ipadsUsed);
		}

		/// <summary>
		/// iPad counterpart of LoadWorkstations, querying lfIpadCount without an increment, so no
		/// license is claimed.
		/// </summary>
		private ELicenseResponse LoadIpads() {
			if (_ipadsUsed == null) {
				var result = CheckServerForLicense(ELicensedFeature.lfIpadCount, false, "",
					out _,
					out _ipadsAllowed,
					out _,
					out _,
					out var ipadsUsedStr);
				switch (result) {
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						_ipadsUsed = ipadsUsedStr.Split(new char[] { '|' });
						break;
				}

				return result;
			}

			return LicenseClient.ELicenseResponse.lrSuccess;
		}

		#endregion

		#region Concurrent TS Licenses

		public UInt32 ConcurrentTSLicensesAllowed()
		{
			this.LoadConcurrentData();

			return concurrentTSLicensesAllowed;
		}

		public String[] GetConcurrentTSPool() {
			this.LoadConcurrentData();

			return concurrentTSPool;
		}

		/// <summary>
		/// The allowed count is written through the out parameter on every query. The pool array is
		/// set only when the tail is non-empty, so an empty tail leaves GetConcurrentTSPool
		/// returning null while still marking the data loaded.
		/// </summary>
		protected void LoadConcurrentData()
		{
			if (!concurrentDataLoaded)
			{
				bool licensed;
				UInt32 count;
				DateTime? expiration;
				String extInfo;

				switch (CheckServerForLicense(ELicensedFeature.lfConcurrentTSLicenses, false, "", out licensed, out concurrentTSLicensesAllowed, out count, out expiration, out extInfo))
				{
					case ELicenseResponse.lrSuccess:
					case ELicenseResponse.lrFailureLicenseInvalid:
					case ELicenseResponse.lrFailureLicenseUsageExpired:
					case ELicenseResponse.lrFailureLicenseExpired:
						if (!String.IsNullOrEmpty(extInfo))
						{
							concurrentTSPool = extInfo.Split(new Char[] { '|' });
						}

						concurrentDataLoaded = true;

						break;
					default:
						break;
				}
			}
		}


		#endregion

		#region Utility Methods
		/// <summary>
		/// Pure lookup with no server call: true only for the keys listed in the cases below.
		/// </summary>
		public static bool IsTestingLicenseKey(Int32 licenseKey)
		{
			switch (licenseKey)
			{
				case 113:
				case 124:
				case 125:
				case 127:
				case 2010:
				case 70116:
				case 70760:
				case 71549:
				case 71648:
				case 72081:
				case 72977:
				case 73266:
				case 74703:
				case 75826:
				case 83294:
				case 83544:
				case 963100:
					return true;
			}

			return false;
		}

		#endregion

		#region Database Credentials

		/// <summary>
		/// packetVersion and the length field precede a 51-character in-place string holding the
		/// SQL server name.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
		private struct DatabaseCredentialsRequest {
			public UInt32 packetVersion;
			public UInt32 sqlServerNameLength;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
			public String sqlServerName;
		};

		/// <summary>
		/// Version number, password length, then a 129-byte buffer of which only the first
		/// encryptedPasswordLength bytes are meaningful. The version number decides both the
		/// error-payload and encryption handling below.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 60)]
		private struct DatabaseCredentialsResponse {
			public UInt32 packetVersion;
			public UInt32 encryptedPasswordLength;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
			public Byte[] szEncryptedPassword;
		};

		/// <summary>
		/// Static, so it is shared by all instances and threads. It is keyed by the lower-cased SQL
		/// server name, so names differing only in case share one entry. Values are always
		/// AES256-encrypted bytes, never plain text. Every access goes through
		/// cachedDatabasePasswordsLock.
		/// </summary>
		private static Dictionary<String, byte[]> cachedDatabasePasswords = new Dictionary<string, byte[]>();
		private static readonly object cachedDatabasePasswordsLock = new object();

		/// <summary>
		/// Resolves the name with DockInfo.GetSqlServerName, not the license-or-default variant
		/// that Connect uses, so it drops the entry that GetDatabasePasswordForSubkey would fill.
		/// </summary>
		public static void ForgetDatabasePasswordForSubkey(String subkey) {
			LicenseClient.ForgetDatabasePasswordForSqlServer(DockInfo.GetSqlServerName(subkey));
		}

		/// <summary>
		/// Removing the entry forces the next password request for this server to go back to the
		/// license server.
		/// </summary>
		public static void ForgetDatabasePasswordForSqlServer(String sqlServerName) {
			String sqlServerNameKey = sqlServerName.ToLower();

			lock (cachedDatabasePasswordsLock) {
				if (LicenseClient.cachedDatabasePasswords.ContainsKey(sqlServerNameKey)) {
					cachedDatabasePasswords.Remove(sqlServerNameKey);
				}
			}
		}

		/// <summary>
		/// Uses a short-lived NxSocket of its own rather than a pooled LicenseClient connection, so
		/// no register packet is involved.
		/// </summary>
		public static String GetDatabasePasswordForSubkey(String subkey) {
			String sqlServerName = DockInfo.GetSqlServerName(subkey);
			String nxLicenseServerIp = DockInfo.GetNxLicenseServerIP(subkey);

			return LicenseClient.GetDatabasePasswordForSqlServer(sqlServerName, nxLicenseServerIp, LicenseClient.LicenseServerPort);
		}

		/// <summary>
		/// Decrypts the cached or freshly fetched bytes with the AES256 provider; the result is an
		/// empty string only when no bytes came back.
		/// </summary>
		public static String GetDatabasePasswordForSqlServer(String sqlServerName, String ipAddress, Int32 port) {
			byte[] passwordEncrypted = LicenseClient.GetDatabasePasswordEncrypted(sqlServerName, ipAddress, port);
			String passwordDecrypted = "";

			if (passwordEncrypted != null)
			{
				var aesProvider = NxAESProvider.StandardAES256Provider();
				passwordDecrypted = aesProvider.DecryptDbString(passwordEncrypted);
			}

			return passwordDecrypted;
		}

		/// <summary>
		/// The cache check, network round trip and cache insert all run under one lock. Concurrent
		/// callers, even for different servers, wait for each other, and a server is never asked
		/// twice at once. Failures throw before anything is cached, so the next call retries.
		/// </summary>
		private static byte[] GetDatabasePasswordEncrypted(String sqlServerName, String ipAddress, Int32 port) {
			String sqlServerNameKey = sqlServerName.ToLower();
			byte[] encryptedPasswordBytes;

			lock (cachedDatabasePasswordsLock) {
				if (LicenseClient.cachedDatabasePasswords.TryGetValue(sqlServerNameKey, out encryptedPasswordBytes)) {
					// We cached the encrypted password bytes already.  Just return them.
					return encryptedPasswordBytes;
				}

				using (NxSocket licenseSocket = new NxSocket(ipAddress, port, 10000, 10000)) {
					DatabaseCredentialsRequest databaseCredentialsRequest = new DatabaseCredentialsRequest();
					// Version 2 is sent in the request; the server's own version comes back in the
					// reply's packetVersion.
					databaseCredentialsRequest.packetVersion = 2;
					databaseCredentialsRequest.sqlServerName = sqlServerName;
					databaseCredentialsRequest.sqlServerNameLength = Convert.ToUInt32(sqlServerName.Length);

					// Send the request to the license server
					Byte[] responseBytes = licenseSocket.SendReceive(databaseCredentialsRequest, NxSocket.PacketType.PACKET_TYPE_DATABASE_CREDENTIALS_REQUEST, NxSocket.PacketType.PACKET_TYPE_DATABASE_CREDENTIALS_RESPONSE);

					// Marshal the response into a struct
					DatabaseCredentialsResponse databaseCredentials = SocketUtils.MarshalFromArray<DatabaseCredentialsResponse>(responseBytes);

					// Get the bytes from the struct
					encryptedPasswordBytes = LicenseClient.GetEncryptedPasswordFromDatabaseCredentialsResponse(databaseCredentials);

					// If the response's password length is zero, something went wrong
					if (databaseCredentials.encryptedPasswordLength == 0) {
						if (!LicenseClient.DatabaseCredentialsResponseSupportsErrorPayload(databaseCredentials)) {
							throw new Exception("Received empty database credentials from the license server");
						}

						// Reads a 32-bit length at byte offset 9 and the text from offset 13. The
						// length must lie in 0..Length-13, so for a 60-byte reply it can be at
						// most 47, and anything outside falls back to the generic message.
						Int32 errorLength = BitConverter.ToInt32(responseBytes, 9);
						if (errorLength < 0 || errorLength > responseBytes.Length - 13) {
							throw new Exception("Received empty database credentials from the license server");
						}
						throw new Exception(Encoding.ASCII.GetString(responseBytes, 13, errorLength));
					}

					// Handle upgrading encrypted password from AES128 to AES256:
					// If the response doesn't suport AES256, then the server is still responding with the older app encryption
					// so decrypt with AES128 and encrypt with AES256 before going any further
					if (!LicenseClient.DatabaseCredentialsResponseSupportsAES256(databaseCredentials)) {
						String oldDbPassword = NxAESProvider.StandardAES128Provider().DecryptString(encryptedPasswordBytes);
						encryptedPasswordBytes = NxAESProvider.StandardAES256Provider().EncryptString(oldDbPassword);
					}

					// Under the lock the key cannot already be present, since the lookup above
					// found nothing; the check guards against a duplicate-key exception from
					// Dictionary.Add.
					if (!LicenseClient.cachedDatabasePasswords.ContainsKey(sqlServerNameKey)) {
						LicenseClient.cachedDatabasePasswords.Add(sqlServerNameKey, encryptedPasswordBytes);
					}

					return encryptedPasswordBytes;
				}
			}
		}

		/// <summary>
		/// Rejects a missing buffer or a length over the buffer size (129), then copies just the
		/// first length bytes. For a length of 44, bytes 0..43 are copied and the rest of the
		/// buffer is ignored. The cast through char and back leaves each byte value unchanged.
		/// </summary>
		private static byte[] GetEncryptedPasswordFromDatabaseCredentialsResponse(DatabaseCredentialsResponse databaseCredentials) {
			if (databaseCredentials.szEncryptedPassword == null ||
				databaseCredentials.encryptedPasswordLength > (UInt32)databaseCredentials.szEncryptedPassword.Length) {
				throw new Exception("Received invalid database credentials from the license server");
			}

			var length = (Int32)databaseCredentials.encryptedPasswordLength;
			var passwordConverted = new byte[length];

			// Convert the byte array to an ASCII Encoded string, but don't go farther than the number of characters in the string.
			// Everything after that is garbage.
			for (var i = 0; i < length; ++i) {
				var chr = (char)databaseCredentials.szEncryptedPassword[i];
				passwordConverted[i] = (byte)chr;
			}

			return passwordConverted;
		}

		/// <summary>
		/// Both capability checks use the same threshold, so any reply version above 1 gets both
		/// the error payload and AES256 handling, and version 1 or lower gets neither.
		/// </summary>
		private static Boolean DatabaseCredentialsResponseSupportsErrorPayload(DatabaseCredentialsResponse databaseCredentials) {
			return databaseCredentials.packetVersion > 1;
		}


		private static Boolean DatabaseCredentialsResponseSupportsAES256(DatabaseCredentialsResponse databaseCredentials) {
			return databaseCredentials.packetVersion > 1;
		}

		#endregion
	}
}
