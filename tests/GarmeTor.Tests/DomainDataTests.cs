/*
 * Runs the domain helpers built on Connection against fresh databases from SqlStandIn. The tests
 * cover reading the database version from UpgradeT, creating and matching patients, writing audit
 * events with their snapshots, finding patient document folders, and queueing error mail. Most
 * tests open a database with OpenNewDatabase() and read the written rows back with CreateRecordset
 * or GetScalar. OpenNewDatabase(false) is used where a table or the audit key has to be absent.
 * The licence-server tests expect the same refusal for an empty settings name as the connection
 * tests, and one of them shows a folder move that the refusal does not undo.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using GarmeTor.Data;
using GarmeTor.DCS;
using Xunit;

namespace GarmeTor.Tests
{
    [Collection("registry")]
    public class DomainDataTests : IClassFixture<SqlStandIn>
    {
        readonly SqlStandIn sql;
        public DomainDataTests(SqlStandIn sql) { this.sql = sql; }

        [Fact]
        public void DatabaseVersionIsTheHighestVersionRow()
        {
            using (var connection = sql.OpenNewDatabase(false))
            {
                Assert.Equal(new Version(0, 0, 0, 0), connection.GetDatabaseVersion());
                connection.ExecuteSql("CREATE TABLE UpgradeT (Name NVARCHAR(255) NOT NULL)");
                Assert.Equal(new Version(0, 0, 0, 0), connection.GetDatabaseVersion());
                connection.ExecuteSql("INSERT INTO UpgradeT (Name) VALUES ('Version - 1.2.9.5'), ('Version - 1.2.10.0'), ('Version - not.a.version'), ('Backup 9.9.9.9')");
                Assert.Equal(new Version(1, 2, 10, 0), connection.GetDatabaseVersion());
            }
        }

        /// <summary>
        /// A CustomField made from 7, the FieldID the chart numbers are stored under in the rows
        /// below. Rows under field 8 must not count.
        /// </summary>
        static readonly CustomField ChartNumberField = (CustomField)7;

        [Fact]
        public void CreatesPatientsAndMatchesThemBack()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                // In a fresh database the first two patients get ID and UserDefinedID 1 and 2, and
                // a missing birth date stays null.
                NxPatient ann = PatientMatcher.CreateGarmetorPatient(connection, new Patient { First = "Ann", Middle = "B", Last = "Lee", BirthDate = new DateTime(1980, 5, 6) });
                NxPatient bob = PatientMatcher.CreateGarmetorPatient(connection, new Patient { First = "Bob", Middle = "", Last = "Lee" });
                Assert.Equal(new[] { 1, 2 }, new[] { ann.ID, bob.ID });
                Assert.Equal(new[] { 1, 2 }, new[] { ann.UserDefinedID, bob.UserDefinedID });
                Assert.Equal(new DateTime(1980, 5, 6), ann.BirthDate);
                Assert.Null(bob.BirthDate);
                // ToString joins First, Middle and Last with single spaces, so an empty middle
                // name leaves two spaces. It then adds the ID, the chart number and a short-date
                // DOB, each empty when absent.
                Assert.Equal("Bob  Lee; ID: 2, ChartNum: , DOB: ", bob.ToString());
                Assert.Equal("Ann B Lee; ID: X1, ChartNum: C9, DOB: " + new DateTime(1980, 5, 6).ToShortDateString(),
                    new Patient { First = "Ann", Middle = "B", Last = "Lee", ID = "X1", ChartNumber = "C9", BirthDate = new DateTime(1980, 5, 6) }.ToString());

                var matcher = new PatientMatcher(ChartNumberField);
                // CH-2 is stored for person 2 under field 7 and for person 1 under field 8, so for
                // this matcher only person 2 has it.
                connection.ExecuteSql("INSERT INTO CustomFieldDataT (PersonID, FieldID, TextParam) VALUES (2, 7, 'CH-2'), (1, 8, 'CH-2')");
                // A chart-number match wins even though the names differ.
                Assert.Equal(2, matcher.Match(connection, new Patient { ChartNumber = "CH-2", First = "Someone", Last = "Else" }).ID);
                // Without a chart number, the name and birth date decide. An exact match, a
                // different first name, and no first name all find Ann through last name and DOB.
                // Bob, who has no DOB, is found by first and last name, and Cy finds nobody.
                Assert.Equal(1, matcher.Match(connection, new Patient { First = "Ann", Last = "Lee", BirthDate = new DateTime(1980, 5, 6) }).ID);
                Assert.Equal(1, matcher.Match(connection, new Patient { First = "Anne", Last = "Lee", BirthDate = new DateTime(1980, 5, 6) }).ID);
                Assert.Equal(1, matcher.Match(connection, new Patient { Last = "Lee", BirthDate = new DateTime(1980, 5, 6) }).ID);
                Assert.Equal(2, matcher.Match(connection, new Patient { First = "Bob", Last = "Lee" }).ID);
                Assert.Null(matcher.Match(connection, new Patient { First = "Cy", Last = "Lee" }));

                // A second Ann Lee born the same day, created without a middle name, leaves no unambiguous match.
                Assert.Equal("", PatientMatcher.CreateGarmetorPatient(connection, new Patient { First = "Ann", Last = "Lee", BirthDate = new DateTime(1980, 5, 6) }).Middle);
                Assert.Null(matcher.Match(connection, new Patient { First = "Ann", Last = "Lee", BirthDate = new DateTime(1980, 5, 6) }));

                // CH-2 is now on two people under field 7, and a duplicate chart number throws
                // instead of returning null.
                connection.ExecuteSql("INSERT INTO CustomFieldDataT (PersonID, FieldID, TextParam) VALUES (1, 7, 'CH-2')");
                Assert.Equal("Found more than one patient matching chart number: CH-2",
                    Assert.Throws<Exception>(() => matcher.Match(connection, new Patient { ChartNumber = "CH-2" })).Message);
            }
        }

        [Fact]
        public void CommitsAuditEventsWithTheirSnapshots()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                // The static helper writes one event. The quoted name and values come back
                // unchanged, and patient 5 is stored as InternalPatientID.
                AuditTransaction.AuditSinglePatientEvent(connection, "admin", "Main Office", null, 5, "O'Brien, Pat", (Audit.EventItems)3, 9, "old", "n'ew", (Audit.EventPriorities)1, (Audit.EventTypes)2);

                // The third argument becomes a suffix on the batch's variable names. The literal
                // form takes SQL text, and patient '-1' reads back as a NULL InternalPatientID.
                var literal = new AuditTransaction("nurse", "Annex", "2");
                literal.AddEventSql("-1", "'Literal'", (Audit.EventItems)6, "11", "it's", "now", (Audit.EventPriorities)2, (Audit.EventTypes)1, true);
                using (SqlTransaction transaction = connection.SqlConnection.BeginTransaction())
                {
                    // This Commit runs inside the caller's transaction, and its rows are read only
                    // after that transaction commits.
                    literal.Commit(connection, transaction);
                    transaction.Commit();
                }

                // These events refer to T-SQL variables. Commit only appends to the batch and the
                // parameter list, and the caller runs them after its own DECLARE line.
                var staged = new AuditTransaction("doctor", "Lab");
                staged.AddEventSql("@PatientID", "@Name", (Audit.EventItems)4, "@RecordID", "@Old", "@New", (Audit.EventPriorities)1, (Audit.EventTypes)1, false);
                // @Missing is declared without a value, so the guard on old and new values skips
                // this second event, and only one doctor row appears below.
                staged.AddEventSql("@PatientID", "@Name", (Audit.EventItems)4, "@RecordID", "@Old", "@Missing", (Audit.EventPriorities)1, (Audit.EventTypes)1, false);
                var batch = new StringBuilder("DECLARE @PatientID INT = 5, @RecordID INT = 12, @Name NVARCHAR(50) = 'Pat', @Old NVARCHAR(50) = 'a', @New NVARCHAR(50) = 'b', @Missing NVARCHAR(50)\r\n");
                var parameters = new LinkedList<SqlParameter>();
                staged.Commit(ref batch, ref parameters);
                connection.ExecuteSql(batch.ToString(), parameters.ToArray());

                // A transaction with no events writes no audit row, which is why only three rows
                // appear below.
                new AuditTransaction("nobody", "Nowhere").Commit(connection);

                using (DataReader audits = connection.CreateRecordset("SELECT A.ID, A.ChangedByUsername, A.ChangedAtLocationName, A.ChangedDate, D.PersonName, D.ItemID, D.RecordID, D.OldValue, D.NewValue, D.InternalPatientID FROM AuditT A LEFT JOIN AuditDetailsT D ON D.AuditID = A.ID ORDER BY A.ID"))
                {
                    var rows = new List<string>();
                    while (audits.Read())
                    {
                        // ChangedDate must be recent: within five minutes of now.
                        Assert.True((DateTime.Now - audits.Get<DateTime>("ChangedDate")).TotalMinutes < 5);
                        rows.Add(string.Join("|", audits.Get<int>("ID"), audits.Get<string>("ChangedByUsername"), audits.Get<string>("ChangedAtLocationName"), audits.Get<string>("PersonName"),
                            audits.Get<int>("ItemID"), audits.Get<int>("RecordID"), audits.Get<string>("OldValue"), audits.Get<string>("NewValue"), audits.GetNullable<int>("InternalPatientID")));
                    }
                    // One AuditT row per transaction that had an event, joined to its details. IDs
                    // 1 to 3 follow the order of the commits.
                    Assert.Equal(new[] { "1|admin|Main Office|O'Brien, Pat|3|9|old|n'ew|5", "2|nurse|Annex|Literal|6|11|it's|now|", "3|doctor|Lab|Pat|4|12|a|b|5" }, rows);
                }
                // The three audit events give three rows in each snapshot table, with their hash
                // and check columns filled.
                Assert.Equal(3, connection.GetScalar<int>("SELECT COUNT(*) FROM SnapshotT WHERE RowHash IS NOT NULL AND RowCheck IS NOT NULL"));
                Assert.Equal(3, connection.GetScalar<int>("SELECT COUNT(*) FROM SnapshotDetailT WHERE LEN(RowCheck) > 32"));
            }
            // Without the schema's symmetric key there is nothing to open, and no audit is written.
            using (var connection = sql.OpenNewDatabase(false))
                Assert.Contains("Cannot find the symmetric key 'NX_KeyAudit'", Assert.ThrowsAny<Exception>(() =>
                    AuditTransaction.AuditSinglePatientEvent(connection, "admin", "Main Office", null, 5, "Pat", (Audit.EventItems)3, 9, "old", "new", (Audit.EventPriorities)1, (Audit.EventTypes)2)).Message);
        }

        [Fact]
        public void FindsThePatientDocumentPathInTheDatabase()
        {
            using (var connection = sql.OpenNewDatabase())
            using (var shared = new TempFolder())
            {
                connection.ExecuteSql("INSERT INTO PersonT (ID, First, Last) VALUES (4, 'Ann', 'Lee'); INSERT INTO PatientsT (PersonID, UserDefinedID) VALUES (4, 40)");
                string expected = Path.Combine(shared.Path, "Documents", "Lee-Ann-40");
                // The folder is Last-First-UserDefinedID under Documents in the shared path, and
                // the bool argument decides whether it is created. An unknown person ID or
                // user-defined ID gives null even when creation is asked for.
                Assert.Equal(expected, PatientHistory.GetPatientDocumentPath(shared.Path, connection, 4, false));
                Assert.False(Directory.Exists(expected));
                Assert.Equal(expected, PatientHistory.GetPatientDocumentPathByUserDefinedID(shared.Path, connection, 40, true));
                Assert.True(Directory.Exists(expected));
                Assert.Null(PatientHistory.GetPatientDocumentPath(shared.Path, connection, 5, true));
                Assert.Null(PatientHistory.GetPatientDocumentPathByUserDefinedID(shared.Path, connection, 41, true));
            }
        }

        [Fact]
        public void HistoryFolderMovesStopAtTheLicenceServersRefusal()
        {
            Assert.NotNull(PacketServers.License);
            const string refusal = "The licence server refuses the database credentials for 'localhost,14330'.";
            // Both calls need a connection from the empty settings name, so both end at the
            // refusal.
            Assert.Equal(refusal, Assert.Throws<Exception>(() => PatientHistory.GetPatientDocumentName("", 4, 40, "Ann", "Lee", "pdf")).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => PatientHistory.EnsureCorrectHistoryFolder("", PatientHistory.ChangedPatientInfo.First, "Anne", null, 4)).Message);

            using (var shared = new TempFolder())
            {
                string old = Path.Combine(shared.Path, "Documents", "Lee-Ann-40"), renamed = Path.Combine(shared.Path, "Documents", "Lee-Anne-40");
                // When the old folder or its parent does not exist there is nothing to move, and
                // the call reports success.
                Assert.True(PatientHistory.MoveRenamedPatientHistoryFolder("", Path.Combine(shared.Path, "NoParent", "Lee-Ann-40"), renamed, 4, "Lee-Ann-40", "Lee-Anne-40"));
                Assert.True(PatientHistory.MoveRenamedPatientHistoryFolder("", old, renamed, 4, "Lee-Ann-40", "Lee-Anne-40"));

                Directory.CreateDirectory(old);
                File.WriteAllText(Path.Combine(old, "scan.pdf"), "x");
                // The folder moves, then the database update cannot open its connection.
                Assert.False(PatientHistory.MoveRenamedPatientHistoryFolder("", old, renamed, 4, "Lee-Ann-40", "Lee-Anne-40"));
                // The file is in the renamed folder, so the failed database update did not undo
                // the move.
                Assert.True(File.Exists(Path.Combine(renamed, "scan.pdf")));
            }
        }

        [Fact]
        public void QueuesTheErrorMailInTheDatabase()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                string queue = connection.SqlConnection.ConnectionString;
                // Given a queue connection string, the mail is written to EAEmailT and not sent.
                // The 5000-character message goes into the body in full, and the format string is
                // filled with its argument.
                ErrorHandler.EmailErrorToGarmeTor("app@example.test", "dev@example.test", "Scheduler", "bob", "127.0.0.1", 1, false, null, sql.ConnectionString(connection.SqlConnection.Database),
                    new InvalidOperationException(new string('z', 5000)), "While saving {0}", "appointment 12");

                using (DataReader mail = connection.CreateRecordset("SELECT EmailTo, JobID, EmailSendTries, Subject, Body FROM EAEmailT"))
                {
                    Assert.True(mail.Read());
                    Assert.Equal("dev@example.test", mail.Get<string>("EmailTo"));
                    // A queued mail has no job and zero send tries. Its body has no queue-failure
                    // note, because the insert worked.
                    Assert.True(mail.IsDBNull("JobID"));
                    Assert.Equal(0, mail.Get<int>("EmailSendTries"));
                    Assert.StartsWith("Scheduler Exception Report (bob) ", mail.Get<string>("Subject"));
                    string body = mail.Get<string>("Body");
                    Assert.True(body.Length > 5000);
                    Assert.Contains("While saving appointment 12", body);
                    Assert.DoesNotContain("Reason for Email Queue Failure", body);
                    Assert.False(mail.Read());
                }
            }
        }
    }
}
