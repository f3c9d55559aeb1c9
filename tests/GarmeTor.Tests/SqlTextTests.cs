/*
 * Checks how SqlProcedureText turns a name, parameter spec, return type and body into SQL. Stored
 * procedures get CREATE and DROP statements and exec calls. Ad hoc snippets become inline text
 * that declares renamed copies of each parameter, runs the body and copies OUTPUT values back.
 * CreateSqlParameters must match values to a spec, SqlProcedureBuilder must compose the same text,
 * and SqlDynamicText must build a WHERE clause in which optional conditions with no value drop
 * out.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using GarmeTor.Data;
using Xunit;

namespace GarmeTor.Tests
{
    public class SqlTextTests
    {
        static SqlProcedureText StoredProc()
        {
            return new SqlProcedureText(SqlProcedureText.CallMechanism.StoredProcedure, "dbo.AddUp", "@a INT, @b INT = 5", "INT", "SELECT @a + @b");
        }

        [Fact]
        public void StoredProcedureTextCreatesDropsAndCalls()
        {
            var proc = StoredProc();
            // The CREATE text has two spaces after the name and CRLF around the body, and the
            // return type "INT" does not appear in it.
            Assert.Equal("CREATE PROCEDURE dbo.AddUp  @a INT, @b INT = 5 AS BEGIN \r\nSELECT @a + @b\r\nEND\r\n", proc.GetAsCreateProcedureStatement());
            Assert.Equal("DROP PROCEDURE dbo.AddUp", proc.GetAsDropProcedureStatement());
            // The call lists the given parameter names in order after exec.
            Assert.Equal("exec dbo.AddUp @a, @b", proc.GetAsCallSql(false, new[] { new SqlParameter("@a", 1), new SqlParameter("@b", 2) }));

            string wrapped = proc.GetAsCallSql(true, new[] { new SqlParameter("@a", 1) });
            // With true, the call is wrapped in TRY/CATCH that re-raises the caught error's
            // message, severity and state.
            Assert.StartsWith("BEGIN TRY\r\nexec dbo.AddUp @a\r\nEND TRY", wrapped);
            Assert.Contains("RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState)", wrapped);
        }

        [Fact]
        public void StoredProcedureCallRefusesAMissingRequiredParameter()
        {
            var proc = new SqlProcedureText(SqlProcedureText.CallMechanism.StoredProcedure, "dbo.Two", "@a INT, @b INT", null, "SELECT 1");
            // Two required parameters with only @a given is refused, since only parameters with a
            // default may be left out.
            var ex = Assert.Throws<Exception>(() => proc.GetAsCallStoredProcedureSql(new[] { new SqlParameter("@a", 1) }));
            Assert.Contains("optional parameter", ex.Message);

            var noSpec = new SqlProcedureText(SqlProcedureText.CallMechanism.StoredProcedure, "dbo.None", null, null, "SELECT 1");
            // A null spec with no parameters gives "exec dbo.None " with a trailing space; any
            // parameter against a null spec throws.
            Assert.Equal("exec dbo.None ", noSpec.GetAsCallStoredProcedureSql(null));
            Assert.Throws<Exception>(() => noSpec.GetAsCallStoredProcedureSql(new[] { new SqlParameter("@a", 1) }));
        }

        [Fact]
        public void EmbeddedAdHocCallRenamesLocalsAndCopiesOutputBack()
        {
            var proc = new SqlProcedureText(SqlProcedureText.CallMechanism.AdHocSql, "Snip", "@id INT, @name NVARCHAR(50) OUTPUT", null,
                "SELECT @name = Name FROM #Temp WHERE ID = @id AND Tag = '@notvar' SELECT * FROM @ext");
            proc.ExternalObjects.Add("ext");

            // Uniquifier u1 renames each parameter to @u1$name and #Temp to #u1$Temp so embedded
            // copies cannot clash, while quoted text and ExternalObjects names such as @ext stay
            // as they are. "@out OUTPUT" seeds @u1$name and receives it back at the end.
            string sql = proc.GetAsEmbeddedCallSql("u1", "5", "@out OUTPUT");

            Assert.Equal(
                "DECLARE @u1$id INT SET @u1$id = 5 \r\nDECLARE @u1$name NVARCHAR(50) SET @u1$name = @out \r\n\r\n" +
                "SELECT @u1$name = Name FROM #u1$Temp WHERE ID = @u1$id AND Tag = '@notvar' SELECT * FROM @ext\r\n" +
                "SET @out = @u1$name \r\n\r\n", sql);
        }

        [Fact]
        public void EmbeddedCallRulesAreEnforced()
        {
            var proc = new SqlProcedureText(SqlProcedureText.CallMechanism.AdHocSql, "Snip", "@id INT, @name NVARCHAR(50) OUTPUT", null, "SELECT 1");
            // a uniquifier is required, must be an identifier, and OUTPUT flags must match
            Assert.Throws<Exception>(() => proc.GetAsEmbeddedCallSql("", "5", "@out OUTPUT"));
            // "x;DROP" is not an identifier, so it cannot become part of the local names.
            Assert.Throws<Exception>(() => proc.GetAsEmbeddedCallSql("x;DROP", "5", "@out OUTPUT"));
            Assert.Throws<Exception>(() => proc.GetAsEmbeddedCallSql("u1", "5", "@out"));
            // Leaving out @name, which has no default, is refused as well.
            Assert.Throws<Exception>(() => proc.GetAsEmbeddedCallSql("u1", "5"));

            var stored = StoredProc();
            // A stored procedure is embedded as EXEC with the arguments joined by commas, with no
            // renaming.
            Assert.Equal("EXEC dbo.AddUp 1,2\r\n", stored.GetAsEmbeddedCallSql("u1", "1", "2"));
        }

        [Fact]
        public void AdHocCallDeclaresFromTheNamedParameters()
        {
            var proc = new SqlProcedureText(SqlProcedureText.CallMechanism.AdHocSql, "Snip", "@id INT, @name NVARCHAR(50) OUTPUT", null, "SET @name = 'x' + CAST(@id AS NVARCHAR)");
            // Names match with or without the leading @, and declarations follow the spec, not the
            // array order; the empty uniquifier gives locals such as @$id, each set from its SQL
            // parameter.
            string sql = proc.GetAsCallSql(false, new[] { new SqlParameter("name", "a"), new SqlParameter("@id", 1) });
            Assert.Equal("DECLARE @$id INT SET @$id = @id \r\nDECLARE @$name NVARCHAR(50) SET @$name = @name \r\n\r\n" +
                "SET @$name = 'x' + CAST(@$id AS NVARCHAR)\r\nSET @name = @$name \r\n\r\n", sql);

            // An unknown name, the same parameter twice (@id and id), or a missing required one
            // each throws.
            Assert.Throws<Exception>(() => proc.GetAsCallSql(false, new[] { new SqlParameter("@other", 1) }));
            Assert.Throws<Exception>(() => proc.GetAsCallSql(false, new[] { new SqlParameter("@id", 1), new SqlParameter("id", 2) }));
            Assert.Throws<Exception>(() => proc.GetAsCallSql(false, new[] { new SqlParameter("@name", "a") }));
        }

        [Fact]
        public void CreateSqlParametersFollowsTheSpec()
        {
            // Values fill the spec in order, and @d keeps its default, so three parameters come
            // out; XML maps to SqlDbType.Xml, and OUTPUT becomes InputOutput with null turned into
            // DBNull.
            var parameters = SqlProcedureText.CreateSqlParameters("@a INT, @x XML, @o INT OUTPUT, @d INT = 1", 1, "<r/>", null);
            Assert.Equal(3, parameters.Length);
            Assert.Equal("@a", parameters[0].ParameterName);
            Assert.Equal(1, parameters[0].Value);
            Assert.Equal(SqlDbType.Xml, parameters[1].SqlDbType);
            Assert.Equal("<r/>", parameters[1].Value);
            Assert.Equal(ParameterDirection.InputOutput, parameters[2].Direction);
            Assert.Equal(DBNull.Value, parameters[2].Value);

            // The type is still read when a default follows it.
            Assert.Equal(SqlDbType.Xml, SqlProcedureText.CreateSqlParameters("@x XML = NULL", "<r/>")[0].SqlDbType);
            // A comma inside a type's parentheses does not end the parameter.
            Assert.Equal(new[] { "@p", "@n" }, Array.ConvertAll(SqlProcedureText.CreateSqlParameters("@p DECIMAL(10,2), @n INT", 1.5m, 2), p => p.ParameterName));
            // Embedded arguments are inserted as written, so "1.5" appears literally.
            Assert.Equal("DECLARE @u$p DECIMAL(10,2) SET @u$p = 1.5 \r\nDECLARE @u$n INT SET @u$n = 2 \r\n\r\nSELECT @u$p * @u$n\r\n\r\n",
                new SqlProcedureText(SqlProcedureText.CallMechanism.AdHocSql, "Mul", "@p DECIMAL(10,2), @n INT", null, "SELECT @p * @n").GetAsEmbeddedCallSql("u", "1.5", "2"));

            var given = new SqlParameter("@mine", 7);
            // A SqlParameter passed as a value is used unchanged, even under a different name.
            Assert.Same(given, SqlProcedureText.CreateSqlParameters("@a INT", given)[0]);

            // More values than parameters, or a required parameter left without one, throws.
            Assert.Throws<Exception>(() => SqlProcedureText.CreateSqlParameters("@a INT", 1, 2));
            Assert.Throws<Exception>(() => SqlProcedureText.CreateSqlParameters("@a INT, @b INT", 1));
        }

        [Fact]
        public void BuilderBuildsTheProcedureText()
        {
            // AsSnippet gives an ad hoc call, AddParameter pieces are joined with ", ", and
            // AddExternal keeps @shared from being renamed.
            var proc = new SqlProcedureBuilder("Snip").AsSnippet().AddParameter("@id INT").AddParameter("@n INT = 2")
                .AddExternal("shared").WithSql("SELECT @id + @n FROM @shared").Build();

            Assert.Equal(SqlProcedureText.CallMechanism.AdHocSql, proc.HowToCall);
            Assert.Equal("@id INT, @n INT = 2", proc.ParameterSpec);
            Assert.Equal("DECLARE @k$id INT SET @k$id = 3 \r\nDECLARE @k$n INT SET @k$n = 2 \r\n\r\nSELECT @k$id + @k$n FROM @shared\r\n\r\n",
                proc.GetAsEmbeddedCallSql("k", "3"));
            Assert.Equal(SqlProcedureText.CallMechanism.StoredProcedure, new SqlProcedureBuilder("P").AsAction().Build().HowToCall);
            Assert.Throws<ArgumentException>(() => new SqlProcedureBuilder(""));
        }

        [Fact]
        public void DynamicTextComposesTheWhereClause()
        {
            // Conditions fill {0}: one value uses "=", null becomes IS NULL, and an IN list is
            // comma-joined in parentheses. Optional ones with null or an empty list are dropped,
            // and the rest are parenthesised and joined with AND, ending in a space.
            var text = new SqlDynamicText(null, "@x INT", null, "SELECT * FROM PersonT {0}",
                new SqlDynamicWhereClause(
                    new SqlDynamicCondition("ID", 5),
                    new SqlDynamicCondition("IN", "Status", new[] { 1, 2 }),
                    new SqlDynamicCondition("Deleted", null),
                    new SqlDynamicConditionOptional("Last", null),
                    new SqlDynamicConditionOptional("IN", "Type", new int[0]),
                    new SqlDynamicConditionOptional(">", "Age", 30)));

            SqlProcedureText sql = text.Sql;
            Assert.Equal("SELECT * FROM PersonT WHERE (ID = 5) AND (Status IN (1,2)) AND (Deleted IS NULL) AND (Age > 30) ", sql.Sql);
            Assert.Equal(SqlProcedureText.CallMechanism.StoredProcedure, sql.HowToCall);
            // When every condition drops out the clause is empty, with no WHERE keyword.
            Assert.Equal("", new SqlDynamicWhereClause(new SqlDynamicConditionOptional("A", null)).GetClause());
            // A required IN condition with an empty list throws, since "IN ()" is not valid SQL.
            Assert.Throws<Exception>(() => new SqlDynamicCondition("IN", "Status", new int[0]));
        }
    }
}
