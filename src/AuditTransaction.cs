using System;
using System.Collections.Generic;
using System.Text;
using GarmeTor.Data;
using System.Data.SqlClient;

namespace GarmeTor
{
    //Transaction Auditing
    public class AuditTransaction
    {
        protected StringBuilder sqlText;
        protected string _idSuffix;
        private bool atLeastOneEvent = false;
        private List<SqlParameter> sqlParams = new List<SqlParameter>();

        /// <summary>
        /// Audits a single patient event.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="locationName">Name of the location.</param>
        /// <param name="ipAddr">The ip addr.</param>
        /// <param name="patientPersonID">The patient person ID.</param>
        /// <param name="patientName">Name of the patient.</param>
        /// <param name="item">The item.</param>
        /// <param name="recordID">The record ID.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="priority">The priority.</param>
        /// <param name="type">The type.</param>
        public static void AuditSinglePatientEvent(Connection conn,
                                                   string userName,
                                                   string locationName,
                                                   byte[] ipAddr,
                                                   int patientPersonID,
                                                   string patientName,
                                                   Audit.EventItems item,
                                                   int recordID,
                                                   string oldValue,
                                                   string newValue,
                                                   Audit.EventPriorities priority,
                                                   Audit.EventTypes type)
        {
            // The constructor without a suffix leaves the parameter names bare (for example
            // "@IPOctet1"), and the address override below depends on finding them by exactly
            // those names.
            AuditTransaction atrans = new AuditTransaction(userName, locationName);
            // The caller's address, when given, replaces this machine's.
            for (int i = 0; ipAddr != null && i < 4; i++)
                atrans.sqlParams.Find(p => p.ParameterName == "@IPOctet" + (i + 1)).Value = ipAddr[i];

            // Adding the event sets the flag that Commit checks, so this single event is what
            // makes the batch run at all.
            atrans.AddEvent(patientPersonID, patientName, item, recordID, oldValue, newValue, priority, type);

            // No transaction is passed, so the audit header, detail and snapshot rows run as one
            // batch outside any caller transaction.
            atrans.Commit(conn);
        }


        /// <summary>
        /// Starts an audit Transaction without a suffix for generated SQL names (i.e. AuditID)
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="locationName">Name of the location.</param>
        public AuditTransaction(string username, string locationName):
            this(username, locationName, "")
        {
        }

        /// <summary>
        /// Starts the audit transaction
        /// </summary>
        /// <param name="username"></param>
        /// <param name="locationName"></param>
        /// <param name="transactionIDSuffix">specify this value if you need to call
        /// this constructor more than once in a given SQL scope, just supply a 
        /// different number for each.</param>
        public AuditTransaction(string username, string locationName, string transactionIDSuffix)
        {
            // PLID 35065 - Put a _ on the ID suffix so that InfrastructureProtocolT events can be audited, however
            // now this means that the function can still only be called once in any given SQL scope.
            if (transactionIDSuffix == null)
                _idSuffix = "";
            else if (!string.IsNullOrEmpty(transactionIDSuffix))
                _idSuffix = "_" + transactionIDSuffix;

            // The octets of this machine's address are the defaults for the header row, and
            // AuditSinglePatientEvent may replace them.
            Audit.NexIPAddress addr = Audit.GetIPAddress();

            // Every declared SQL name carries the suffix, so two transactions concatenated into
            // one batch need different suffixes or the DECLAREs collide. With suffix "2" the names
            // become @AuditID_2, @NewAuditRecordT_2 and @NewAuditDetailRecordT_2. The key is
            // opened first because both snapshot inserts call ENCRYPTBYKEY. The detail table
            // variable is declared once here and reused by every event that is appended later.
            sqlText = new StringBuilder("EXEC('OPEN SYMMETRIC KEY NX_KeyAudit DECRYPTION BY PASSWORD = ''AUDIT_KEY_PASSWORD'''); \r\n" +
                                        " DECLARE @NewAuditRecordT" + _idSuffix + " TABLE (NewID INT, RowTimeStamp VARBINARY(8)) \r\n" +
                                        "DELETE FROM @NewAuditRecordT" + _idSuffix + " \r\n" +
                                        " DECLARE @AuditID" + _idSuffix + " int \r\n" +
                                        "INSERT INTO AuditT (ChangedDate, ChangedByUsername, ChangedAtLocationName, IPOctet1, IPOctet2, IPOctet3, IPOctet4) \r\n" +
                                        " OUTPUT INSERTED.ID, INSERTED.RowTimeStamp INTO @NewAuditRecordT" + _idSuffix + " (NewID, RowTimeStamp) \r\n" +
                                        "VALUES (GetDate(), @Username" + _idSuffix + ", @LocationName" + _idSuffix +
                                        ", @IPOctet1" + _idSuffix + ", @IPOctet2" + _idSuffix + ", @IPOctet3" + _idSuffix +
                                        ", @IPOctet4" + _idSuffix + ") \r\n" +
                                        "SET @AuditID" + _idSuffix + " = Convert(int, SCOPE_IDENTITY()) \r\n" +
                                        "-- Snapshot the record \r\n" +
                                        "INSERT INTO SnapshotT(RowHash, RowCheck, ID) \r\n" +
                                        "SELECT  ENCRYPTBYKEY(KEY_GUID('NX_KeyAudit'), CONVERT(VARCHAR(128), RowTimeStamp)) AS RowHash, \r\n" +
                                        "        ENCRYPTBYKEY(KEY_GUID('NX_KeyAudit'), CONVERT(NVARCHAR(50), NewID)) AS RowCheck, \r\n" +
                                        "        NEWID() AS ID \r\n" +
                                        "FROM    @NewAuditRecordT" + _idSuffix + " \r\n" +
                                        "DECLARE @NewAuditDetailRecordT" + _idSuffix + " TABLE (NewDetailID INT, RowTimeStamp VARBINARY(8)) \r\n" );

            // Parameter names get the same suffix as the SQL text, so the two must always be built
            // from the same _idSuffix.
            sqlParams.Add(new SqlParameter("@Username" + _idSuffix, username));
            sqlParams.Add(new SqlParameter("@LocationName" + _idSuffix, locationName));
            sqlParams.Add(new SqlParameter("@IPOctet1" + _idSuffix, addr.Octet1));
            sqlParams.Add(new SqlParameter("@IPOctet2" + _idSuffix, addr.Octet2));
            sqlParams.Add(new SqlParameter("@IPOctet3" + _idSuffix, addr.Octet3));
            sqlParams.Add(new SqlParameter("@IPOctet4" + _idSuffix, addr.Octet4));
        }


        //Old-style way.
        public void AddEvent(int patientID, string personName, Audit.EventItems item, int recordID, string oldValue, string newValue, Audit.EventPriorities priority, Audit.EventTypes type)
        {
            // Commit(conn) runs nothing until this flag is set, so a header with no details is
            // never executed on its own.
            atLeastOneEvent = true;

            // Values are written into the SQL text rather than passed as parameters, so single
            // quotes are doubled; personName, oldValue and newValue must not be null, or Replace
            // throws. The detail table is emptied first so that the snapshot covers only the row
            // inserted by this event. A patientID of -1 or -25 is stored as NULL.
            sqlText.AppendFormat
                (
                    "DELETE FROM @NewAuditDetailRecordT" + _idSuffix + " \r\n" +
                    "INSERT INTO AuditDetailsT (AuditID, PersonName, ItemID, RecordID, OldValue, NewValue, Priority, Type, InternalPatientID) \r\n" +
                    " OUTPUT INSERTED.ID, INSERTED.RowTimeStamp INTO @NewAuditDetailRecordT" + _idSuffix + " (NewDetailID, RowTimeStamp) \r\n" + //INSERT ALL THE ROWS TO SNAPSHOT
                    "VALUES (@AuditID" + _idSuffix + ", '{0}', {1}, {2}, '{3}', '{4}', {5}, {6}, {7}) \r\n" +
                    // Prevent changes to snapshots
                    "--Snapshot the detail \r\n" +
                    "INSERT INTO SnapshotDetailT(RowHash, RowCheck, ID) \r\n" +
                    "SELECT  ENCRYPTBYKEY(KEY_GUID('NX_KeyAudit'), CONVERT(VARCHAR(128), RowTimeStamp)) AS RowHash, \r\n" +
                    "        ENCRYPTBYKEY(KEY_GUID('NX_KeyAudit'), CONVERT(NVARCHAR(50), NewDetailID)) AS RowCheck, \r\n" + 
                    "        NEWID() AS ID \r\n" +
                    "FROM    @NewAuditDetailRecordT" + _idSuffix + " \r\n" +
                    "",
                    personName.Replace("'", "''"), // Duplicate 'to avoid an embedded quote
                    (int)item,
                    recordID,
                    oldValue.Replace("'", "''"),
                    newValue.Replace("'", "''"),
                    (int)priority,
                    (int)type,
                    (patientID == -1 || patientID == -25) ? "NULL" : patientID.ToString()
                );
        }


        // New way: Allow us to pass SQL variable names in instead of values, so after, say, a stored proc, we don't have to do a query
        //      just to capture old/new values and/or patient ID or record ID.
        public void AddEventSql(string patientIDVariable, string personNameVariable, Audit.EventItems item, string recordIDValue, string oldValueVariable, string newValueVariable, Audit.EventPriorities priority, Audit.EventTypes type, bool areValuesLiteral)
        {
            // The flag is set even when the IF below later skips the insert at run time.
            atLeastOneEvent = true;

            // When literal, each value is escaped and quoted; O'Brien becomes 'O''Brien'.
            // Otherwise the text is inserted as is, as a SQL variable name or expression.
            if (areValuesLiteral)
            {
                oldValueVariable = oldValueVariable.Replace("'", "''");
                oldValueVariable = "'" + oldValueVariable + "'";

                newValueVariable = newValueVariable.Replace("'", "''");
                newValueVariable = "'" + newValueVariable + "'";
            }

            // I believe not null checks are required because if you pass null string into a stored proc's SqlParameter it is automatically converted to DBNull
            // So without the "IS NOT NULL" checks you get an invalid cast exception.
            sqlText.AppendFormat
                (
                    "IF {0} IS NOT NULL AND {1} IS NOT NULL BEGIN ",
                    oldValueVariable,
                    newValueVariable
                );


            // personNameVariable and recordIDValue are always inserted as is, so the caller must
            // supply valid SQL for them. The patient ID is compared as text, so only exactly "-1"
            // or "-25" becomes NULL.
            sqlText.AppendFormat
                (
                    "DELETE FROM @NewAuditDetailRecordT" + _idSuffix + " \r\n" +
                    "INSERT INTO AuditDetailsT (AuditID, PersonName, ItemID, RecordID, OldValue, NewValue, Priority, Type, InternalPatientID) " +
                    " OUTPUT INSERTED.ID, INSERTED.RowTimeStamp INTO @NewAuditDetailRecordT" + _idSuffix + "(NewDetailID, RowTimeStamp) \r\n" + //INSERT ALL THE ROWS TO SNAPSHOT
                    "VALUES (@AuditID" + _idSuffix + ", {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}) " +
                    // Prevent changes to snapshots
                    "--Snapshot the detail \r\n" +
                    "INSERT INTO SnapshotDetailT(RowHash, RowCheck, ID) \r\n" +
                    "SELECT  ENCRYPTBYKEY(KEY_GUID('NX_KeyAudit'), CONVERT(VARCHAR(128), RowTimeStamp)) AS RowHash, \r\n" +
                    "        ENCRYPTBYKEY(KEY_GUID('NX_KeyAudit'), CONVERT(NVARCHAR(50), NewDetailID)) AS RowCheck, \r\n" +
                    "        NEWID() AS ID \r\n" +
                    "FROM    @NewAuditDetailRecordT" + _idSuffix + " \r\n" +
                    "",
                    personNameVariable,
                    (int)item,
                    recordIDValue,
                    oldValueVariable,
                    newValueVariable,
                    (int)priority,
                    (int)type,
                    (patientIDVariable == "-1" || patientIDVariable == "-25") ? "NULL" : patientIDVariable
                );

            // This closes the IF opened above, so the detail row and its snapshot are skipped
            // together when either value is NULL.
            sqlText.Append("END " +
                           "\r\n");
        }

        /// <summary>
        /// Executes all the staged audit events.  Constructor should 
        /// be called before any AddEvent's
        /// </summary>
        public void Commit(Connection conn)
        {
            Commit(conn, null);
        }

        public void Commit(Connection conn, SqlTransaction trans)
        {
            // The header alone is never executed; at least one event must have been added, and
            // text must still be buffered.
            if (atLeastOneEvent && sqlText != null && sqlText.Length > 0)
            {
                conn.ExecuteSql(trans, sqlText.ToString(), sqlParams.ToArray());
            }
        }

        /// <summary>
        /// This appends the text and parameters to the caller's batch regardless of whether any
        /// event was added. It then empties both buffers, so a later Commit on this object adds or
        /// runs nothing.
        /// </summary>
        public void Commit(ref string sqlTran, ref LinkedList<SqlParameter> paramList)
        {
            sqlTran += sqlText;
            foreach (SqlParameter p in sqlParams)
            {
                paramList.AddLast(p);
            }

            sqlText.Length = 0;
            sqlParams.Clear();
        }

        /// <summary>
        /// Same as the string overload, but it appends to the caller's StringBuilder.
        /// </summary>
        public void Commit(ref StringBuilder sbSqlTran, ref LinkedList<SqlParameter> paramList)
        {
            sbSqlTran.Append(sqlText);
            foreach (SqlParameter p in sqlParams)
            {
                paramList.AddLast(p);
            }

            sqlText.Length = 0;
            sqlParams.Clear();
        }
    }
}
