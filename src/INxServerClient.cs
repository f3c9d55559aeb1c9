/*
 * Declares the calls a server client offers: table-refresh notifications, HL7 export,
 * patient-arrival notices and raw config packets. Because it is IDisposable it can be held in a
 * using block, as Program does, and DisposeIgnoreExceptions is a second way to close it.
 */
using System;
using System.Collections.Generic;

namespace GarmeTor
{
    /// <summary>
    /// The operations of a client connected to the server interface.
    /// </summary>
    public interface INxServerClient : IDisposable
    {
        void DisposeIgnoreExceptions();
        void RefreshTable(NxServerClient.RefreshTableType tableType);
        void RefreshTable(NxServerClient.RefreshTableType tableType, Int32 ID);
        /// <summary>
        /// The packet is passed as a pointer plus its unmanaged byte size rather than as a managed
        /// array.
        /// </summary>
        void SendConfigRtUpdate(IntPtr packetPtr, Int32 unmanagedSize);
        /// <summary>
        /// The IDs here are Int64, unlike the Int32 IDs of the refresh calls.
        /// </summary>
        void ExportPatientToHL7(Int64 patientID, Int64 hl7GroupID, Boolean sendPrimaryImage, Int64 userID, String userName, Int64 locationID, String locationName);
        void SendPatientIsInNotification(String message, Int32 appointmentID, UInt32[] resourceIDs);
        void RefreshAppointmentTable(Int32 appointmentID, Int32 patientID, DateTime startTime, DateTime endTime, Int32 status, Int32 showState, Int32 locationID, IEnumerable<Int32> resourceIDs);
        void RefreshRoomAppointmentTable(Int32 RoomAppointmentID, Int32 RoomID, Int32 AppointmentID, Int32 StatusID);
        void RefreshMailSentTable(Int32 personID, Int32 mailSentID, NxServerClient.MailSent_PhotoStatus photoStatus);
        void RefreshAppointmentRequestTable(Int32 requestID, NxServerClient.AppointmentRequest_Action action);
        void RefreshTodoTable(Int32 taskID, Int32 personID, Int32 userAssignedID, NxServerClient.Todo_Status todoStatus);
    }
}
