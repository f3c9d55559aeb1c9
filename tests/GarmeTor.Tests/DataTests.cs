/*
 * Exercises the Connection and DataReader wrappers against the SQL Server that the SqlStandIn
 * fixture provides. The tests cover opening a connection, building connection strings from the
 * settings, running commands with parameters and transactions, reading recordsets and scalars,
 * bulk inserts, and filling text templates from a row. Each test gets either a named connection
 * string or an opened fresh database from the fixture, and disposes what it opens with using.
 * Tests that depend on the licence server expect its refusal message for the sa login. The class
 * is in the "registry" xUnit collection, so it does not run in parallel with other classes of that
 * collection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using GarmeTor.Data;
using Xunit;

namespace GarmeTor.Tests
{
    [Collection("registry")]
    public class ConnectionTests : IClassFixture<SqlStandIn>
    {
        /// <summary>
        /// xUnit supplies this once per class through IClassFixture, so every test in the class
        /// shares the same SqlStandIn instance and its server.
        /// </summary>
        readonly SqlStandIn sql;
        public ConnectionTests(SqlStandIn sql) { this.sql = sql; }

        /// <summary>
        /// GetEnum maps column values onto this enum: 2 becomes Green, while 9 has no member and
        /// makes GetEnum throw.
        /// </summary>
        enum Color { Red = 1, Green = 2 }

        [Fact]
        public async Task OpensFromAStringABuilderOrAConnection()
        {
            // The same connection string feeds all three constructors, so each form has to reach
            // the PracData_Open database.
            string connectionString = sql.ConnectionString("PracData_Open");
            using (var fromString = new Connection(connectionString))
            {
                fromString.Open();
                Assert.Equal(ConnectionState.Open, fromString.SqlConnection.State);
            }
            // The builder form is opened asynchronously, and a round trip through GetScalar shows
            // that the opened connection is usable.
            using (var fromBuilder = new Connection(new SqlConnectionStringBuilder(connectionString)))
            {
                await fromBuilder.OpenAsync();
                Assert.Equal(1, fromBuilder.GetScalar<int>("SELECT 1"));
            }
            // The Database check shows that the wrapped connection opened onto the catalog named
            // in the string.
            using (var fromConnection = new Connection(new SqlConnection(connectionString)))
            {
                fromConnection.Open();
                Assert.Equal("PracData_Open", fromConnection.SqlConnection.Database);
            }
        }

        [Fact]
        public void AFailedLoginAsksTheLicenceServerForThePasswordAndGetsItsRefusal()
        {
            // The test stops here if PacketServers.License is null, because the expected message
            // comes from the licence server.
            Assert.NotNull(PacketServers.License);
            // 'stale password' is wrong for sa, so the server refuses the login and Open asks the
            // licence server instead. Its refusal arrives as a plain Exception, not a
            // SqlException.
            using (var connection = new Connection(sql.ConnectionString("PracData", "stale password")))
            {
                var ex = Assert.Throws<Exception>(() => connection.Open());
                Assert.Equal("The licence server refuses the database credentials for 'localhost,14330'.", ex.Message);
            }
            // The server's log shows that the refused attempt reached it as user sa on database
            // PracData.
            Assert.Contains(sql.Server.Lines, l => l.StartsWith("login refused: user 'sa' database 'PracData'"));

            // Any other failure reaches the caller as it is.
            using (var unknownServer = new Connection("Server=127.0.0.1,1;Database=PracData;User ID=sa;Password=x;Connect Timeout=2"))
                Assert.Throws<SqlException>(() => unknownServer.Open());
        }

        [Fact]
        public void MakesConnectionStringsFromTheSettings()
        {
            Assert.NotNull(PacketServers.License);
            // A non-empty name gives an integrated-security string whose catalog is PracData_ plus
            // the name. The second argument is the connect timeout, and leaving it out gives 15,
            // as the check below shows.
            SqlConnectionStringBuilder integrated = Connection.MakeConnectionString("office2", 30);
            Assert.Equal("localhost,14330", integrated.DataSource);
            Assert.Equal("PracData_office2", integrated.InitialCatalog);
            Assert.True(integrated.IntegratedSecurity);
            Assert.Equal(30, integrated.ConnectTimeout);
            Assert.Equal(15, Connection.MakeConnectionString("office2").ConnectTimeout);

            // By IP with the sa password, which only the licence server gives, and it refuses.
            Assert.Equal("The licence server refuses the database credentials for 'localhost,14330'.",
                Assert.Throws<Exception>(() => Connection.MakeConnectionString("")).Message);
        }

        [Fact]
        public async Task ExecutesSqlWithParametersAndTransactions()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                // ExecuteSql returns the number of affected rows, so each single-row insert gives
                // 1.
                Assert.Equal(1, connection.ExecuteSql("INSERT INTO UpgradeT (Name) VALUES (@name)", new SqlParameter("@name", "Version - 1.0.0.0")));
                Assert.Equal(1, await connection.ExecuteSqlAsync("INSERT INTO UpgradeT (Name) VALUES (@name)", new SqlParameter("@name", "Version - 1.1.0.0")));
                // Both rows inserted so far match the unconditional update, so the result is 2.
                Assert.Equal(2, connection.ExecuteSql("UPDATE UpgradeT SET Name = Name + N' done'"));

                // Transactions are begun on the underlying SqlConnection and passed to the
                // ExecuteSql overload that takes one. The committed insert brings the table to
                // three rows.
                using (SqlTransaction committed = connection.SqlConnection.BeginTransaction())
                {
                    Assert.Equal(1, connection.ExecuteSql(committed, "INSERT INTO UpgradeT (Name) VALUES ('kept')"));
                    committed.Commit();
                }
                using (SqlTransaction rolledBack = connection.SqlConnection.BeginTransaction())
                {
                    // DELETE reports 3 inside the transaction, but the rollback restores the rows,
                    // so the count below is still 3.
                    Assert.Equal(3, connection.ExecuteSql(rolledBack, "DELETE FROM UpgradeT"));
                    rolledBack.Rollback();
                }
                Assert.Equal(3, connection.GetScalar<int>("SELECT COUNT(*) FROM UpgradeT"));
                Assert.Equal(3, connection.GetScalar<int>("SELECT COUNT(*) FROM UpgradeT WHERE Name LIKE @like", new SqlParameter("@like", "%e%")));

                // Server errors surface unchanged as SqlException. 208 is SQL Server's invalid
                // object name error.
                var error = Assert.Throws<SqlException>(() => connection.ExecuteSql("INSERT INTO NoSuchT (Name) VALUES ('x')"));
                Assert.Equal(208, error.Number);
            }
        }

        [Fact]
        public async Task CreatesRecordsetsOfSeveralRowsOrNone()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                // South has a NULL phone and Active 0, and the reads below depend on both.
                connection.ExecuteSql("INSERT INTO LocationsT (Name, Phone, Managed, Active) VALUES ('North', '555-0101', 1, 1), ('South', NULL, 1, 0)");
                using (DataReader reader = connection.CreateRecordset("SELECT Name, Phone, Active FROM LocationsT ORDER BY Name"))
                {
                    // ORDER BY Name puts North first, and South follows as the second and last
                    // row.
                    Assert.True(reader.Read());
                    Assert.Equal("North", reader.Get<string>("Name"));
                    Assert.True(reader.Get<bool>("Active"));
                    Assert.True(reader.Read());
                    // Get with a default returns that default for a NULL column, here null for
                    // South's phone.
                    Assert.Null(reader.Get<string>("Phone", null));
                    Assert.False(reader.Read());
                }
                // A query whose filter matches nothing still yields a reader, and its first Read
                // returns false.
                using (DataReader empty = await connection.CreateRecordsetAsync("SELECT Name FROM LocationsT WHERE Name = @name", new SqlParameter("@name", "West")))
                    Assert.False(empty.Read());
                // The bool argument between the SQL and the parameters selects another overload.
                // Only North has Active = 1, so exactly one row comes back.
                using (DataReader snapshot = connection.CreateRecordset("SELECT Name FROM LocationsT WHERE Active = @active", true, new SqlParameter("@active", true)))
                {
                    Assert.True(snapshot.Read());
                    // Get also accepts a column ordinal instead of a name.
                    Assert.Equal("North", snapshot.Get<string>(0));
                    Assert.False(snapshot.Read());
                }
            }
        }

        [Fact]
        public void GetScalarTakesExactlyOneValue()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                connection.ExecuteSql("INSERT INTO UpgradeT (Name) VALUES ('a'), ('b')");
                // MIN over 'a' and 'b' gives 'a'.
                Assert.Equal("a", connection.GetScalar<string>("SELECT MIN(Name) FROM UpgradeT"));
                // Without a default, a NULL value throws SqlNullValueException and an empty result
                // throws SqlNotFilledException. More than one row or more than one column throws a
                // plain Exception whose message names the problem.
                Assert.Throws<SqlNullValueException>(() => connection.GetScalar<string>("SELECT NULL"));
                Assert.Throws<SqlNotFilledException>(() => connection.GetScalar<string>("SELECT Name FROM UpgradeT WHERE Name = 'z'"));
                Assert.Contains("multi-record", Assert.Throws<Exception>(() => connection.GetScalar<string>("SELECT Name FROM UpgradeT")).Message);
                Assert.Contains("2 columns", Assert.Throws<Exception>(() => connection.GetScalar<string>("SELECT Name, Name FROM UpgradeT")).Message);
                // COUNT(*) comes back as int, and GetScalar<long> does not convert it, so the cast
                // fails.
                Assert.Throws<InvalidCastException>(() => connection.GetScalar<long>("SELECT COUNT(*) FROM UpgradeT"));

                // With a default, both NULL and an empty result give the default, but a result
                // with several rows still throws.
                Assert.Equal("none", connection.GetScalar("SELECT NULL", "none"));
                Assert.Equal("none", connection.GetScalar("SELECT Name FROM UpgradeT WHERE Name = 'z'", "none"));
                // The default -1 is ignored when a value exists, and the table holds 2 rows.
                Assert.Equal(2, connection.GetScalar("SELECT COUNT(*) FROM UpgradeT", -1));
                Assert.Throws<Exception>(() => connection.GetScalar("SELECT Name FROM UpgradeT", "none"));
            }
        }

        [Fact]
        public void BulkInsertsFromATableAndFromAReader()
        {
            using (var connection = sql.OpenNewDatabase())
            {
                // The DataTable's columns are named N and P, yet the rows end up in Name and
                // Phone, so the array of target column names decides where each source column
                // goes.
                var table = new DataTable();
                table.Columns.Add("N", typeof(string));
                table.Columns.Add("P", typeof(string));
                table.Rows.Add("Main Office", "555-0100");
                // The null phone is stored as NULL and is read back as '' through Get's default
                // below.
                table.Rows.Add("Annex", null);
                // Seen is nullable and left out of the first insert, so those two rows read back
                // with no date.
                connection.ExecuteSql("CREATE TABLE BulkT (Name NVARCHAR(255), Phone NVARCHAR(50), Seen DATETIME NULL)");
                connection.BulkInsertData(null, "BulkT", new[] { "Name", "Phone" }, table);

                var moved = new DataTable();
                moved.Columns.Add("Name", typeof(string));
                moved.Columns.Add("Phone", typeof(string));
                moved.Columns.Add("Seen", typeof(DateTime));
                moved.Rows.Add("Lab", "555-0102", new DateTime(2026, 1, 2, 3, 4, 5));
                // The second overload takes a data reader and an open transaction. The transaction
                // is committed before the rows are read back.
                using (SqlTransaction transaction = connection.SqlConnection.BeginTransaction())
                {
                    connection.BulkInsertData(transaction, "BulkT", new[] { "Name", "Phone", "Seen" }, moved.CreateDataReader());
                    transaction.Commit();
                }

                using (DataReader reader = connection.CreateRecordset("SELECT Name, Phone, Seen FROM BulkT ORDER BY Name"))
                {
                    // Reads exactly three rows in Name order. GetNullable gives null for a missing
                    // Seen, and string concatenation turns null into nothing, hence 'Annex||'.
                    var rows = Enumerable.Range(0, 3).Select(_ => { reader.Read(); return reader.Get<string>("Name") + "|" + reader.Get<string>("Phone", "") + "|" + reader.GetNullable<DateTime>("Seen"); }).ToArray();
                    Assert.Equal(new[] { "Annex||", "Lab|555-0102|" + new DateTime(2026, 1, 2, 3, 4, 5), "Main Office|555-0100|" }, rows);
                }
            }
        }

        [Fact]
        public void StaticFormsStopAtTheLicenceServersRefusal()
        {
            Assert.NotNull(PacketServers.License);
            // A procedure text with the AdHocSql mechanism, a name, a parameter declaration and a
            // body. The calls below are expected to end at the refusal.
            var proc = new SqlProcedureText(SqlProcedureText.CallMechanism.AdHocSql, "Count", "@min INT", null, "SELECT COUNT(*) FROM UpgradeT WHERE LEN(Name) > @min");
            const string refusal = "The licence server refuses the database credentials for 'localhost,14330'.";
            // Each static form takes a settings name first. The empty name asks the licence server
            // for the sa password, so every call fails with the same refusal before any SQL can
            // run.
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.ExecuteSql("", "DELETE FROM UpgradeT")).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.CreateRecordset("", "SELECT 1")).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.GetScalar<int>("", "SELECT 1")).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.GetScalar<int>("", proc, 3)).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.OpenNewConnection_ExecuteSql("", true, "DELETE FROM UpgradeT", 30)).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.OpenNewConnection_CreateRecordset("", false, proc, new SqlParameter("@min", 3))).Message);
            Assert.Equal(refusal, Assert.Throws<Exception>(() => Connection.GetDatabaseVersion("")).Message);
        }

        [Fact]
        public void DataReaderReadsEachType()
        {
            // The query builds every value from parameters and literals, so it needs no tables.
            // The batch returns two result sets, and the second one is reached through NextResult.
            using (var connection = sql.OpenNewDatabase(false))
            using (DataReader reader = connection.CreateRecordset(
                "SELECT @i AS I, @l AS L, @b AS B, @d AS D, @s AS S, @bytes AS Bytes, @m AS M, @g AS G, @f AS F, NULL AS Missing, 2 AS Color, 9 AS BadColor; SELECT 'second' AS S",
                new SqlParameter("@i", 42), new SqlParameter("@l", 5000000000L), new SqlParameter("@b", true), new SqlParameter("@d", new DateTime(2020, 2, 29, 13, 14, 15)),
                new SqlParameter("@s", new string('x', 5000)), new SqlParameter("@bytes", new byte[] { 1, 2, 3 }), new SqlParameter("@m", 12.5m),
                new SqlParameter("@g", new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff")), new SqlParameter("@f", 0.25)))
            {
                // HasRows can be read before the first Read.
                Assert.True(reader.HasRows);
                Assert.True(reader.Read());
                Assert.Equal(42, reader.Get<int>("I"));
                Assert.Equal(5000000000L, reader.Get<long>("L"));
                Assert.True(reader.Get<bool>("B"));
                Assert.Equal(new DateTime(2020, 2, 29, 13, 14, 15), reader.Get<DateTime>("D"));
                // A 5000-character string checks that long text comes back whole.
                Assert.Equal(5000, reader.Get<string>("S").Length);
                Assert.Equal(new byte[] { 1, 2, 3 }, reader.Get<byte[]>("Bytes"));
                Assert.Equal(12.5m, reader.Get<decimal>("M"));
                Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), reader.Get<Guid>("G"));
                Assert.Equal(0.25, reader.Get<double>("F"));
                // Get does not convert: an int column read as a string throws
                // InvalidCastException, and a NULL read as a non-nullable int throws
                // SqlNullValueException.
                Assert.Throws<InvalidCastException>(() => reader.Get<string>("I"));
                Assert.Throws<SqlNullValueException>(() => reader.Get<int>("Missing"));
                // Get with a default, GetNullable and IsDBNull each read a NULL without an
                // exception.
                Assert.Equal(7, reader.Get("Missing", 7));
                Assert.Null(reader.GetNullable<int>("Missing"));
                Assert.Equal(42, reader.GetNullable<int>("I"));
                Assert.True(reader.IsDBNull("Missing"));
                // GetEnum maps 2 to Green. For NULL, the overload with a default returns that
                // default, and 9 has no Color member, so it throws with 'not defined' in the
                // message.
                Assert.Equal(Color.Green, reader.GetEnum<Color>("Color"));
                Assert.Equal(Color.Red, reader.GetEnum("Missing", Color.Red));
                Assert.Contains("not defined", Assert.Throws<Exception>(() => reader.GetEnum<Color>("BadColor")).Message);
                // GetValue returns the raw object, and DBNull.Value for a NULL.
                Assert.Equal(42, reader.GetValue("I"));
                Assert.Equal(DBNull.Value, reader.GetValue("Missing"));

                int value;
                // TryGet returns false for a column that does not exist instead of throwing.
                // HasField tests only whether the name exists, while SafeToGet is also false for a
                // column that exists but holds NULL.
                Assert.True(reader.TryGet("I", out value));
                Assert.Equal(42, value);
                Assert.False(reader.TryGet("Nope", out value));
                Assert.True(reader.HasField("S"));
                Assert.False(reader.HasField("Nope"));
                Assert.True(reader.SafeToGet("I"));
                Assert.False(reader.SafeToGet("Missing"));
                Assert.Equal(typeof(int), reader.GetFieldType(0));
                Assert.Equal("I", reader.GetSchemaTable().Rows[0]["ColumnName"]);

                // The first result set has one row. NextResult moves to the set holding 'second',
                // and returns false after it.
                Assert.False(reader.Read());
                Assert.True(reader.NextResult());
                Assert.True(reader.Read());
                Assert.Equal("second", reader.Get<string>("S"));
                Assert.False(reader.NextResult());
            }
        }

        [Fact]
        public void FormattedTextFieldFillsATemplateFromARecord()
        {
            // A table variable supplies two rows. Doe has every field set except Middle. Roe has
            // First, HomePhone and BirthDate NULL and Middle 'Q'.
            using (var connection = sql.OpenNewDatabase(false))
            using (DataReader reader = connection.CreateRecordset(
                "DECLARE @apt TABLE (Last NVARCHAR(50), First NVARCHAR(50), Middle NVARCHAR(50), HomePhone NVARCHAR(20), BirthDate DATETIME, MoveUp BIT, Confirmed INT)\r\n" +
                "INSERT INTO @apt VALUES ('Doe', 'Jane', NULL, '555-0199', '1980-05-06', 1, 1), ('Roe', NULL, 'Q', NULL, NULL, 0, 2)\r\n" +
                "SELECT * FROM @apt ORDER BY Last"))
            {
                // A literal goes in when the field before it or the field it leads has a value.
                var field = new FormattedTextField("[Last][First[, ]][MiddleInitial[ ]][HomePhone[ - ]][MoveUp][Confirmed][BirthDate[ born ]]");
                Assert.True(reader.Read());
                // Traced for Doe: 'Doe', then ', Jane', then MiddleInitial's ' ' because First has
                // a value, then ' - 555-0199'. MoveUp 1 adds '(m)', Confirmed 1 adds '(c)', and '
                // born ' leads the short date.
                Assert.Equal("Doe, Jane  - 555-0199(m)(c) born " + new DateTime(1980, 5, 6).ToShortDateString(), field.ParseFields(reader));
                Assert.True(reader.Read());
                // Traced for Roe: ', ' follows Last, and First adds nothing. MiddleInitial, taken
                // from the Middle column, brings ' Q' and then ' - ' with no phone. MoveUp 0 adds
                // nothing, Confirmed 2 adds '(l)', and the missing birth date ends the text at '
                // born'.
                Assert.Equal("Roe,  Q - (l) born", field.ParseFields(reader));
                // A field name with no matching column does not throw, and here the result is just
                // 'Roe'.
                Assert.Equal("Roe", new FormattedTextField("[Last] [Unknown[ x ]]").ParseFields(reader));
            }
        }
    }
}
