using System;
using System.IO;
using GarmeTor.Data;

namespace GarmeTor.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started in-process on a free port over a temporary data folder;
    /// each test takes a database of its own.
    /// </summary>
    public sealed class SqlStandIn : IDisposable
    {
        public const string Password = "Stand-in sa 1!";
        readonly TempFolder data = new TempFolder();
        public readonly GarmeTor.StandIns.SqlServer.SqlServer Server;

        public SqlStandIn()
        {
            Server = new GarmeTor.StandIns.SqlServer.SqlServer(0, data.Path, Password);
            Server.Start();
        }

        public string ConnectionString(string database, string password = Password)
        {
            return string.Format("Server=127.0.0.1,{0};Database={1};User ID=sa;Password={2};Integrated Security=False;Pooling=false", Server.Port, database, password);
        }

        /// <summary>
        /// A new database with the schema from sql/ loaded through Connection.ExecuteSql.
        /// </summary>
        public Connection OpenNewDatabase(bool withSchema = true)
        {
            var connection = new Connection(ConnectionString("PracData_" + Guid.NewGuid().ToString("N").Substring(0, 10)));
            connection.Open();
            if (withSchema)
                connection.ExecuteSql(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(SqlStandIn).Assembly.Location), "schema.sql")));
            return connection;
        }

        public void Dispose()
        {
            Server.Dispose();
            data.Dispose();
        }
    }
}
