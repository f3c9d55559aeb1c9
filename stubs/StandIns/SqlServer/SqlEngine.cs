// Part of the SQL Server stand-in: runs T-SQL batches statement by statement on SQLite. Variables are
// held here and bound as SQLite parameters, table variables become temporary tables, and T-SQL is
// translated only as far as SQLite needs. A statement it does not support is an error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;

namespace GarmeTor.StandIns.SqlServer
{
    public class SqlError : Exception
    {
        public int Number;
        public byte State = 1, Class = 16;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class Column
    {
        public string Name;
        public TdsType Type;
        public string Kind;
    }

    /// <summary>
    /// One item of a batch's answer: a result set, or the count of a statement (null when NOCOUNT is on).
    /// </summary>
    public class ResultItem
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public long? Count;
        /// <summary>The TDS code of the statement the count is for (SELECT 0xC1, INSERT 0xC3, DELETE 0xC4, UPDATE 0xC5).</summary>
        public ushort Command = 0xC1;
        public bool IsResultSet { get { return Columns != null; } }
    }

    public class Variable
    {
        public string Kind;
        public object Value;
        public string TableName;
        public TdsType Type;
        public bool IsOutput;
    }

    public class BulkTarget
    {
        public string Table;
        public List<string> Columns;
    }

    [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class NewIdFunction : SqliteFunction
    {
        /// <summary>
        /// Returns an upper-case GUID as text, where SQL Server's NEWID gives a uniqueidentifier
        /// value.
        /// </summary>
        public override object Invoke(object[] args) { return Guid.NewGuid().ToString().ToUpperInvariant(); }
    }

    /// <summary>
    /// ENCRYPTBYKEY(key guid, value): the key's guid, a random IV and the value encrypted with AES under
    /// the created key with that guid once it is opened; NULL when no key is open or the value is NULL.
    /// </summary>
    [SqliteFunction(Name = "ENCRYPTBYKEY", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class EncryptByKeyFunction : SqliteFunction
    {
        /// <summary>
        /// Opened keys, held by their guid, are shared by every SqlEngine in the process. SQL
        /// Server keeps an opened key to the session that opened it.
        /// </summary>
        public static readonly Dictionary<string, byte[]> Keys = new Dictionary<string, byte[]>();

        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
                return DBNull.Value;
            byte[] key;
            lock (Keys)
                if (!Keys.TryGetValue(args[0].ToString(), out key))
                    return DBNull.Value;
            byte[] value = args[1] is byte[] ? (byte[])args[1] : Encoding.UTF8.GetBytes(SqlValues.ToText(args[1]));
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                    return new Guid(args[0].ToString()).ToByteArray().Concat(aes.IV).Concat(encryptor.TransformFinalBlock(value, 0, value.Length)).ToArray();
            }
        }
    }

    public class SqlEngine : IDisposable
    {
        /// <summary>
        /// A WITH (...) whose first word is one of these is dropped whole by TranslateTokens, so
        /// these table hints take no locks and change no isolation here, unlike SQL Server.
        /// </summary>
        static readonly HashSet<string> LockHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "UPDLOCK", "HOLDLOCK", "NOLOCK", "ROWLOCK", "READPAST", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "READCOMMITTED", "SERIALIZABLE" };
        /// <summary>
        /// SET of any of these is accepted and ignored. DATEFORMAT, LANGUAGE, LOCK_TIMEOUT and the
        /// rest change nothing here, unlike SQL Server.
        /// </summary>
        static readonly HashSet<string> SessionOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ANSI_NULLS", "ANSI_WARNINGS", "ANSI_PADDING", "ANSI_NULL_DFLT_ON", "QUOTED_IDENTIFIER", "ARITHABORT", "CONCAT_NULL_YIELDS_NULL", "NUMERIC_ROUNDABORT", "DATEFORMAT", "LOCK_TIMEOUT", "TEXTSIZE", "IMPLICIT_TRANSACTIONS", "DEADLOCK_PRIORITY", "CURSOR_CLOSE_ON_COMMIT", "LANGUAGE", "DATEFIRST" };

        /// <summary>
        /// Only NEWID and ENCRYPTBYKEY are added to SQLite here. DECRYPTBYKEY and SQL Server's
        /// other crypto functions are not, so a statement that calls them fails with SQLite's own
        /// error, which Translate turns into 50000.
        /// </summary>
        static SqlEngine()
        {
            SqliteFunction.RegisterFunction(typeof(NewIdFunction));
            SqliteFunction.RegisterFunction(typeof(EncryptByKeyFunction));
        }

        readonly SqliteConnection db;
        readonly Action<string> log;
        public int TranCount;
        public bool NoCount, XactAbort, FmtOnly;
        public BulkTarget PendingBulk;
        readonly Dictionary<string, string> openKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long rowCount;
        object identity;
        int tableVariables;

        public SqlEngine(string file, Action<string> log)
        {
            this.log = log;
            db = new SqliteConnection("Data Source=" + file + ";Version=3;");
            db.Open();
            Run("PRAGMA busy_timeout = 10000");
        }

        public void Dispose()
        {
            if (TranCount > 0) Run("ROLLBACK");
            db.Dispose();
        }

        /// <summary>
        /// Runs a batch with the given variables (sp_executesql parameters) and returns its results.
        /// </summary>
        public List<ResultItem> Execute(string sql, Dictionary<string, Variable> variables)
        {
            var results = new List<ResultItem>();
            var scope = variables ?? new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            List<Statement> statements;
            try { statements = SqlParser.Parse(sql); }
            catch (SqlSyntaxException e) { throw new SqlError(102, e.Message); }
            // Any SqlError stops the whole batch, so the statements after it don't run. SQL Server
            // would end only the failing statement and go on in some cases, such as a key
            // violation with XACT_ABORT off.
            try
            {
                foreach (var statement in statements)
                    Run(statement, scope, results);
            }
            catch (SqlError)
            {
                if (XactAbort && TranCount > 0) RollbackAll();
                throw;
            }
            finally
            {
                foreach (var variable in scope.Values.Where(v => v.TableName != null))
                    Run("DROP TABLE IF EXISTS temp.\"" + variable.TableName + "\"");
            }
            return results;
        }

        public void BeginTransaction()
        {
            if (TranCount++ == 0) Run("BEGIN");
        }

        public void Commit()
        {
            if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--TranCount == 0) Run("COMMIT");
        }

        public void RollbackAll()
        {
            if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            Run("ROLLBACK");
        }

        void Run(string sql)
        {
            using (var command = new SqliteCommand(sql, db))
                command.ExecuteNonQuery();
        }

        void Run(Statement statement, Dictionary<string, Variable> scope, List<ResultItem> results)
        {
            var condition = statement as IfStatement;
            if (condition != null)
            {
                if (Convert.ToInt64(Scalar(new[] { W("CASE"), W("WHEN") }.Concat(condition.Condition).Concat(new[] { W("THEN"), N("1"), W("ELSE"), N("0"), W("END") }).ToList(), scope)) == 1)
                    Run(condition.Then, scope, results);
                else if (condition.Else != null)
                    Run(condition.Else, scope, results);
                return;
            }
            var block = statement as BlockStatement;
            if (block != null)
            {
                foreach (var inner in block.Body)
                    Run(inner, scope, results);
                return;
            }
            var simple = (SimpleStatement)statement;
            log("  " + simple);
            List<Token> t = simple.Tokens;
            switch (simple.Keyword)
            {
                case "SELECT": Select(t, scope, results); return;
                case "INSERT":
                    if (t.Count > 1 && t[1].Is("BULK")) { InsertBulk(t); return; }
                    Insert(t, scope, results);
                    return;
                case "UPDATE": case "DELETE":
                    Count(NonQuery(t, 0, t.Count, scope), results, simple.Keyword);
                    return;
                case "TRUNCATE":
                    // TRUNCATE TABLE x becomes DELETE FROM x. SQLite keeps the AUTOINCREMENT
                    // counter after a DELETE, so the next identity continues past the old highest
                    // value, while SQL Server's TRUNCATE resets it.
                    NonQuery(new[] { W("DELETE"), W("FROM") }.Concat(t.Skip(2)).ToList(), 0, t.Count, scope);
                    return;
                case "CREATE": case "DROP": case "ALTER":
                    if (t.Count >= 4 && t[0].Is("CREATE") && t[1].Is("SYMMETRIC") && t[2].Is("KEY")) { CreateKey(t); return; }
                    Ddl(t, scope);
                    return;
                case "DECLARE": Declare(t, scope); return;
                case "SET": Set(t, scope); return;
                case "BEGIN":
                    if (t.Count > 1 && (t[1].Is("TRAN") || t[1].Is("TRANSACTION"))) { BeginTransaction(); return; }
                    break;
                case "COMMIT": Commit(); return;
                // Every ROLLBACK undoes all levels, even ROLLBACK TRANSACTION with a savepoint
                // name, which SQL Server would roll back only to that savepoint. SAVE TRANSACTION
                // itself falls through to error 156.
                case "ROLLBACK": RollbackAll(); return;
                case "EXEC": case "EXECUTE": Exec(t, scope, results); return;
                case "OPEN":
                    if (t.Count >= 4 && t[1].Is("SYMMETRIC") && t[2].Is("KEY")) { OpenKey(t); return; }
                    break;
                case "CLOSE":
                    if (t.Count >= 4 && t[1].Is("SYMMETRIC") && t[2].Is("KEY")) { openKeys.Remove(t[3].Text); return; }
                    if (t.Count >= 4 && t[1].Is("ALL") && t[2].Is("SYMMETRIC")) { openKeys.Clear(); return; }
                    break;
                case "PRINT":
                    // PRINT text only goes to the log, and nothing is added to the results. SQL
                    // Server sends it to the client as an informational message.
                    log("  print: " + Scalar(t.Skip(1).ToList(), scope));
                    return;
            }
            throw new SqlError(156, "The SQL Server stand-in does not support the statement: " + simple);
        }

        static Token W(string word) { return new Token { Kind = TokenKind.Word, Text = word }; }
        static Token N(string number) { return new Token { Kind = TokenKind.Number, Text = number }; }

        void Count(long count, List<ResultItem> results, string statement = "SELECT")
        {
            rowCount = count;
            ushort command = statement == "INSERT" ? (ushort)0xC3 : statement == "DELETE" ? (ushort)0xC4 : statement == "UPDATE" ? (ushort)0xC5 : (ushort)0xC1;
            results.Add(new ResultItem { Count = NoCount ? (long?)null : count, Command = command });
        }

        // ---- statements ----

        void Select(List<Token> t, Dictionary<string, Variable> scope, List<ResultItem> results)
        {
            if (t.Count > 2 && t[1].Kind == TokenKind.Variable && t[2].IsSymbol("="))
            {
                // SELECT @a = expr, @b = expr ... : the last row's values are assigned.
                var items = SplitTopLevel(t, 1, FindTopLevel(t, 1, "FROM"));
                var targets = new List<string>();
                var query = new List<Token> { t[0] };
                foreach (var item in items)
                {
                    if (item.Count < 3 || item[0].Kind != TokenKind.Variable || !item[1].IsSymbol("="))
                        throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                    if (query.Count > 1) query.Add(new Token { Kind = TokenKind.Comma, Text = "," });
                    targets.Add(item[0].Text);
                    query.AddRange(item.Skip(2));
                }
                query.AddRange(t.Skip(FindTopLevel(t, 1, "FROM")));
                var set = Query(query, scope);
                foreach (var row in set.Rows)
                    for (int i = 0; i < targets.Count; i++)
                        Assign(scope, targets[i], row[i]);
                rowCount = set.Rows.Count;
                return;
            }
            var result = Query(t, scope, SelectListKinds(t, scope));
            results.Add(result);
            Count(result.Rows.Count, results);
            // With FMTONLY on, the query still runs and its row count is still reported before the
            // rows are cleared, and other statements still change data. SQL Server returns only
            // metadata and changes nothing.
            if (FmtOnly) result.Rows.Clear();
        }

        void Insert(List<Token> t, Dictionary<string, Variable> scope, List<ResultItem> results)
        {
            int output = FindTopLevel(t, 0, "OUTPUT");
            int tableIndex = t[1].Is("INTO") ? 2 : 1;
            if (output == t.Count)
            {
                Count(NonQuery(t, 0, t.Count, scope), results, "INSERT");
                KeepIdentity(t[tableIndex], scope);
                return;
            }
            // INSERT ... OUTPUT INSERTED.a, INSERTED.b [INTO @t (x, y)] VALUES/SELECT ...
            int into = FindTopLevel(t, output, "INTO");
            int source = Math.Min(FindTopLevel(t, output, "VALUES"), Math.Min(FindTopLevel(t, output, "SELECT"), FindTopLevel(t, output, "DEFAULT")));
            int columnsEnd = into < source ? into : source;
            var outputColumns = SplitTopLevel(t, output + 1, columnsEnd).Select(c => c.Last().Text).ToList();
            string table = TableName(t[tableIndex], scope);
            var insert = t.Take(output).Concat(t.Skip(source)).ToList();
            long count = NonQuery(insert, 0, insert.Count, scope);
            KeepIdentity(t[tableIndex], scope);
            // Only the row whose rowid is last_insert_rowid() is read back. An INSERT of several
            // rows therefore outputs, or stores INTO, just its last row, where SQL Server's OUTPUT
            // gives one row per inserted row.
            var inserted = Query(new[] { W("SELECT") }.Concat(Join(outputColumns.Select(c => new Token { Kind = TokenKind.Quoted, Text = c })))
                .Concat(new[] { W("FROM"), new Token { Kind = TokenKind.Quoted, Text = table }, W("WHERE"), W("rowid"), new Token { Kind = TokenKind.Symbol, Text = "=" }, W("last_insert_rowid"), new Token { Kind = TokenKind.Open, Text = "(" }, new Token { Kind = TokenKind.Close, Text = ")" } }).ToList(), scope);
            if (into < source)
            {
                var target = t.Skip(into + 1).Take(source - into - 1).ToList();
                var command = new List<Token> { W("INSERT"), W("INTO") };
                command.AddRange(target);
                command.Add(W("VALUES"));
                command.Add(new Token { Kind = TokenKind.Open, Text = "(" });
                var values = new Dictionary<string, Variable>(scope, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < outputColumns.Count; i++)
                {
                    values["@__output" + i] = new Variable { Kind = inserted.Columns[i].Kind, Value = inserted.Rows.Count > 0 ? inserted.Rows[0][i] : null };
                    if (i > 0) command.Add(new Token { Kind = TokenKind.Comma, Text = "," });
                    command.Add(new Token { Kind = TokenKind.Variable, Text = "@__output" + i });
                }
                command.Add(new Token { Kind = TokenKind.Close, Text = ")" });
                if (inserted.Rows.Count > 0)
                    NonQuery(command, 0, command.Count, values);
            }
            else
                results.Add(inserted);
            Count(count, results, "INSERT");
        }

        /// <summary>
        /// SCOPE_IDENTITY() and @@IDENTITY give the row id of the last insert into a table, not into a
        /// table variable.
        /// </summary>
        void KeepIdentity(Token table, Dictionary<string, Variable> scope)
        {
            Variable variable;
            if (table.Kind == TokenKind.Variable && scope.TryGetValue(table.Text, out variable) && variable.TableName != null)
                return;
            using (var command = new SqliteCommand("SELECT last_insert_rowid()", db))
                identity = command.ExecuteScalar();
        }

        static IEnumerable<Token> Join(IEnumerable<Token> items)
        {
            bool first = true;
            foreach (var item in items)
            {
                if (!first) yield return new Token { Kind = TokenKind.Comma, Text = "," };
                first = false;
                yield return item;
            }
        }

        void Ddl(List<Token> t, Dictionary<string, Variable> scope)
        {
            var translated = new List<Token>();
            for (int i = 0; i < t.Count; i++)
            {
                Token token = t[i];
                // INT IDENTITY(1,1) [NOT NULL] [PRIMARY KEY]: SQLite's own row id.
                if ((token.Is("INT") || token.Is("BIGINT")) && i + 1 < t.Count && t[i + 1].Is("IDENTITY"))
                {
                    i += 2;
                    if (i < t.Count && t[i].Kind == TokenKind.Open) i = Close(t, i);
                    else i--;
                    while (i + 1 < t.Count && (t[i + 1].Is("NOT") || t[i + 1].Is("NULL") || t[i + 1].Is("PRIMARY") || t[i + 1].Is("KEY") || t[i + 1].Is("CLUSTERED"))) i++;
                    translated.AddRange(new[] { W("INTEGER"), W("PRIMARY"), W("KEY"), W("AUTOINCREMENT") });
                    continue;
                }
                if (token.Is("ROWVERSION") || token.Is("TIMESTAMP"))
                {
                    // The random 8 bytes are set only on insert. SQL Server changes a rowversion
                    // on every update and its values increase, which these don't.
                    translated.AddRange(SqlParser.Tokenize("ROWVERSION DEFAULT (randomblob(8))"));
                    continue;
                }
                if (token.Is("CLUSTERED") || token.Is("NONCLUSTERED")) continue;
                // (MAX) is dropped. SQLite doesn't enforce declared lengths, so nvarchar(50) and
                // the like also take text of any length, unlike SQL Server.
                if (token.Kind == TokenKind.Open && i + 2 < t.Count && t[i + 1].Is("MAX") && t[i + 2].Kind == TokenKind.Close) { i += 2; continue; }
                if (token.Is("TABLE") && i + 1 < t.Count && t[i + 1].Text.StartsWith("#") && t[0].Is("CREATE"))
                    translated.Add(W("TEMP"));
                translated.Add(token);
            }
            if (t[0].Is("ALTER") && FindTopLevel(translated, 0, "ADD") < translated.Count && !translated[FindTopLevel(translated, 0, "ADD") + 1].Is("COLUMN"))
                translated.Insert(FindTopLevel(translated, 0, "ADD") + 1, W("COLUMN"));
            NonQuery(translated, 0, translated.Count, scope);
        }

        void Declare(List<Token> t, Dictionary<string, Variable> scope)
        {
            foreach (var item in SplitTopLevel(t, 1, t.Count))
            {
                if (item.Count < 2 || item[0].Kind != TokenKind.Variable)
                    throw new SqlError(102, "Incorrect syntax near 'DECLARE'.");
                int typeAt = item[1].Is("AS") ? 2 : 1;
                if (item[typeAt].Is("TABLE"))
                {
                    string table = "tv" + (++tableVariables) + "_" + item[0].Text.TrimStart('@').Replace("$", "_");
                    var definition = new List<Token> { W("CREATE"), W("TEMP"), W("TABLE"), new Token { Kind = TokenKind.Quoted, Text = table } };
                    definition.AddRange(item.Skip(typeAt + 1));
                    scope[item[0].Text] = new Variable { Kind = "table", TableName = table };
                    Ddl(definition, scope);
                    continue;
                }
                int equals = item.FindIndex(x => x.IsSymbol("="));
                var variable = new Variable { Kind = SqlValues.Kind(item[typeAt].Text) };
                scope[item[0].Text] = variable;
                if (equals > 0)
                    variable.Value = SqlValues.Coerce(Scalar(item.Skip(equals + 1).ToList(), scope), variable.Kind);
            }
        }

        void Set(List<Token> t, Dictionary<string, Variable> scope)
        {
            if (t.Count < 2) throw new SqlError(102, "Incorrect syntax near 'SET'.");
            if (t[1].Kind == TokenKind.Variable)
            {
                if (t.Count < 4 || !t[2].IsSymbol("="))
                    throw new SqlError(102, "Incorrect syntax near '" + t[1].Text + "'.");
                Assign(scope, t[1].Text, Scalar(t.Skip(3).ToList(), scope));
                return;
            }
            string option = t[1].Upper;
            bool on = t.Count > 2 && t[2].Is("ON");
            switch (option)
            {
                case "NOCOUNT": NoCount = on; return;
                case "XACT_ABORT": XactAbort = on; return;
                case "FMTONLY": FmtOnly = on; return;
                case "TRANSACTION":
                    // SET TRANSACTION ISOLATION LEVEL is accepted but changes nothing here, unlike
                    // SQL Server.
                    if (t.Count > 3 && t[2].Is("ISOLATION") && t[3].Is("LEVEL")) return;
                    break;
                default:
                    if (SessionOptions.Contains(option)) return;
                    break;
            }
            throw new SqlError(195, "'" + t[1].Text + "' is not a SET option the SQL Server stand-in supports.");
        }

        void Assign(Dictionary<string, Variable> scope, string name, object value)
        {
            Variable variable;
            if (!scope.TryGetValue(name, out variable))
                throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            variable.Value = SqlValues.Coerce(value, variable.Kind);
        }

        void Exec(List<Token> t, Dictionary<string, Variable> scope, List<ResultItem> results)
        {
            if (t.Count > 1 && t[1].Kind == TokenKind.Open)
            {
                // EXEC ('...' [+ '...']): a batch of its own, without the caller's variables.
                string text = string.Concat(t.Skip(2).Take(Close(t, 1) - 2).Where(x => x.Kind == TokenKind.String).Select(x => x.Text));
                // Only the string literals inside the parentheses are joined. EXEC (@sql) or EXEC
                // ('...' + @x) therefore leaves the variables out, while SQL Server runs their
                // text too.
                results.AddRange(Execute(text, null));
                return;
            }
            string procedure = string.Concat(t.Skip(1).TakeWhile(x => x.Kind != TokenKind.String && x.Kind != TokenKind.Variable && x.Kind != TokenKind.Number).Select(x => x.Text));
            string shortName = procedure.Substring(procedure.LastIndexOf('.') + 1);
            // Only these two procedures exist here. Any other, including system procedures that
            // SQL Server has, raises 2812.
            if (shortName.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase) || shortName.Equals("sp_tablecollations_90", StringComparison.OrdinalIgnoreCase))
            {
                var argument = t.FirstOrDefault(x => x.Kind == TokenKind.String);
                string table = argument == null ? "" : argument.Text.Substring(argument.Text.LastIndexOf('.') + 1).Trim('[', ']');
                var set = new ResultItem { Rows = new List<object[]>(), Columns = new List<Column>
                {
                    new Column { Name = "colid", Kind = "int", Type = TdsType.ForColumn("int", false) },
                    new Column { Name = "name", Kind = "nvarchar", Type = TdsType.ForColumn("nvarchar", false) },
                    new Column { Name = "tds_collation", Kind = "varbinary", Type = TdsType.ForColumn("varbinary", false) },
                    new Column { Name = "collation_name", Kind = "nvarchar", Type = TdsType.ForColumn("nvarchar", false) },
                } };
                foreach (var column in TableColumns(table))
                {
                    bool text = SqlValues.Kind(column.Item2) == "nvarchar";
                    // Every nvarchar column reports Latin1_General_CI_AS and the default collation
                    // bytes, whatever it was created with, and other columns report NULL.
                    set.Rows.Add(new object[] { set.Rows.Count + 1, column.Item1, text ? TdsType.DefaultCollation : null, text ? "Latin1_General_CI_AS" : null });
                }
                results.Add(set);
                Count(set.Rows.Count, results);
                return;
            }
            throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
        }

        /// <summary>
        /// The symmetric keys of this database: a random AES-256 key with its guid, kept under its password.
        /// </summary>
        const string KeyTable = "sys_symmetric_keys";

        /// <summary>
        /// PBKDF2 of the statement's password and the key's salt: 32 bytes that check the password, then
        /// the 32 that the key is kept under.
        /// </summary>
        static byte[] FromPassword(List<Token> t, byte[] salt)
        {
            var password = t.LastOrDefault(x => x.Kind == TokenKind.String);
            if (password == null) throw new SqlError(102, "Incorrect syntax near 'KEY'.");
            using (var derive = new Rfc2898DeriveBytes(password.Text, salt, 1000))
                return derive.GetBytes(64);
        }

        static byte[] Mask(byte[] key, byte[] fromPassword)
        {
            return key.Select((b, i) => (byte)(b ^ fromPassword[32 + i])).ToArray();
        }

        /// <summary>
        /// ALGORITHM, KEY_SOURCE and IDENTITY_VALUE are ignored, and the key is always fresh random
        /// AES-256. The same CREATE in two databases therefore gives different keys, unlike SQL
        /// Server with KEY_SOURCE. With no string literal, as in encryption by certificate, it
        /// raises 102.
        /// </summary>
        void CreateKey(List<Token> t)
        {
            // CREATE SYMMETRIC KEY name WITH ALGORITHM = AES_256 ENCRYPTION BY PASSWORD = 'password'
            string name = t[3].Text;
            byte[] salt = new byte[16], key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
                random.GetBytes(key);
            }
            byte[] fromPassword = FromPassword(t, salt);
            if (StoredKey(name) != null)
                throw new SqlError(15282, "A key with name '" + name + "' or user defined unique identifier already exists or you do not have permissions to create it.");
            Run("CREATE TABLE IF NOT EXISTS " + KeyTable + " (Name TEXT PRIMARY KEY COLLATE NOCASE, KeyGuid TEXT, Salt BLOB, PasswordCheck BLOB, MaskedKey BLOB)");
            using (var command = new SqliteCommand("INSERT INTO " + KeyTable + " VALUES (@name, @guid, @salt, @check, @key)", db))
            {
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@guid", Guid.NewGuid().ToString().ToUpperInvariant());
                command.Parameters.AddWithValue("@salt", salt);
                command.Parameters.AddWithValue("@check", fromPassword.Take(32).ToArray());
                command.Parameters.AddWithValue("@key", Mask(key, fromPassword));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The stored guid, salt, password check and masked key of the named key; null when there is none.
        /// </summary>
        object[] StoredKey(string name)
        {
            try { TableColumns(KeyTable); }
            catch (SqlError) { return null; }
            using (var command = new SqliteCommand("SELECT KeyGuid, Salt, PasswordCheck, MaskedKey FROM " + KeyTable + " WHERE Name = @name", db))
            {
                command.Parameters.AddWithValue("@name", name);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    var stored = new object[4];
                    reader.GetValues(stored);
                    return stored;
                }
            }
        }

        void OpenKey(List<Token> t)
        {
            // OPEN SYMMETRIC KEY name DECRYPTION BY PASSWORD = 'password': only a key created here, with its password.
            string name = t[3].Text;
            object[] stored = StoredKey(name);
            if (stored == null)
                throw new SqlError(15151, "Cannot find the symmetric key '" + name + "', because it does not exist or you do not have permission.");
            byte[] fromPassword = FromPassword(t, (byte[])stored[1]);
            if (!fromPassword.Take(32).SequenceEqual((byte[])stored[2]))
                throw new SqlError(15313, "The key is not encrypted using the specified decryptor.");
            string guid = (string)stored[0];
            lock (EncryptByKeyFunction.Keys)
                EncryptByKeyFunction.Keys[guid] = Mask((byte[])stored[3], fromPassword);
            openKeys[name] = guid;
        }

        void InsertBulk(List<Token> t)
        {
            // INSERT BULK table ([col] type, ...) [WITH (...)]
            int open = t.FindIndex(x => x.Kind == TokenKind.Open);
            var columns = SplitTopLevel(t, open + 1, Close(t, open)).Select(c => c[0].Text).ToList();
            PendingBulk = new BulkTarget { Table = string.Join("", t.Skip(2).Take(open - 2).Select(x => x.Text)).Split('.').Last(), Columns = columns };
        }

        public long BulkInsert(List<string> columns, List<object[]> rows)
        {
            var target = PendingBulk;
            PendingBulk = null;
            if (target == null) throw new SqlError(4022, "Bulk load data was expected but not sent.");
            var names = target.Columns.Count == columns.Count ? target.Columns : columns;
            string sql = "INSERT INTO \"" + target.Table + "\" (" + string.Join(", ", names.Select(n => "\"" + n + "\"")) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@b" + i)) + ")";
            bool own = TranCount == 0;
            if (own) Run("BEGIN");
            try
            {
                foreach (var row in rows)
                    using (var command = new SqliteCommand(sql, db))
                    {
                        for (int i = 0; i < names.Count; i++)
                            command.Parameters.AddWithValue("@b" + i, SqlValues.ToSqlite(row[i]));
                        command.ExecuteNonQuery();
                    }
                if (own) Run("COMMIT");
            }
            catch (SqliteException e)
            {
                if (own) Run("ROLLBACK");
                throw Translate(e);
            }
            return rows.Count;
        }

        List<Tuple<string, string>> TableColumns(string table)
        {
            var columns = new List<Tuple<string, string>>();
            using (var command = new SqliteCommand("PRAGMA table_info(\"" + table.Replace("\"", "") + "\")", db))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    columns.Add(Tuple.Create(reader.GetString(1), reader.GetString(2)));
            if (columns.Count == 0) throw new SqlError(208, "Invalid object name '" + table + "'.");
            return columns;
        }

        // ---- running translated SQL on SQLite ----

        object Scalar(List<Token> expression, Dictionary<string, Variable> scope)
        {
            var set = Query(new[] { W("SELECT") }.Concat(expression).ToList(), scope);
            return set.Rows.Count > 0 ? set.Rows[0][0] : null;
        }

        long NonQuery(List<Token> t, int start, int end, Dictionary<string, Variable> scope)
        {
            using (var command = Command(t, start, end, scope))
            {
                try { return Math.Max(0, command.ExecuteNonQuery()); }
                catch (SqliteException e) { throw Translate(e); }
            }
        }

        /// <summary>
        /// The type a select-list item has in T-SQL where SQLite cannot tell it: a variable, a CAST
        /// or a CONVERT. Null for the other items.
        /// </summary>
        static List<string> SelectListKinds(List<Token> t, Dictionary<string, Variable> scope)
        {
            int start = 1;
            if (start < t.Count && t[start].Is("DISTINCT")) start++;
            if (start < t.Count && t[start].Is("TOP")) start += t[start + 1].Kind == TokenKind.Open ? 4 : 2;
            var kinds = new List<string>();
            foreach (var item in SplitTopLevel(t, start, FindTopLevel(t, start, "FROM")))
            {
                Variable variable;
                int valueEnd = item.Count >= 2 && item[item.Count - 2].Is("AS") ? item.Count - 2 : item.Count;
                string kind = null;
                if (valueEnd == 1 && item[0].Kind == TokenKind.Variable && scope.TryGetValue(item[0].Text, out variable) && variable.TableName == null)
                    kind = variable.Kind;
                else if (item[0].Is("CAST") && valueEnd >= 4 && item[1].Kind == TokenKind.Open && Close(item, 1) == valueEnd - 1)
                {
                    int asAt = item.FindLastIndex(valueEnd - 1, x => x.Is("AS"));
                    kind = SqlValues.Kind(item[asAt + 1].Text);
                }
                else if (item[0].Is("CONVERT") && valueEnd >= 4 && item[1].Kind == TokenKind.Open && Close(item, 1) == valueEnd - 1)
                    kind = SqlValues.Kind(item[2].Text);
                kinds.Add(kind);
            }
            return kinds;
        }

        ResultItem Query(List<Token> t, Dictionary<string, Variable> scope, List<string> kinds = null)
        {
            var result = new ResultItem { Columns = new List<Column>(), Rows = new List<object[]>() };
            var declared = new List<string>();
            using (var command = Command(t, 0, t.Count, scope))
            {
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            result.Columns.Add(new Column { Name = reader.GetName(i) });
                            declared.Add(reader.GetDataTypeName(i));
                        }
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                object value = reader.GetValue(i);
                                row[i] = value is DBNull ? null : value;
                            }
                            result.Rows.Add(row);
                        }
                    }
                }
                catch (SqliteException e) { throw Translate(e); }
            }
            for (int i = 0; i < result.Columns.Count; i++)
            {
                var values = result.Rows.Select(r => r[i]).Where(v => v != null).ToList();
                string kind = kinds != null && kinds.Count == result.Columns.Count && kinds[i] != null && string.IsNullOrEmpty(declared[i]) ? kinds[i] : ColumnKind(declared[i], values);
                bool isLong = values.Any(v => v is string && ((string)v).Length > 4000 || v is byte[] && ((byte[])v).Length > 8000);
                result.Columns[i].Kind = kind;
                result.Columns[i].Type = TdsType.ForColumn(kind, isLong);
                if (kind == "decimal")
                {
                    int comma = (declared[i] ?? "").IndexOf(',');
                    if (comma > 0) result.Columns[i].Type.Scale = byte.Parse(declared[i].Substring(comma + 1).TrimEnd(')', ' '));
                }
                foreach (var row in result.Rows)
                    row[i] = SqlValues.Coerce(row[i], kind);
            }
            return result;
        }

        static string ColumnKind(string declared, List<object> values)
        {
            if (!string.IsNullOrEmpty(declared))
            {
                string kind = SqlValues.Kind(declared);
                // An int column holding a value outside Int32 range is reported as bigint. A
                // result's column types can so depend on its rows, unlike SQL Server, where they
                // follow the declaration.
                if (kind == "int" && values.Any(v => Convert.ToInt64(v) > int.MaxValue || Convert.ToInt64(v) < int.MinValue))
                    return "bigint";
                return kind;
            }
            if (values.Count == 0) return "int";
            object first = values[0];
            if (first is long || first is int)
                return values.All(v => v is long || v is int) && values.All(v => Convert.ToInt64(v) <= int.MaxValue && Convert.ToInt64(v) >= int.MinValue) ? "int" : values.All(v => v is long || v is int) ? "bigint" : "float";
            if (first is double || first is float) return "float";
            if (first is byte[]) return "varbinary";
            if (first is DateTime) return "datetime";
            if (first is bool) return "bit";
            if (first is decimal) return "decimal";
            if (first is Guid) return "uniqueidentifier";
            return "nvarchar";
        }

        /// <summary>
        /// Only the SQLite messages listed below get a SQL Server error number. All others become
        /// 50000 carrying SQLite's own text.
        /// </summary>
        static SqlError Translate(SqliteException e)
        {
            string message = e.Message;
            int at = message.IndexOf("\r\n");
            string detail = at >= 0 ? message.Substring(at).Trim() : message;
            if (detail.StartsWith("no such table: "))
                return new SqlError(208, "Invalid object name '" + detail.Substring(15) + "'.");
            if (detail.StartsWith("no such column: "))
                return new SqlError(207, "Invalid column name '" + detail.Substring(16) + "'.");
            if (detail.StartsWith("UNIQUE constraint failed") || detail.Contains("PRIMARY KEY"))
                return new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE constraint: " + detail + ".") { Class = 14 };
            if (detail.StartsWith("NOT NULL constraint failed: "))
                return new SqlError(515, "Cannot insert the value NULL into column '" + detail.Substring(28) + "'; column does not allow nulls. INSERT fails.");
            if (detail.Contains("already exists"))
                return new SqlError(2714, "There is already an object named " + detail + " in the database.");
            if (detail.Contains("syntax error"))
                return new SqlError(102, "Incorrect syntax: " + detail);
            return new SqlError(50000, detail);
        }

        SqliteCommand Command(List<Token> t, int start, int end, Dictionary<string, Variable> scope)
        {
            var command = new SqliteCommand(db);
            int? limit;
            command.CommandText = TranslateTokens(t, start, end, scope, command, out limit);
            if (limit.HasValue) command.CommandText += " LIMIT " + limit.Value;
            log("    sqlite: " + command.CommandText);
            return command;
        }

        string TableName(Token token, Dictionary<string, Variable> scope)
        {
            Variable variable;
            if (token.Kind == TokenKind.Variable && scope.TryGetValue(token.Text, out variable) && variable.TableName != null)
                return variable.TableName;
            return token.Text.Split('.').Last();
        }

        static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Kind == TokenKind.Open) depth++;
                if (t[i].Kind == TokenKind.Close && --depth == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax: missing ')'.");
        }

        static int FindTopLevel(List<Token> t, int start, string word)
        {
            int depth = 0;
            for (int i = start; i < t.Count; i++)
            {
                if (t[i].Kind == TokenKind.Open) depth++;
                else if (t[i].Kind == TokenKind.Close) depth--;
                else if (depth == 0 && t[i].Is(word)) return i;
            }
            return t.Count;
        }

        static List<List<Token>> SplitTopLevel(List<Token> t, int start, int end)
        {
            var parts = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            for (int i = start; i < end; i++)
            {
                if (t[i].Kind == TokenKind.Open) depth++;
                if (t[i].Kind == TokenKind.Close) depth--;
                if (depth == 0 && t[i].Kind == TokenKind.Comma) { parts.Add(new List<Token>()); continue; }
                parts[parts.Count - 1].Add(t[i]);
            }
            return parts.Where(p => p.Count > 0).ToList();
        }

        static string SqliteType(string sqlType)
        {
            switch (SqlValues.Kind(sqlType))
            {
                case "tinyint": case "smallint": case "int": case "bigint": case "bit": return "INTEGER";
                case "float": case "real": case "decimal": return "REAL";
                case "varbinary": return "BLOB";
                default: return "TEXT";
            }
        }

        /// <summary>
        /// T-SQL tokens to SQLite text, binding the variables as parameters of the command.
        /// </summary>
        string TranslateTokens(List<Token> t, int start, int end, Dictionary<string, Variable> scope, SqliteCommand command, out int? limit)
        {
            limit = null;
            var text = new StringBuilder();
            var functions = new Stack<string>();
            for (int i = start; i < end; i++)
            {
                Token token = t[i];
                string next = i + 1 < end ? t[i + 1].Upper : "";
                string piece;
                switch (token.Kind)
                {
                    case TokenKind.Variable:
                    {
                        Variable variable;
                        if (!scope.TryGetValue(token.Text, out variable))
                            throw new SqlError(137, "Must declare the scalar variable \"" + token.Text + "\".");
                        if (variable.TableName != null)
                            piece = "temp.\"" + variable.TableName + "\"";
                        else
                        {
                            piece = "@v" + command.Parameters.Count;
                            command.Parameters.AddWithValue(piece, SqlValues.ToSqlite(variable.Value));
                        }
                        break;
                    }
                    case TokenKind.SystemVariable:
                        switch (token.Upper)
                        {
                            case "@@TRANCOUNT": piece = TranCount.ToString(); break;
                            case "@@IDENTITY": piece = identity == null ? "NULL" : identity.ToString(); break;
                            case "@@ROWCOUNT": piece = rowCount.ToString(); break;
                            // @@ERROR is always 0 here. In SQL Server it is the error number of
                            // the previous statement.
                            case "@@ERROR": piece = "0"; break;
                            // @@SPID is a fixed 51 for every connection, unlike SQL Server's
                            // per-session id.
                            case "@@SPID": piece = "51"; break;
                            default: throw new SqlError(137, "The SQL Server stand-in does not support " + token.Text + ".");
                        }
                        break;
                    case TokenKind.String:
                        piece = "'" + token.Text.Replace("'", "''") + "'";
                        break;
                    case TokenKind.Quoted:
                        piece = "\"" + token.Text + "\"";
                        break;
                    case TokenKind.Number:
                        piece = token.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? "X'" + token.Text.Substring(2) + "'" : token.Text;
                        break;
                    case TokenKind.Open:
                        functions.Push(i > start && t[i - 1].Kind == TokenKind.Word ? t[i - 1].Upper : "");
                        piece = "(";
                        break;
                    case TokenKind.Close:
                        if (functions.Count > 0) functions.Pop();
                        piece = ")";
                        break;
                    case TokenKind.Symbol:
                        piece = token.Text;
                        // + becomes SQLite's || only when a neighbouring token is a string literal
                        // or an nvarchar variable. Between two text columns it stays +, which
                        // SQLite evaluates as numbers, while SQL Server would concatenate.
                        if (piece == "+" && (IsText(t, i - 1, scope) || IsText(t, i + 1, scope))) piece = "||";
                        if (piece == "!=") piece = "<>";
                        break;
                    case TokenKind.Word:
                        piece = token.Text;
                        switch (token.Upper)
                        {
                            case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP":
                                // GETDATE and the like become local-time text with fractional
                                // seconds, not a datetime value as in SQL Server.
                                piece = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
                                if (next == "(") i += 2;
                                break;
                            case "GETUTCDATE": case "SYSUTCDATETIME":
                                piece = "strftime('%Y-%m-%d %H:%M:%f', 'now')";
                                if (next == "(") i += 2;
                                break;
                            case "SCOPE_IDENTITY":
                                piece = identity == null ? "NULL" : identity.ToString();
                                i += 2;
                                break;
                            case "ISNULL": piece = "IFNULL"; break;
                            // LENGTH counts trailing spaces, which SQL Server's LEN leaves out.
                            case "LEN": piece = "LENGTH"; break;
                            case "OBJECT_ID":
                            {
                                int close = Close(t, i + 1);
                                // Gives 1 for an existing table of that name and NULL otherwise,
                                // ignoring the schema and the type argument. SQL Server's
                                // OBJECT_ID returns the object's id and also finds views,
                                // procedures and other objects.
                                piece = "(SELECT 1 FROM sqlite_master WHERE type = 'table' AND lower(name) = lower('" + t[i + 2].Text.Split('.').Last().Trim('[', ']').Replace("'", "''") + "'))";
                                i = close;
                                break;
                            }
                            case "KEY_GUID":
                            {
                                int close = Close(t, i + 1);
                                string guid;
                                piece = openKeys.TryGetValue(t[i + 2].Text, out guid) ? "'" + guid + "'" : "NULL";
                                i = close;
                                break;
                            }
                            case "CONVERT":
                            {
                                int close = Close(t, i + 1);
                                var arguments = SplitTopLevel(t, i + 2, close);
                                int? unused;
                                string value = TranslateTokens(arguments[1], 0, arguments[1].Count, scope, command, out unused);
                                // CONVERT's style argument is ignored and the type's length is
                                // lost, so CONVERT(nvarchar(10), x) doesn't truncate and date
                                // styles don't apply.
                                piece = "CAST(" + value + " AS " + SqliteType(arguments[0][0].Text) + ")";
                                i = close;
                                break;
                            }
                            case "AS":
                                if (functions.Count > 0 && functions.Peek() == "CAST" && i + 1 < end)
                                {
                                    // The type's length in parentheses is skipped, so CAST doesn't
                                    // truncate as SQL Server would.
                                    piece = "AS " + SqliteType(t[i + 1].Text);
                                    i++;
                                    if (i + 1 < end && t[i + 1].Kind == TokenKind.Open) i = Close(t, i + 1);
                                }
                                break;
                            case "TOP":
                                // TOP n becomes a single LIMIT added at the end of the whole
                                // statement text. A TOP inside a subquery therefore limits the
                                // outer statement instead.
                                if (next == "(") { limit = int.Parse(t[i + 2].Text); i += 3; }
                                else { limit = int.Parse(t[i + 1].Text); i++; }
                                piece = "";
                                break;
                            case "WITH":
                                if (next == "(" && i + 2 < end && LockHints.Contains(t[i + 2].Text)) { i = Close(t, i + 1); piece = ""; }
                                break;
                        }
                        break;
                    default:
                        piece = token.Text;
                        break;
                }
                if (text.Length > 0 && piece.Length > 0 && !(piece == "(" && text[text.Length - 1] != ' ' && i > start && t[i - 1].Kind == TokenKind.Word) && piece != ")" && piece != "," && text[text.Length - 1] != '(' && !(piece.StartsWith(".") || text[text.Length - 1] == '.'))
                    text.Append(' ');
                text.Append(piece);
            }
            return text.ToString();
        }

        bool IsText(List<Token> t, int i, Dictionary<string, Variable> scope)
        {
            if (i < 0 || i >= t.Count) return false;
            if (t[i].Kind == TokenKind.String) return true;
            Variable variable;
            return t[i].Kind == TokenKind.Variable && scope.TryGetValue(t[i].Text, out variable) && variable.Kind == "nvarchar";
        }
    }
}
