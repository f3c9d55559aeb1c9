/*
 * Checks two text-only helpers that need no database: the folder naming and path building in
 * PatientHistory, and the T-SQL batch that AuditTransaction writes when committed into a caller's
 * string or StringBuilder together with a parameter list.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GarmeTor.Tests
{
    public class PatientHistoryFolderTests
    {
        [Fact]
        public void NamesAndMakesThePatientDocumentFolder()
        {
            // '/' and ':' become '_', and the parts are ordered Last-First-ID.
            Assert.Equal("Sm_ith-Jo_hn-42", PatientHistory.GetPatientDocumentFolderName("Jo/hn", "Sm:ith", 42));
            using (var shared = new TempFolder())
            {
                // The same folder layout is built from names instead of a database lookup. False
                // leaves the disk alone, and true creates the folder.
                string path = PatientHistory.GetPatientDocumentPath(shared.Path, "John", "Smith", 42, false);
                Assert.Equal(Path.Combine(shared.Path, "Documents", "Smith-John-42"), path);
                Assert.False(Directory.Exists(path));
                Assert.Equal(path, PatientHistory.GetPatientDocumentPath(shared.Path, "John", "Smith", 42, true));
                Assert.True(Directory.Exists(path));
            }
        }
    }

    public class AuditTransactionTextTests
    {
        [Fact]
        public void StagesEventsAndHandsTheSqlOn()
        {
            // The suffix 7 ends up on every declared variable and every parameter name, as the
            // checks below show.
            var audit = new AuditTransaction("admin", "Main Office", "7");
            audit.AddEvent(5, "O'Brien, Pat", (Audit.EventItems)3, 9, "old", "n'ew", (Audit.EventPriorities)1, (Audit.EventTypes)2);
            // The negative patient ID -25 is written as a NULL patient, like the '-1' text below.
            audit.AddEvent(-25, "Nobody", (Audit.EventItems)4, 10, "", "x", (Audit.EventPriorities)1, (Audit.EventTypes)2);
            audit.AddEventSql("@PatientID", "@Name", (Audit.EventItems)6, "@RecordID", "@Old", "@New", (Audit.EventPriorities)2, (Audit.EventTypes)1, false);
            audit.AddEventSql("-1", "'Literal'", (Audit.EventItems)6, "11", "it's", "now", (Audit.EventPriorities)2, (Audit.EventTypes)1, true);

            string sql = "-- before\r\n";
            var parameters = new LinkedList<SqlParameter>();
            // The string overload appends after the existing text, starting with the OPEN
            // SYMMETRIC KEY statement. It adds six parameters: the user, the location and four IP
            // octets.
            audit.Commit(ref sql, ref parameters);

            Assert.StartsWith("-- before\r\nEXEC('OPEN SYMMETRIC KEY NX_KeyAudit", sql);
            Assert.Contains("DECLARE @NewAuditRecordT_7 TABLE (NewID INT, RowTimeStamp VARBINARY(8))", sql);
            // AddEvent values and the literal text given to AddEventSql have their quotes doubled
            // for T-SQL. Each AddEventSql event is wrapped in an IF that needs both old and new
            // values to be non-NULL.
            Assert.Contains("VALUES (@AuditID_7, 'O''Brien, Pat', 3, 9, 'old', 'n''ew', 1, 2, 5)", sql);
            Assert.Contains("VALUES (@AuditID_7, 'Nobody', 4, 10, '', 'x', 1, 2, NULL)", sql);
            Assert.Contains("IF @Old IS NOT NULL AND @New IS NOT NULL BEGIN ", sql);
            Assert.Contains("VALUES (@AuditID_7, @Name, 6, @RecordID, @Old, @New, 2, 1, @PatientID)", sql);
            Assert.Contains("IF 'it''s' IS NOT NULL AND 'now' IS NOT NULL BEGIN ", sql);
            Assert.Contains("VALUES (@AuditID_7, 'Literal', 6, 11, 'it''s', 'now', 2, 1, NULL)", sql);
            Assert.Equal(new[] { "@Username_7", "@LocationName_7", "@IPOctet1_7", "@IPOctet2_7", "@IPOctet3_7", "@IPOctet4_7" }, parameters.Select(p => p.ParameterName));
            Assert.Equal("admin", parameters.First.Value.Value);

            var sb = new StringBuilder();
            // The events are not written twice: a second Commit leaves the builder empty and the
            // parameter count at six.
            audit.Commit(ref sb, ref parameters);
            Assert.Equal(0, sb.Length);
            Assert.Equal(6, parameters.Count);

            // With a null suffix the names come out bare, and the DECLARE is written even though
            // there are no events.
            var plain = new AuditTransaction("u", "l", null);
            var sb2 = new StringBuilder();
            var parameters2 = new LinkedList<SqlParameter>();
            plain.Commit(ref sb2, ref parameters2);
            Assert.Contains("DECLARE @AuditID int", sb2.ToString());
            Assert.Contains("@Username", parameters2.Select(p => p.ParameterName));
        }
    }
}
