/*
 * Finds the existing patient row that corresponds to an incoming source patient, or creates a new
 * one. Match tries a fixed sequence of progressively looser queries through
 * GetPatIDsForWhereClause, and the first query that yields exactly one row wins. The custom field
 * given to the constructor enables a first lookup by an external chart number stored in
 * CustomFieldDataT. CreateGarmetorPatient does not use that state.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace GarmeTor.DCS
{
    /// <summary>
    /// Given a source patient, search for matching Garmetor patient
    /// </summary>
    public class PatientMatcher
    {
        public Nullable<CustomField> CustomFieldWithThirdPartyChartNumber;

        public PatientMatcher(CustomField customFieldWithChartNumber)
        {
            this.CustomFieldWithThirdPartyChartNumber = customFieldWithChartNumber;
        }

        /// <summary>
        /// Runs one SELECT with the caller's where clause spliced in after WHERE, and returns every
        /// matching row in reader order, or an empty list. The clause may refer only to the aliases
        /// P and Pat and to the parameters bound here.
        /// </summary>
        protected List<NxPatient> GetPatIDsForWhereClause(GarmeTor.Data.Connection conn, Patient sourcePatient, string whereClause)
        {
            List<NxPatient> nxPatients = new List<NxPatient>();
            var parameters =
                new List<SqlParameter>()
                {
                    new SqlParameter("@first", (object)sourcePatient.First ?? DBNull.Value),
                    new SqlParameter("@last", (object)sourcePatient.Last ?? DBNull.Value),
                    GarmeTor.Data.SqlUtils.GetNullableSqlParameter("@birthDate", sourcePatient.BirthDate)
                };
            // @chartNumber and @customFieldID are bound only when these conditions hold, so a
            // where clause naming them must be passed only under the same conditions, as Match
            // does.
            if (!string.IsNullOrEmpty(sourcePatient.ChartNumber))
            {
                parameters.Add(new SqlParameter("@chartNumber", sourcePatient.ChartNumber));
            }
            if (CustomFieldWithThirdPartyChartNumber != null)
            {
                parameters.Add(new SqlParameter("@customFieldID", (int)CustomFieldWithThirdPartyChartNumber));
            }

            using (var reader = conn.CreateRecordset(@"SELECT P.ID, P.First, P.Middle, P.Last, P.BirthDate, Pat.UserDefinedID 
FROM PersonT P 
INNER JOIN PatientsT Pat ON P.ID = Pat.PersonID 
WHERE " + whereClause + @"
",
                parameters.ToArray()))
            {
                while (reader.Read())
                {
                    var patient = new NxPatient(reader);
                    nxPatients.Add(patient);
                }
            }
            return nxPatients;
        }

        /// <summary>
        /// Returns the patient from the first tier that finds exactly one row, or null. Later tiers
        /// drop conditions from the name-and-birth-date tier, so two rows there mean at least two
        /// in every later tier and a null result. Zero rows there, for example from a different
        /// first name, still let the last-name-and-birth-date tier return one.
        /// </summary>
        public NxPatient Match(GarmeTor.Data.Connection conn, Patient sourcePatient)
        {
            List<NxPatient> patIDs = null;
            if (CustomFieldWithThirdPartyChartNumber != null && !string.IsNullOrEmpty(sourcePatient.ChartNumber))
            {
                patIDs = GetPatIDsForWhereClause(conn, sourcePatient, "P.ID IN (SELECT CD.PersonID FROM CustomFieldDataT CD WHERE CD.FieldID = @customFieldID AND TextParam = @chartNumber)");
                if (patIDs.Count == 1)
                {
                    return patIDs[0];
                }

                // A duplicated chart number is an error rather than a reason to fall back to name
                // matching; later tiers never throw.
                if (patIDs.Count > 1)
                {
                    throw new Exception(string.Format("Found more than one patient matching chart number: {0}", sourcePatient.ChartNumber));
                }
            }

            if (sourcePatient.BirthDate != null)
            {
                patIDs = GetPatIDsForWhereClause(conn, sourcePatient, "P.BirthDate = @birthDate AND P.First = @first AND P.Last = @Last");
                if (patIDs.Count == 1)
                {
                    return patIDs[0];
                }
            }

            if (sourcePatient.BirthDate != null && !string.IsNullOrEmpty(sourcePatient.Last))
            {
                patIDs = GetPatIDsForWhereClause(conn, sourcePatient, "P.Last = @Last AND P.BirthDate = @birthDate");
                if (patIDs.Count == 1)
                {
                    return patIDs[0];
                }
            }

            if (!string.IsNullOrEmpty(sourcePatient.First) && !string.IsNullOrEmpty(sourcePatient.Last))
            {
                patIDs = GetPatIDsForWhereClause(conn, sourcePatient, "P.First = @first AND P.Last = @Last");
                if (patIDs.Count == 1)
                {
                    return patIDs[0];
                }
            }

            // No unambiguous match was found
            return null;
        }

        /// <summary>
        /// Inserts a PersonT row and its PatientsT row in one transaction, then reads the new row
        /// back. Both keys are the current maximum plus one, read under UPDLOCK and HOLDLOCK: on
        /// empty tables both become 1, and with a highest PersonT.ID of 41 the person gets 42.
        /// XACT_ABORT ON rolls everything back if either insert fails. A null Middle is stored as
        /// an empty string.
        /// </summary>
        public static NxPatient CreateGarmetorPatient(GarmeTor.Data.Connection conn, Patient pat)
        {
            using (var reader = conn.CreateRecordset(@"
SET XACT_ABORT ON
BEGIN TRAN
SET NOCOUNT ON

DECLARE @personID INT, @userDefinedID INT
SET @personID = (SELECT ISNULL(MAX(ID), 0) + 1 FROM PersonT WITH(UPDLOCK, HOLDLOCK))
SET @userDefinedID = (SELECT ISNULL(MAX(UserDefinedID), 0) + 1 FROM PatientsT WITH(UPDLOCK, HOLDLOCK))

INSERT INTO PersonT (ID, First, Middle, Last, BirthDate)
VALUES (@personID, @first, @middle, @last, @birthDate)

INSERT INTO PatientsT (PersonID, UserDefinedID)
VALUES (@personID, @userDefinedID)

COMMIT TRAN

SET NOCOUNT OFF
SELECT @personID AS ID, P.First, P.Middle, P.Last, Pat.UserDefinedID, P.BirthDate
FROM PersonT P
INNER JOIN PatientsT Pat ON P.ID = Pat.PersonID
WHERE P.ID = @personID
"
, new SqlParameter("@first", pat.First)
, new SqlParameter("@middle", pat.Middle ?? "")
, new SqlParameter("@last", pat.Last)
, GarmeTor.Data.SqlUtils.GetNullableSqlParameter("@birthDate", pat.BirthDate)
)) {
                // The closing SELECT is the only result set, so exactly one row is expected.
                if (reader.Read())
                {
                    return new NxPatient(reader);
                }
                else
                {
                    throw new Exception("Failed to create new patient");
                }
            }
        }
    }
}
