/*
 * Sends one-way notification packets to a server over a single TCP connection. The constructor
 * connects, applies a timeout read from the registry, and sends the database name before anything
 * else. Every public method fills a fixed-layout struct, a variable-length byte tail, or both, and
 * passes them to the three-argument SendRequest. SendRequest puts a header in front and writes the
 * whole buffer with a single Send. No reply is read, so a call completes once the bytes are handed
 * to the socket.
 */
using GarmeTor.NexLauncher;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace GarmeTor {
    /// <summary>
    /// Client for the server interface.
    /// </summary>
    public class NxServerClient : NxSocket, INxServerClient {
        /// <summary>
        /// Registry subkey that Connect reads for the server address, the timeout and the database
        /// name.
        /// </summary>
        private readonly string subkey;
        /// <summary>
        /// Initialize the server interface client and connect to the server
        /// </summary>
        /// <param name="subkey">The registry subkey holding the server address, database and timeout settings</param>
        /// <exception cref="System.Net.Sockets.SocketException">There was an error in connecting to the server</exception>
        public NxServerClient(String subkey) {
            this.subkey = subkey;
            try {
                Connect();
            } catch (Exception) {
                // A failed connect or first send releases the socket before the error reaches the caller.
                DisposeIgnoreExceptions();
                throw;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of the local host as a uint, or 0 if it has none.
        /// BitConverter reads the four address bytes in the host's byte order.
        /// </summary>
        private uint GetIP32() {
            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            // Address families other than InterNetwork, such as IPv6, are skipped. This keeps the
            // byte array at the four bytes ToUInt32 expects.
            foreach (var item in hostEntry.AddressList)
                if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return BitConverter.ToUInt32(item.GetAddressBytes(), 0);
            // With no IPv4 address, every packet built from this value carries IP 0.
            return 0;
        }

        /// <summary>
        /// Dispose pattern that doesn't throw an exception on failure.
        /// </summary>
        public void DisposeIgnoreExceptions() {
            // Any exception from Dispose is swallowed, so the constructor's catch block can
            // rethrow the original connect error instead of a cleanup error.
            try {
                this.Dispose();
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Opens the socket, sets its timeouts and then sends the database-name packet. That packet
        /// is the first data every connection carries.
        /// </summary>
        private void Connect() {
            // The server IP comes from the registry through DockInfo. IPAddress.Parse throws
            // FormatException if the value is not an address literal.
            var endPoint = new IPEndPoint(IPAddress.Parse(DockInfo.GetNxServerIP(subkey)), 11983);
            socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true; // Tells the system to send any data we give it immediately. It boosts performance.
            int seconds;
            // A value that does not parse falls back to 15 seconds. A parsed value is clamped to
            // the range 5 to 120, so "3" becomes 5, "300" becomes 120 and "abc" becomes 15.
            if (!int.TryParse(DockInfo.GetLocalMachineRegistryValue(subkey, "NxServerClientTimeout").ToString(), out seconds))
                seconds = 15;
            else {
                if (seconds < 5) seconds = 5;
                if (seconds > 120) seconds = 120;
            }

            // Send and Receive both use the same limit in milliseconds, for example 15 * 1000 =
            // 15000.
            socket.SendTimeout = seconds * 1000;
            socket.ReceiveTimeout = seconds * 1000;


            socket.Connect(endPoint); // this will throw an exception if it fails
            // The database name is sent as an ASCII string with a trailing NUL after the header.
            // The packet has no struct part.
            SendRequest(new TableCheckerMessage(DockInfo.GetDatabase(subkey)), PacketType.PACKET_TYPE_DATABASE_NAME);
        }

        /// <summary>
        /// Builds header + marshaled struct + extra bytes into one buffer and sends it. Either part
        /// may be null. All overloads and public methods funnel into this one.
        /// </summary>
        private void SendRequest(object request, TableCheckerExtraInfo details, PacketType packetType)
        {
            // __NxHeader
            _NxHeader header = default(_NxHeader);
            header.dwVer = 0;
            header.dwKey = 0;
            header.PacketType = packetType;
            // The size covers the header, the unmanaged size of the struct and the tail. A 12-byte
            // refresh packet with a 96-byte appointment tail gives the header size + 108. The sum
            // is cast to UInt16.
            header.wSize = (UInt16)(Marshal.SizeOf(header) + (request != null ? Marshal.SizeOf(request) : 0) + (details != null ? details.Count : 0));
            var buffer = new byte[header.wSize];
            var index = 0;
            // Copy __NxHeader
            index += SocketUtils.MarshalToArray(header, buffer, index);
            // Copy packet
            if (request != null) {
                index += SocketUtils.MarshalToArray(request, buffer, index);
            }
            if (details != null) {
                // The tail is copied right after the struct, at the offset that the two
                // MarshalToArray calls have advanced index to.
                Array.Copy(details.ToArray(), 0, buffer, index, details.Count);
            }

            // Each request goes out as one Send of the whole buffer, and nothing is received
            // afterwards.
            socket.Send(buffer);
        }

        /// <summary>
        /// Sends a header followed only by the byte tail, as used for the database-name packet.
        /// </summary>
        private void SendRequest(TableCheckerExtraInfo details, PacketType packetType)
        {
            SendRequest(null, details, packetType);
        }

        /// <summary>
        /// Sends a header followed only by a refresh packet, with no detail records.
        /// </summary>
        private void SendRequest(_PACKET_REFRESH_TABLE payload, PacketType packetType)
        {
            SendRequest(payload, null, packetType);
        }

        /// <summary>
        /// Refreshes a table with detail records attached. The public Refresh*Table methods build
        /// the details and call this.
        /// </summary>
        private void RefreshTable(RefreshTableType tableType, Int32 ID, TableCheckerDetails details)
        {
            _PACKET_REFRESH_TABLE pkt;
            pkt.TableType = tableType;
            pkt.ID = ID;
            // Each refresh packet looks up the local IPv4 address again through DNS.
            pkt.IP = GetIP32();
            SendRequest(pkt, details, PacketType.PACKET_TYPE_REFRESH_TABLE); 
        }

        /// <summary>
        /// The ID -1 is sent when the refresh concerns no specific record.
        /// </summary>
        public void RefreshTable(RefreshTableType tableType)
        {
            RefreshTable(tableType, -1);
        }

        public void SendConfigRtUpdate(IntPtr packetPtr, Int32 unmanagedSize)
        {
            SendRequest(packetPtr, unmanagedSize, null, PacketType.PACKET_TYPE_CONFIGRT_UPDATE);
        }

        /// <summary>
        /// Builds a 420-byte export request for one patient. The message type and export code are
        /// fixed, and the numeric IDs are truncated to Int32.
        /// </summary>
        public void ExportPatientToHL7(Int64 patientID, Int64 hl7GroupID, Boolean sendPrimaryImage, Int64 userID, String userName, Int64 locationID, String locationName)
        {
            _PACKET_HL7_EXPORT_REQUEST pkt;

            // The char arrays are allocated at their marshaled lengths. A NUL in slot 0 sends
            // these fields as empty strings.
            pkt.strRequestGUID = new char[33];
            pkt.strRequestGUID[0] = '\0';
            pkt.bSendTableChecker = false;
            pkt.nHL7GroupID = (Int32)hl7GroupID;
            pkt.strCurrentUserName = new char[51];
            // The name must be at most 51 characters, or CopyTo throws
            // ArgumentOutOfRangeException. Unused slots stay '\0'. The same applies to
            // locationName and its 256 slots.
            userName.CopyTo(0, pkt.strCurrentUserName, 0, userName.Length);
            pkt.bSendPrimaryImage = sendPrimaryImage;
            pkt.strCurrentLocationName = new char[256];
            locationName.CopyTo(0, pkt.strCurrentLocationName, 0, locationName.Length);
            pkt.hemtMessageType = (Int32)HL7MessageType.NexFormAdHoc;
            pkt.nCurrentUserID = (Int32)userID;
            pkt.nCurrentLocationID = (Int32)locationID;
            pkt.nExtraCode = (Int32)HL7ExportCode.ExportPatient;
            pkt.nRecordID_2 = -1; //No HL7MessageQueueIDToUpdate
            pkt.strLoginTokenUID = new char[50];
            pkt.strLoginTokenUID[0] = '\0';
            pkt.nRecordID = (Int32)patientID;
            SendRequest(pkt, null, PacketType.PACKET_TYPE_HL7_EXPORT_REQUEST);
        }

        /// <summary>
        /// A value pair of table type and record ID. Nothing in this class uses it.
        /// </summary>
        public struct RefreshTableIDPair
        {
            public RefreshTableType Table;
            public Int32 ID;
            public RefreshTableIDPair(RefreshTableType table, Int32 ID)
            {
                this.Table = table;
                this.ID = ID;
            }
        }

        /// <summary>
        /// Sends a 12-byte refresh packet for one record with no detail records.
        /// </summary>
        public void RefreshTable(RefreshTableType tableType, Int32 ID)
        {
            _PACKET_REFRESH_TABLE pkt;
            pkt.TableType = tableType;
            pkt.ID = ID;
            pkt.IP = GetIP32();
            SendRequest(pkt, PacketType.PACKET_TYPE_REFRESH_TABLE);
        }

        /// <summary>
        /// Sends a PatientIsIn alert. The message travels as ASCII with a trailing NUL after the
        /// 36-byte struct.
        /// </summary>
        public void SendPatientIsInNotification(String message, Int32 appointmentID, UInt32[] resourceIDs)
        {
            _ALERT_MESSAGE pkt;

            // do not let this copy either side of the bound ... clean the array.
            pkt.ResourceIDs = new UInt32[5];
            // At most five resource IDs fit. With seven IDs, the first five are copied and the
            // last two are dropped.
            for (var i = 0; i < resourceIDs.Length; ++i)
                if (i < 5)
                    pkt.ResourceIDs[i] = resourceIDs[i];
            for (var i = resourceIDs.Length; i < 5; ++i)
                pkt.ResourceIDs[i] = 0;
            // CheckData is true only when more than five IDs were given, which marks the list as
            // cut short. Five or fewer gives false.
            pkt.CheckData = (resourceIDs.Length > 5);
            pkt.AppointmentID = (UInt32)appointmentID;
            pkt.IP = GetIP32();
            pkt.AlertType = AlertType.PatientIsIn;

            SendRequest(pkt, new TableCheckerMessage(message), PacketType.PACKET_TYPE_ALERT);
        }

        #region Enumerations & Structures

        /// <summary>
        /// Sent to the server as a 4-byte integer. Inserting a member shifts every implicit value
        /// after it up to the next explicit one, so the trailing "= n" notes must match the
        /// counting.
        /// </summary>
        public enum RefreshTableType : int
        {
            ContactsT = 0,
            ConversionT,
            CPTCodeT,
            CPTModifierT,
            DiagCodes,
            GroupTypes,
            InsuranceCoT,
            InsuranceContactsT,
            InsuranceGroups,
            InsurancePlansT,
            LocationsT,
            MultiFeeGroupsT,
            MultiFeeItemsT,
            AptPurposeT,
            AptTypeT,
            ReferralSourceT,
            RelationComboT,
            SurgeriesT,
            ZipCodes,                       // = 18,
            Providers,
            Coordinators,
            RefPhys,
            CustomList1,
            CustomList2,
            CustomList3,
            CustomList4,
            CustomList5,
            CustomList6,
            CustomContacts,
            Products,
            TodoList,
            PatInsParty,                    // = 31
            PatCombo,
            MirrorDataPath,
            MirrorImagePath,
            MirrorPatients,
            PlaceOfServiceDesignation,
            Tax,
            Resources,
            AptPurposeTypeT,
            AppointmentsT,
            Ladders,
            Suppliers,
            Groups,
            CustomLabels,
            CPTCategories,
            UB92Cats,                       // = 46
            OfficeHours,
            /// <summary>
            /// Values jump from OfficeHours = 47 to 49, so 48 belongs to no member.
            /// </summary>
            PrimaryZipCode = 49,            // Used when primary zip code is changed, and we need to reset the lablels....
            DefaultDuration,
            AptShowStateT,
            PatientBDate,
            HL7SettingsT,
            NoteCatsF,
            G1CustomTextName1,
            G1CustomTextName2,
            G1CustomTextName3,
            G1CustomTextName4,
            PatG1,
            PatBal,
            MailSent,
            EMRInfoT,                       // = 62
            EMRDataT,
            EmrInfoMasterT,
            EMRDataT_By_InfoID,
            EMRMasterT,
            EMRTemplateT,
            EMRCollectionT,
            TrackableEvents,
            PaymentGroupsT,
            FiltersT,
            StatementConfig,                // = 72
            ExportT,
            DeletedPtAppt,
            LaddersT,
            /// <summary>
            /// LaddersT is 75, so 76 and 77 are skipped. Later members count on from 78.
            /// </summary>
            UserDefinedSecurityObject = 78,
            CustomFieldName,
            RoomAppointmentsT,
            RoomSetup,
            EMRProblemsT,                   // = 82
            TemplateT,
            TemplateItemT,
            CurrentPatientMedsT,
            DepositedPayments,
            PatientAllergyT,
            DischargeStatusT,
            EMNTabCategoriesT,
            EMNTabChartsT,
            EmnTabChartCategoryLinkT,
            CurrentMedicationsEMRInfoID,
            CurrentAllergiesEMRInfoID,      // = 93
            SupplierReturnGroupsT,
            OrderT,
            HL7MessageQueueT,
            HL7MessageLogT,
            EMNAccessT,
            EMNTemplateAccessT,
            TimeLogStatus,
            EMNForceAccessT,
            ConfigBillColumnsT,
            EMRProblemStatusT,
            SureScriptsMessagesT,
            SecurityGroupsT,
            EMRImageStampsT,
            RespTypeT,
            CurrentGenericTableEMRInfoID,
            ResourceAvailTemplateT,
            ResourceAvailTemplateItemT,
            LabsT,
            ServicePayGroupsT,
            EmrCodingGroupsT,               // = 113
            PatientMedications,
            RenewalRequests,
            MedicationHistoryResponseT,
            MedHistory_SequenceCompleted,
            CustomNexGEMs = 122,
            AppointmentRequestT,
            /// <summary>
            /// AppointmentRequestT is 123 after CustomNexGEMs = 122, so TableCount ends at 124.
            /// </summary>
            TableCount                      // = 124
        }

        private enum AlertType
        {
            GenericAlert = 0,
            PatientIsIn,
        }

        /// <summary>
        /// Packed with no padding. The fields add up to 4 + 4 + 5*4 + 4 + 4 = 36, which matches
        /// Size. CheckData is marshaled as a 4-byte BOOL.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, Size = 36)]
        private struct _ALERT_MESSAGE
        {
            public uint IP;

            [MarshalAs(UnmanagedType.U4)]
            public AlertType AlertType;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public uint[] ResourceIDs;

            [MarshalAs(UnmanagedType.Bool)]
            public bool CheckData;

            public uint AppointmentID;

        }

        /// <summary>
        /// Three 4-byte fields give exactly 12 bytes. The field order IP, ID, TableType is the wire
        /// order.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, Size = 12)]
        struct _PACKET_REFRESH_TABLE
        {
            public uint IP;

            public Int32 ID;

            [MarshalAs(UnmanagedType.U4)]
            public RefreshTableType TableType;
        }
        
        /// <summary>
        /// Packed to 1 with ANSI char marshaling, so each char takes one byte.
        /// 33+4+4+1+4+256+4+51+50+4+4+4+1 = 420. The two Booleans take one byte each.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, Size = 420)]
        struct _PACKET_HL7_EXPORT_REQUEST
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public char[] strRequestGUID;

            public Int32 nHL7GroupID;

            public Int32 hemtMessageType;

            [MarshalAs(UnmanagedType.I1)]
            public Boolean bSendTableChecker;

            public Int32 nCurrentLocationID;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] strCurrentLocationName;

            public Int32 nCurrentUserID;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
            public char[] strCurrentUserName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
            public char[] strLoginTokenUID;

            public Int32 nRecordID;

            public Int32 nRecordID_2;

            public Int32 nExtraCode;

            [MarshalAs(UnmanagedType.I1)]
            public Boolean bSendPrimaryImage;
        }

        #endregion

        /// <summary>
        /// Holds the variable-length bytes appended after a packet struct. Subclasses only ever
        /// append to data.
        /// </summary>
        private abstract class TableCheckerExtraInfo
        {
            protected List<byte> data = new List<byte>();

            internal int Count { get { return data.Count; } }

            internal byte[] ToArray()
            {
                return data.ToArray();
            }
        }
        /// <summary>
        /// A single ASCII string with a NUL terminator, so "hi" becomes 3 bytes. Characters outside
        /// ASCII are encoded as '?'.
        /// </summary>
        private class TableCheckerMessage : TableCheckerExtraInfo
        {
            public TableCheckerMessage(String message)
            {
                // The terminator is added as a separate byte after the encoded text.
                data.AddRange(Encoding.ASCII.GetBytes(message));
                data.Add(0);
            }
        }
        /// <summary>
        /// A sequence of records, each made of ID, size, type code and value. IDs, size and type
        /// are UInt16, written in host byte order by BitConverter.
        /// </summary>
        private class TableCheckerDetails : TableCheckerExtraInfo
        {
            /// <summary>
            /// An Int32 record is 2 + 2 + 2 + 4 = 10 bytes. A date record is 14 bytes.
            /// </summary>
            internal void Add(UInt16 detailID, Int32 value)
            {
                data.AddRange(BitConverter.GetBytes(detailID));
                data.AddRange(BitConverter.GetBytes((UInt16)4)); // size
                data.AddRange(BitConverter.GetBytes((UInt16)3)); // Type
                data.AddRange(BitConverter.GetBytes(value));
            }
            internal void Add(UInt16 detailID, DateTime value)
            {
                data.AddRange(BitConverter.GetBytes(detailID));
                data.AddRange(BitConverter.GetBytes((UInt16)8)); // size
                data.AddRange(BitConverter.GetBytes((UInt16)7)); // Type (DATETIME)
                // The date is written as an OLE Automation double, a count of days as used by
                // ToOADate.
                data.AddRange(BitConverter.GetBytes(value.ToOADate()));
            }
            internal void Add(UInt16 detailID, String value)
            {
                var unicodeData = Encoding.Unicode.GetBytes(value + '\0');
                data.AddRange(BitConverter.GetBytes(detailID));
                // The size field is the UTF-16 byte count, so "12" plus NUL is recorded as 6, the
                // bytes that follow, as for the int and date records.
                data.AddRange(BitConverter.GetBytes((UInt16)unicodeData.Length)); // size
                data.AddRange(BitConverter.GetBytes((UInt16)8)); // Type (UNICODESTR)
                data.AddRange(unicodeData);
            }
        }

        /// <summary>
        /// Sends an AppointmentsT refresh with eight details. Five ints at 10 bytes and two dates
        /// at 14 give 78 bytes, plus the resource string record, for example 18 bytes for "10 12".
        /// </summary>
        public void RefreshAppointmentTable(Int32 appointmentID, Int32 patientID, DateTime startTime, DateTime endTime, Int32 status, Int32 showState, Int32 locationID, IEnumerable<Int32> resourceIDs)
        {
            var details = new TableCheckerDetails();
            details.Add(1, appointmentID);
            details.Add(2, startTime);
            details.Add(3, endTime);
            details.Add(4, status);
            details.Add(5, showState);
            details.Add(6, patientID);
            details.Add(7, locationID);
            // Resource IDs become a space-separated list: [10, 12] gives "10 12".
            var resourceString = "";
            if (resourceIDs != null)
            {
                foreach (var resourceID in resourceIDs)
                {
                    resourceString += resourceID + " ";
                }
            }
            // Trim removes the trailing space. A null or empty list still sends detail 8 as an
            // empty string, with size 2 for its NUL.
            resourceString = resourceString.Trim();
            details.Add(8, resourceString);

            RefreshTable(RefreshTableType.AppointmentsT, appointmentID, details);
        }

        
        /// <summary>
        /// Call this function when a RoomAppointmentT record changes, using the data: ID, RoomID, AppointmentID, StatusID
        /// </summary>
        public void RefreshRoomAppointmentTable(Int32 RoomAppointmentID, Int32 RoomID, Int32 AppointmentID, Int32 StatusID)
        {
            // Four Int32 details of 10 bytes each make a 40-byte tail.
            var details = new TableCheckerDetails();
            details.Add(1, RoomAppointmentID);
            details.Add(2, RoomID);
            details.Add(3, AppointmentID);
            details.Add(4, StatusID);

            RefreshTable(RefreshTableType.RoomAppointmentsT, RoomAppointmentID, details);
        }

        public enum MailSent_PhotoStatus
        {
            IsPhoto = 1,
            IsNonPhoto,
            Unknown
        }

        /// <summary>
        /// Sends the photo status as its integer value, 1 to 3, under detail 3.
        /// </summary>
        public void RefreshMailSentTable(Int32 personID, Int32 mailSentID, MailSent_PhotoStatus photoStatus)
        {
            var details = new TableCheckerDetails();
            details.Add(1, personID);
            details.Add(2, mailSentID);
            // Convert.ToInt32 sends the enum's numeric value: IsPhoto 1, IsNonPhoto 2, Unknown 3.
            details.Add(3, Convert.ToInt32(photoStatus));

            RefreshTable(RefreshTableType.MailSent, mailSentID, details);
        }

        public enum AppointmentRequest_Action
        {
            Add = 1,
            Delete
        }

        /// <summary>
        /// Call this function when the AppointmentRequestT changes, using the data: ID, added (1) or deleted (2)
        /// </summary>
        public void RefreshAppointmentRequestTable(Int32 requestID, AppointmentRequest_Action action)
        {
            // The action goes out as detail 2 with value 1 for Add and 2 for Delete.
            var details = new TableCheckerDetails();
            details.Add(1, requestID);
            details.Add(2, Convert.ToInt32(action));

            RefreshTable(RefreshTableType.AppointmentRequestT, requestID, details);
        }

        /// <summary>
        /// Sent as integers: Deleted 1, Changed 2, Added 3.
        /// </summary>
        public enum Todo_Status
        {
            Deleted = 1,
            Changed,
            Added,
        }

        /// <summary>
        /// Call this function when a "To-Do alarm" changes, using the data: ID, PersonID, User Assigned ID, AlarmStatus = {Added, Deleted, Changed}
        /// </summary>
        public void RefreshTodoTable(Int32 taskID, Int32 personID, Int32 userAssignedID, Todo_Status todoStatus)
        {
            // The record ID is both the packet ID and detail 1, as in the other Refresh*Table
            // methods.
            var details = new TableCheckerDetails();
            details.Add(1, taskID);
            details.Add(2, personID);
            details.Add(3, userAssignedID);
            details.Add(4, Convert.ToInt32(todoStatus));

            RefreshTable(RefreshTableType.TodoList, taskID, details);
        }
    }
}
