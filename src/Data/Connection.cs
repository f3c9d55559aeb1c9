/*
 * Runs SQL Server commands through a wrapped SqlConnection, with instance helpers that work on one
 * open connection and static helpers that open a new connection per call from a settings subkey.
 * The instance methods build their commands through MakeSqlCommand, which sets the timeout and
 * transaction and widens some parameter sizes. Most of them detach the parameters after execution
 * so the same SqlParameter objects can be reused. The static helpers build the connection string
 * through MakeConnectionString, and most of them retry once on a fresh connection when a
 * SqlException numbered 233 or 10054 occurs. Open retries a failed SQL login once, with a password
 * fetched again through LicenseClient. OpenResult hands the connection, transaction, command and
 * reader from the OpenNewConnection_ helpers to the caller, who must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Threading.Tasks;

namespace GarmeTor.Data
{
	/// <summary>
	/// Holds one SqlConnection in _connection, and the instance methods run their commands on it.
	/// The static methods create, open and release their own Connection for each call. Disposing a
	/// Connection disposes the wrapped SqlConnection, and that includes one passed in through the
	/// constructor.
	/// </summary>
	public class Connection : IDisposable
	{
		protected SqlConnection						_connection;
		/// <summary>
		/// Both defaults are read from the registry once, when the class is first used, and keep
		/// that value for the life of the process. A non-numeric registry value makes int.Parse
		/// throw during type initialization, and that surfaces as a TypeInitializationException on
		/// first use of the class.
		/// </summary>
		private static readonly int						_defConnectionTimeout					=			GetDefaultConnectionTimeout();
		private static readonly int						_defCommandTimeout						=			GetDefaultCommandTimeout();
		public   static int								DefaultConnectionTimeout
			                                            {
				                                            get {
					                                            return _defConnectionTimeout;
				                                            }
			                                            }
		private static int								GetDefaultConnectionTimeout()
															{
																// The registry value is turned into text. Null or
																// empty text means no override, so 15 seconds is
																// used; otherwise the text must be a whole number,
																// so "30" gives 30.
																string connectionTimeout = DockInfo.GetLocalMachineRegistryValue("", "ConnectionTimeout").ToString();

																if (string.IsNullOrEmpty(connectionTimeout)) {
																	// The Default is 15, If it has not been overwritten.
																	return 15;
																}
																else {
																	return int.Parse(connectionTimeout);
																}
															}
		public   static int								DefaultCommandTimeout
			                                            {
				                                            get {
					                                            return _defCommandTimeout;
				                                            }
			                                            }
		private static int								GetDefaultCommandTimeout()
															{
																// Same pattern as the connection timeout, with 60 as
																// the fallback. A stored "0" is passed through
																// unchanged, and for a SqlCommand a timeout of 0
																// means no limit.
																string commandTimeout = DockInfo.GetLocalMachineRegistryValue("", "CommandTimeout").ToString();

																if (string.IsNullOrEmpty(commandTimeout)) {
																	// The Default is 60, if it has not been overwritten
																	return 60;
																}
																else {
																	return int.Parse(commandTimeout);
																}
															}

		/// <summary>
		/// Uses the registry-backed default connection timeout.
		/// </summary>
		public	 static SqlConnectionStringBuilder			MakeConnectionString(string subkey)
															{
																return MakeConnectionString(subkey, DefaultConnectionTimeout);
															}
		/// <summary>
		/// Builds connection settings for a subkey. The database comes from DockInfo. The server is
		/// the configured IP address when the connection type equals "IP" exactly (an ordinal,
		/// case-sensitive compare), and the server name otherwise. The security setting chooses
		/// between the two private builders below.
		/// </summary>
		public   static SqlConnectionStringBuilder			MakeConnectionString(string subkey, int connectionTimeout)
															{
																string database = DockInfo.GetDatabase(subkey);
																string server;

																if (DockInfo.GetConnectionType(subkey) == "IP") {
																	server = DockInfo.GetSqlServerIP(subkey);
																}
																else {
																	server = DockInfo.GetSqlServerName(subkey);
																}

																if (DockInfo.UseSqlIntegratedSecurity(subkey)) {
																	return MakeConnectionStringForIntegratedSecurity(server, database, connectionTimeout);
																}
																else {
																	// The password is looked up only on the
																	// non-integrated path, through DockInfo; Open's
																	// login retry later fetches it again through
																	// LicenseClient.
																	string login = DockInfo.GetDatabasePasswordForSubkey(subkey);
																	return MakeConnectionStringForSAPassword(server, database, login, connectionTimeout);
																}
															}
		/// <summary>
		/// Sets Trusted_Connection and Integrated Security to SSPI, so Windows credentials are
		/// used. A "user id" entry is written, but no password is set here.
		/// </summary>
		private static SqlConnectionStringBuilder			MakeConnectionStringForIntegratedSecurity(string server, string dbName, int connectionTimeout)
															{
																SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
																connectionStringBuilder["user id"]					= "sa";
																connectionStringBuilder["server"]					= server;
																connectionStringBuilder["Trusted_Connection"]		= "yes";
																connectionStringBuilder["database"]					= dbName;
																connectionStringBuilder["Integrated Security"]		= "SSPI";
																connectionStringBuilder["Persist Security Info"]	= "True";
																connectionStringBuilder["connection timeout"]		= connectionTimeout;
																return connectionStringBuilder;
															}
		/// <summary>
		/// Uses the same keys as the integrated builder, but with Integrated Security set to
		/// "False" and the password supplied. Persist Security Info keeps the password in
		/// ConnectionString after the connection opens.
		/// </summary>
		private static SqlConnectionStringBuilder			MakeConnectionStringForSAPassword(string server, string dbName, string password, int connectionTimeout)
															{
																SqlConnectionStringBuilder connectionStringBuilder	= new SqlConnectionStringBuilder();
																connectionStringBuilder["user id"]					= "sa";
																connectionStringBuilder["password"]					= password;
																connectionStringBuilder["server"]					= server;
																connectionStringBuilder["Trusted_Connection"]		= "yes";
																connectionStringBuilder["database"]					= dbName;
																connectionStringBuilder["Integrated Security"]		= "False";
																connectionStringBuilder["Persist Security Info"]	= "True";
																connectionStringBuilder["connection timeout"]		= connectionTimeout;
																return connectionStringBuilder;
															}

		/// <summary>
		/// Returns true only when "Integrated Security" is present, non-null, a string, and exactly
		/// "SSPI" (case-sensitive). A missing key, a non-string value, or other text such as "sspi"
		/// or "True" all give false. Open and UpdateConnectionStringWithNewSAPassword use this
		/// result to decide whether to attempt a password refresh.
		/// </summary>
		private bool										DoesConnectionStringContainIntegratedSecurity(SqlConnectionStringBuilder connectionStringBuilder)
															{
																object isIntegratedSecurityValue = "";
																if (connectionStringBuilder.TryGetValue("Integrated Security", out isIntegratedSecurityValue)) {
																	if (isIntegratedSecurityValue != null) {
																		if (isIntegratedSecurityValue.GetType() == typeof(string)) {
																			string isIntegratedSecurityValueAsString = (string)isIntegratedSecurityValue;
																			if (isIntegratedSecurityValueAsString == "SSPI") {
																				return true;
																			}
																		}
																	}
																}

																return false;
															}

		/// <summary>
		/// Creates a SqlConnection with no connection string, so one has to be set through the
		/// SqlConnection property before Open is called.
		/// </summary>
		public										Connection()
															{
																_connection							= new SqlConnection();
															}
		/// <summary>
		/// Keeps a reference to the given SqlConnection, so Close, Dispose and Open's login retry
		/// all act on the caller's instance.
		/// </summary>
		public										Connection(SqlConnection connection)
															{
																_connection							= connection;
															}
		public										Connection(SqlConnectionStringBuilder connectionStringBuilder)
															{
																_connection							= new SqlConnection(connectionStringBuilder.ConnectionString);
															}
		public										Connection(string connectionString)
															{
																_connection							= new SqlConnection(connectionString);
															}
		/// <summary>
		/// After a successful login retry in Open, this returns the replacement SqlConnection
		/// rather than the one originally wrapped.
		/// </summary>
		public								SqlConnection	SqlConnection
			                                            {
				                                            get {
					                                            return _connection;
				                                            }
			                                            }
		/// <summary>
		/// Opens the connection. On a SqlException, the password is refreshed and one new
		/// SqlConnection is opened in place of the old one, but only when the connection string
		/// does not use integrated security and the message contains "login failed" in any letter
		/// case. Every other SqlException, including a login failure under integrated security, is
		/// rethrown. An exception from the second Open escapes the catch unchanged.
		/// </summary>
		public		 void							Open()
															{
																try {
																	_connection.Open();
																}
																catch (SqlException ex) {
																	// The current connection string is parsed back into
																	// a builder so its security setting can be checked
																	// and its password replaced.
																	SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_connection.ConnectionString);
																	if (!DoesConnectionStringContainIntegratedSecurity(connectionStringBuilder)) {
																        if (ex.Message.ToLower().IndexOf("login failed", 0, StringComparison.InvariantCultureIgnoreCase) != -1) {
																            // Our connection string used an SA password that no longer matches the SA password on the SQL db.
																            // We need to try to switch in the appropriate SA password and try again
																            SqlConnectionStringBuilder newConnectionStringBuilder = UpdateConnectionStringWithNewSAPassword(connectionStringBuilder);
																            try {
																		        // The old SqlConnection is disposed before it is
																		        // replaced; any exception from disposing is
																		        // swallowed so the retry still runs.
																		        _connection.Dispose();
																	        }
																	        catch (Exception) {}
																            // The replacement takes over _connection, so later
																            // commands and the SqlConnection property use the
																            // refreshed password.
																            _connection = new SqlConnection(newConnectionStringBuilder.ConnectionString);

																	        _connection.Open();
																	        return;
																        }
																    }
																	throw ex;
																}
															}
        /// <summary>
        /// Refreshes the password inside the given builder and returns that same builder, changed
        /// in place. The database name is read from "database", falling back to "Initial Catalog",
        /// and is mapped back to a subkey. The password for that subkey is forgotten and then
        /// fetched again from LicenseClient. Under integrated security the builder comes back
        /// untouched. When no database name is found, an Exception quoting the connection string is
        /// thrown.
        /// </summary>
        private SqlConnectionStringBuilder				UpdateConnectionStringWithNewSAPassword(SqlConnectionStringBuilder connectionStringBuilder)
                                                            {
                                                                if (DoesConnectionStringContainIntegratedSecurity(connectionStringBuilder)) 
                                                                    return connectionStringBuilder;

                                                                object database = "";
                                                                connectionStringBuilder.TryGetValue("database", out database);
                                                                // A null or empty value under "database" falls
                                                                // through to the "Initial Catalog" lookup.
                                                                if (database == null || string.IsNullOrEmpty((string)database)) {
                                                                    connectionStringBuilder.TryGetValue("Initial Catalog", out database);
                                                                }
                                                                if (database == null || string.IsNullOrEmpty((string)database)) {
                                                                    throw new Exception("UpdateConnectionStringWithNewSAPassword failed to find a database name in the connection string: " + connectionStringBuilder.ConnectionString);
                                                                }

                                                                // The subkey is derived from the database name found
                                                                // in the connection string, so the database name
                                                                // must map back to a subkey known to DockInfo.
                                                                string subkey = DockInfo.GetSubkey((string)database);
                                                                LicenseClient.ForgetDatabasePasswordForSubkey(subkey);
                                                                string password = LicenseClient.GetDatabasePasswordForSubkey(subkey);
                                                                connectionStringBuilder["password"] = password;

                                                                return connectionStringBuilder;
                                                            }
		/// <summary>
		/// Unlike Open, this has no login-failure retry, so a stale password surfaces directly as
		/// the SqlException.
		/// </summary>
		public async	Task							OpenAsync()
															{
																await _connection.OpenAsync();
															}
		/// <summary>
		/// Closes the SqlConnection but keeps the object, so Open may be called again; Dispose is
		/// what releases it.
		/// </summary>
		public		 void							Close()
															{
																_connection.Close();
															}
		public		 void							Dispose()
															{
																_connection.Dispose();
															}

		/// <summary>
		/// Copies every row of the DataTable into targetTableName under the given transaction,
		/// which may be null. The SqlBulkCopy is disposed whether the copy completes or throws.
		/// </summary>
		public		 void							BulkInsertData(SqlTransaction transaction, string targetTableName, string[] targetColumnNames, DataTable sourceData)
															{
																using (SqlBulkCopy destination = PrepareStandardSqlBulkCopy(transaction, targetTableName, targetColumnNames)) {
																	destination.WriteToServer(sourceData);
																}                        				
															}
		/// <summary>
		/// Same as the DataTable overload, but rows are streamed from the IDataReader, which the
		/// caller still owns after the copy.
		/// </summary>
		public		 void							BulkInsertData(SqlTransaction transaction, string targetTableName, string[] targetColumnNames, IDataReader sourceData)
															{
																using (SqlBulkCopy destination = PrepareStandardSqlBulkCopy(transaction, targetTableName, targetColumnNames)) {
																	destination.WriteToServer(sourceData);
																}                        				
															}
		/// <summary>
		/// Creates a SqlBulkCopy on _connection that takes a table lock, joins the transaction, and
		/// maps source column i to targetColumnNames[i]. For names {"Id","Name"}, source column 0
		/// goes to Id and column 1 goes to Name, and source columns past the end of the array get
		/// no mapping. The caller owns the returned object and must dispose it.
		/// </summary>
		protected	SqlBulkCopy							PrepareStandardSqlBulkCopy(SqlTransaction transaction, string targetTableName, string[] targetColumnNames)
															{
																SqlBulkCopy destination						=			new SqlBulkCopy(_connection, SqlBulkCopyOptions.TableLock, transaction);
																try {
																	destination.BulkCopyTimeout				=			0; // Means, wait as long as it takes for this to complete, because it's usual case that it will take awhile
																	destination.DestinationTableName		=			targetTableName;

																	for (int i = 0; i < targetColumnNames.Length; i++) {
																		destination.ColumnMappings.Add(i, targetColumnNames[i]);
																	}

																	return destination;		
																}
																catch {
																	destination.Close();
																	throw;
																}
															}

		/// <summary>
		/// Runs sql as text, with no transaction, CommandBehavior.Default and the default command
		/// timeout.
		/// </summary>
		public		DataReader							CreateRecordset(string sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(CommandBehavior.Default, sql, parameters);
															}
		/// <summary>
		/// Wraps sql so it runs under snapshot isolation when no transaction is open, then resets
		/// the session to READ COMMITTED. With "SELECT 1" and true, the batch is the IF block, then
		/// " SELECT 1 ", then the SET line. The reset line is appended even when
		/// useSnapshotIsolation is false. It is also appended inside an open transaction, where the
		/// IF skips the snapshot switch.
		/// </summary>
		public		DataReader							CreateRecordset(string sql, bool useSnapshotIsolation, params SqlParameter[] parameters)
															{
                                                                String snapshotWrapper = useSnapshotIsolation ? "IF (@@TRANCOUNT = 0) BEGIN\r\n\tSET TRANSACTION ISOLATION LEVEL SNAPSHOT\r\nEND\r\n\r\n" : "";
                                                                String snapshotRestore = "\r\n\r\nSET TRANSACTION ISOLATION LEVEL READ COMMITTED\r\n";
                                                                String newSql = String.Format("{0} {1} {2}", snapshotWrapper, sql, snapshotRestore);
																return CreateRecordset(CommandBehavior.Default, newSql, parameters);
															}
		/// <summary>
		/// Asynchronous form with no transaction and the default timeout.
		/// </summary>
		public async	Task<DataReader>					CreateRecordsetAsync(string sql, params SqlParameter[] parameters)
															{
																return await CreateRecordsetAsync(CommandBehavior.Default, sql, parameters);
															}
		/// <summary>
		/// Runs sql as text inside the given transaction, which has to belong to this connection
		/// for the command to run.
		/// </summary>
		public		DataReader							CreateRecordset(SqlTransaction transaction, string sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(CommandBehavior.Default, transaction, CommandType.Text, sql, DefaultCommandTimeout, parameters);
															}
		public		DataReader							CreateRecordset(CommandBehavior behavior, string sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(behavior, null, CommandType.Text, sql, DefaultCommandTimeout, parameters);
															}
		public async	Task<DataReader>					CreateRecordsetAsync(CommandBehavior behavior, string sql, params SqlParameter[] parameters)
															{
																return await CreateRecordsetAsync(behavior, null, CommandType.Text, sql, DefaultCommandTimeout, parameters);
															}
		public		DataReader							CreateRecordset(CommandBehavior behavior, SqlTransaction transaction, CommandType commandType, string sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(behavior, transaction, commandType, sql, DefaultCommandTimeout, parameters);
															}
		/// <summary>
		/// Builds the command through MakeSqlCommand and wraps the resulting SqlDataReader in a
		/// DataReader. Disposing the command does not close that reader, so the caller must dispose
		/// the returned DataReader. The finally block detaches the parameters whether execution
		/// succeeded or not, because a SqlParameter can belong to only one SqlParameterCollection
		/// at a time. The caller can therefore reuse the same parameter objects.
		/// </summary>
		public		DataReader							CreateRecordset(CommandBehavior behavior, SqlTransaction transaction, CommandType commandType, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																using (SqlCommand command	= MakeSqlCommand(commandType, transaction, sql, commandTimeout, parameters)) {
																	try {
																		return new DataReader(command.ExecuteReader(behavior));
																	}
																	catch (Exception) {
																		throw;
																	}
																	finally {
																		if (command.Parameters != null && command.Parameters.Count > 0) {
																			command.Parameters.Clear();
																		}
																	}
																}
															}
		/// <summary>
		/// Asynchronous form. The parameters are detached and the command disposed only after the
		/// awaited ExecuteReaderAsync finishes.
		/// </summary>
		public	  async Task<DataReader>					CreateRecordsetAsync(CommandBehavior behavior, SqlTransaction transaction, CommandType commandType, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																using (SqlCommand command				= MakeSqlCommand(commandType, transaction, sql, commandTimeout, parameters)) {
																	try {
																		return new DataReader(await command.ExecuteReaderAsync(behavior));
																	}
																	catch (Exception) {
																		throw;
																	}
																	finally {
																		if (command.Parameters != null && command.Parameters.Count > 0) {
																			command.Parameters.Clear();
																		}
																	}
																}
															}
		public		Version								GetDatabaseVersion()
															{
																string sql	= "\r\nIF OBJECT_ID ('UpgradeT', 'U') IS NOT NULL\r\n\tSELECT Name AS Version FROM UpgradeT WHERE Name LIKE 'Version - %'\r\n";

																using (DataReader versionRecordset = CreateRecordset(sql)) {
																	List<Version> versions			= new List<Version>() {new Version(0,0,0,0)};
																	while (versionRecordset.Read()) {
																		try {
																			// The prefix is removed and the rest is parsed as a
																			// Version. Text that does not parse, such as "7"
																			// (Version needs two to four parts) or "abc",
																			// throws, and the empty catch skips that row.
																			versions.Add(new Version(versionRecordset.Get<string>("Version").Replace("Version - ", "")));
																		}
																		catch (Exception) {
																		}
																	}
																	versions.Sort();
																	return versions[versions.Count-1];
																}
															}

		/// <summary>
		/// Runs a non-query as text, with no transaction and the default timeout, and returns
		/// ExecuteNonQuery's affected-row count.
		/// </summary>
		public		int									ExecuteSql(string sql, params SqlParameter[] parameters)
															{
																return ExecuteSql(CommandType.Text, null, sql, DefaultCommandTimeout, parameters);
															}
		public		int									ExecuteSql(string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																return ExecuteSql(CommandType.Text, null, sql, commandTimeout, parameters);
															}
		public async	Task<int>						ExecuteSqlAsync(string sql, params SqlParameter[] parameters)
															{
																return await ExecuteSqlAsync(CommandType.Text, null, sql, DefaultCommandTimeout, parameters);
															}
		public		int									ExecuteSql(SqlTransaction transaction, string sql, params SqlParameter[] parameters)
															{
																return ExecuteSql(CommandType.Text, transaction, sql, DefaultCommandTimeout, parameters);
															}
		/// <summary>
		/// Core non-query path. It builds the command through MakeSqlCommand, returns
		/// ExecuteNonQuery's count, and detaches the parameters in finally so the caller's
		/// SqlParameter objects can be reused.
		/// </summary>
		public		int									ExecuteSql(CommandType commandType, SqlTransaction transaction, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																using (SqlCommand command		= MakeSqlCommand(commandType, transaction, sql, commandTimeout, parameters)) {
																	try {
																		return command.ExecuteNonQuery();
																	}
																	catch (Exception) {
																		throw;
																	}
																	finally {
																		if (command.Parameters != null && command.Parameters.Count > 0) {
																			command.Parameters.Clear();
																		}
																	}
																}
															}
		/// <summary>
		/// Asynchronous form; the parameters are detached after the awaited ExecuteNonQueryAsync
		/// completes or fails.
		/// </summary>
		public async	Task<int>							ExecuteSqlAsync(CommandType commandType, SqlTransaction transaction, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																using (SqlCommand command		= MakeSqlCommand(commandType, transaction, sql, commandTimeout, parameters)) {
																	try {
																		return await command.ExecuteNonQueryAsync();
																	}
																	catch (Exception) {
																		throw;
																	}
																	finally {
																		if (command.Parameters != null && command.Parameters.Count > 0) {
																			command.Parameters.Clear();
																		}
																	}
																}
															}

		/// <summary>
		/// Strict scalar read with the default timeout and default behavior; it throws when no
		/// value is found.
		/// </summary>
		public		T									GetScalar<T>(string sql, params SqlParameter[] parameters)
															{
																return GetScalar<T>(DefaultCommandTimeout, sql, parameters);
															}
		public		T									GetScalar<T>(int commandTimeout, string sql, params SqlParameter[] parameters)
															{
																return GetScalar<T>(CommandBehavior.Default, commandTimeout, sql, parameters);
															}
		/// <summary>
		/// Returns the single value of a result that must have exactly one visible column, exactly
		/// one row and no further result set. No row throws SqlNotFilledException, and a NULL value
		/// throws SqlNullValueException. A second row, a second result set, or a column count other
		/// than one throws Exception. The command never has a transaction set.
		/// </summary>
		public		T									GetScalar<T>(CommandBehavior behavior, int commandTimeout, string sql, params SqlParameter[] parameters)
															{
																using (SqlCommand command	= MakeSqlCommand(sql, commandTimeout, parameters)) {
																	try {
																		using (DataReader reader			= new DataReader(command.ExecuteReader(behavior))) {
																			if (reader.VisibleFieldCount == 1) {
																				if (reader.Read()) {
																					if (!reader.IsDBNull(0)) {
																						object result		= reader.GetValue(0);
																						// Read here moves past the first row. If it returns
																						// false, NextResult checks for another result set,
																						// and the value is returned only when both return
																						// false. So "SELECT 1; SELECT 2" throws the
																						// multi-record error.
																						if (!reader.Read() && !reader.NextResult()) {
																							// The cast unboxes the value, so T must match the
																							// stored type. An int column read with
																							// GetScalar<long> throws InvalidCastException, while
																							// GetScalar<int> or GetScalar<int?> succeeds.
																							return (T)result;
																						}
																						else {
																							throw new Exception("Cannot retrieve scalar value from multi-record dataset!");
																						}
																					}
																					else {
																						throw new SqlNullValueException();
																					}
																				}
																				else {
																					throw new SqlNotFilledException("Cannot retrieve scalar value from empty dataset!");
																				}
																			}
																			else {
																				throw new Exception("Cannot retrieve scalar value from dataset with " + reader.VisibleFieldCount.ToString() + " columns!");
																			}
																		}
																	}
																	catch (Exception) {
																		throw;
																	}
																	finally {
																		if (command.Parameters != null && command.Parameters.Count > 0) {
																			command.Parameters.Clear();
																		}
																	}
																}
															}
		/// <summary>
		/// Lenient scalar read with the default timeout; it returns defaultValue instead of
		/// throwing when there is no row or the value is NULL.
		/// </summary>
		public		T									GetScalar<T>(string sql, T defaultValue, params SqlParameter[] parameters)
															{
																return GetScalar<T>(sql, defaultValue, DefaultCommandTimeout, parameters);
															}
		public		T									GetScalar<T>(string sql, T defaultValue, int commandTimeout, params SqlParameter[] parameters)
															{
																return GetScalar<T>(CommandBehavior.Default, sql, defaultValue, commandTimeout, parameters);
															}
		/// <summary>
		/// Makes the same checks as the strict GetScalar, except that no row or a NULL value gives
		/// defaultValue. Multiple rows, another result set, or a column count other than one still
		/// throw. For example, "SELECT Name FROM T WHERE 1=0" with a default of "" returns "".
		/// </summary>
		public		T									GetScalar<T>(CommandBehavior behavior, string sql, T defaultValue, int commandTimeout, params SqlParameter[] parameters)
															{
																using (SqlCommand command	= MakeSqlCommand(sql, commandTimeout, parameters)) {
																	try {
																		using (DataReader reader			= new DataReader(command.ExecuteReader(behavior))) {
																			if (reader.VisibleFieldCount == 1) {
																				if (reader.Read()) {
																					if (!reader.IsDBNull(0)) {
																						object result		= reader.GetValue(0);
																						if (!reader.Read() && !reader.NextResult()) {
																							return (T)result;
																						}
																						else {
																							throw new Exception("Cannot retrieve scalar value from multi-record dataset!");
																						}
																					}
																					else {
																						return defaultValue;
																					}
																				}
																				else {
																					return defaultValue;
																				}
																			}
																			else {
																				throw new Exception("Cannot retrieve scalar value from dataset with " + reader.VisibleFieldCount.ToString() + " columns!");
																			}
																		}
																	}
																	catch (Exception) {
																		throw;
																	}
																	finally {
																		if (command.Parameters != null && command.Parameters.Count > 0) {
																			command.Parameters.Clear();
																		}
																	}
																}
															}
		/// <summary>
		/// Turns the raw values into SqlParameters using the procedure's ParameterSpec, then runs
		/// the call on a new connection.
		/// </summary>
		public static T										GetScalar<T>(string databaseSubkey, SqlProcedureText sql, params object[] parameterValues)
															{
																SqlParameter[] parameters	= SqlProcedureText.CreateSqlParameters(sql.ParameterSpec, parameterValues);
																return GetScalar<T>(databaseSubkey, sql, parameters);
															}
		/// <summary>
		/// Turns the procedure into call text with GetAsCallSql and runs that text on a new
		/// connection.
		/// </summary>
		public static T										GetScalar<T>(string databaseSubkey, SqlProcedureText sql, params SqlParameter[] parameters)
															{
																return GetScalar<T>(databaseSubkey, sql.GetAsCallSql(true, parameters), parameters);
															}
		public static T										GetScalar<T>(string databaseSubkey, string sql, params SqlParameter[] parameters)
															{
																return GetScalar<T>(databaseSubkey, DefaultCommandTimeout, sql, parameters);
															}
		/// <summary>
		/// Opens a new connection for databaseSubkey and reads one scalar with
		/// CommandBehavior.CloseConnection, so disposing the reader inside GetScalar closes the
		/// connection on success. A SqlException numbered 233 or 10054 disposes the first
		/// connection and tries once more on a fresh one. Any other exception disposes the
		/// connection and is rethrown.
		/// </summary>
		public static T										GetScalar<T>(string databaseSubkey, int commandTimeout, string sql, params SqlParameter[] parameters)
															{
																Connection connection											= new Connection(MakeConnectionString(databaseSubkey));
																try {
																	connection.Open();
																	return connection.GetScalar<T>(CommandBehavior.CloseConnection, commandTimeout, sql, parameters);
																}
																catch (SqlException ex) {
																	try {
																		// Disposing before the error number is checked
																		// releases the first connection on both the retry
																		// path and the rethrow path. Any exception from
																		// disposing is swallowed.
																		connection.Dispose();
																	}
																	catch (Exception) {}

																	if (ex.Number == 233 || ex.Number == 10054) {
																		// Transport-level errors (e.g. #233 "A transport-level error has occurred when receiving results from the server.
																		// (provider: Shared Memory Provider, error: 1302 - The pointer is not valid.)") are retried once on a new connection.
																		try {
																			connection										= new Connection(MakeConnectionString(databaseSubkey));
																			connection.Open();
																			return connection.GetScalar<T>(CommandBehavior.CloseConnection, commandTimeout, sql, parameters);
																		}
																		catch (Exception) {
																			// The retry runs inside the SqlException catch, so
																			// the sibling catch (Exception) below does not see
																			// its failures; this nested catch releases the
																			// second connection itself.
																			try {
																				connection.Dispose();
																			}
																			catch (Exception) {}
																			throw;
																		}
																	}
																	else {
																		throw;
																	}
																}
																catch (Exception) {
																	try {
																		connection.Dispose();
																	}
																	catch (Exception) {}
																	throw;
																}
															}
		/// <summary>
		/// Text command with no transaction.
		/// </summary>
		internal	SqlCommand							MakeSqlCommand(string sql, int commandTimeout, SqlParameter[] parameters)
															{
																return MakeSqlCommand(CommandType.Text, null, sql, commandTimeout, parameters);
															}
		internal	SqlCommand							MakeSqlCommand(SqlTransaction transaction, string sql, int commandTimeout, SqlParameter[] parameters)
															{
																return MakeSqlCommand(CommandType.Text, transaction, sql, commandTimeout, parameters);
															}
		/// <summary>
		/// Creates a SqlCommand on _connection with the given type and timeout, plus the
		/// transaction when one is passed, and attaches the caller's parameters after widening some
		/// of their sizes. The SqlParameter objects are changed in place and stay attached to the
		/// command until its Parameters are cleared. The callers in this class clear them after
		/// execution or on disposal.
		/// </summary>
		internal	SqlCommand							MakeSqlCommand(CommandType commandType, SqlTransaction transaction, string sql, int commandTimeout, SqlParameter[] parameters)
															{
																int numParameters						= parameters.Length;
																
																SqlCommand command						=			new SqlCommand(sql, _connection);
																command.CommandTimeout					=			commandTimeout;
																command.CommandType						=			commandType;

																if (transaction != null) {
																	command.Transaction					=			transaction;
																}

																if (parameters != null) {													
																	foreach (SqlParameter parameter in parameters) {
																		// Handles NVarChar, VarBinary and VarChar parameters
																		// whose Size equals the value's length as measured
																		// by SqlUtils.SqlParamValueLength. Their Size is
																		// raised to 4000 for NVarChar or 8000 for the other
																		// two, unless the length already reaches that. An
																		// NVarChar "abc" with Size 3 becomes 4000. A VarChar
																		// with Size 10 and length 3 keeps 10, and one with
																		// length and Size 9000 keeps 9000.
																		switch (parameter.SqlDbType) {
																			case SqlDbType.NVarChar:
																			case SqlDbType.VarBinary:
																			case SqlDbType.VarChar: {
																				// I added this hack because SqlParameter.Size needs to be the exact char length of the string.
																				int	paramLength			= SqlUtils.SqlParamValueLength(parameter.Value);	
																				if (parameter.Size == paramLength) {
																					// 4000 and 8000 are the largest sizes below max that
																					// SQL Server allows for nvarchar and for varchar or
																					// varbinary.
																					int kMinParamSize		= parameter.SqlDbType == SqlDbType.NVarChar ? 4000 : 8000;
																					if (paramLength < kMinParamSize) {
																						parameter.Size		= kMinParamSize;	 
																					}
																				}
																				break;
																			}
																		}
																	}	
																	// Parameters are attached only when the array is
																	// non-null.
																	command.Parameters.AddRange(parameters);
																}

																return command;
															}

		/// <summary>
		/// Runs text sql on a new connection for the subkey and returns the affected-row count.
		/// </summary>
		public static int	ExecuteSql(string databaseSubkey, string sql, params SqlParameter[] parameters)
															{
			                                                    return ExecuteSql(databaseSubkey, CommandType.Text, sql, parameters);
															}

		/// <summary>
		/// Text form of the transaction-capable helper below.
		/// </summary>
		public static OpenResult							OpenNewConnection_ExecuteSql(string databaseSubkey, bool isTransaction, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																return OpenNewConnection_ExecuteSql(databaseSubkey, CommandType.Text, isTransaction, sql, commandTimeout, parameters);
															}
	
		public static int	ExecuteSql(string databaseSubkey, CommandType commandType, string sql, params SqlParameter[] parameters)
															{
																return ExecuteSql(databaseSubkey, commandType, DefaultCommandTimeout, sql, parameters);
															}

		/// <summary>
		/// Opens a new connection for the subkey, runs the statement, and disposes the connection
		/// through using. A SqlException numbered 233 or 10054 gets one retry on another new
		/// connection, which is also disposed by using, and a failure in that retry propagates. Any
		/// other exception propagates after using has disposed the connection.
		/// </summary>
		public static int	ExecuteSql(string databaseSubkey, CommandType commandType, int commandTimeout, string sql, params SqlParameter[] parameters)
															{
																try {
																	using (Connection connection	= new Connection(MakeConnectionString(databaseSubkey))) {
																		connection.Open();
																		return connection.ExecuteSql(commandType, null, sql, commandTimeout, parameters);
																	}
																}
																catch (SqlException ex) {
																	if (ex.Number == 233 || ex.Number == 10054) {
																		// Transport-level errors (e.g. #233 "A transport-level error has occurred when receiving results from the server.
																		// (provider: Shared Memory Provider, error: 1302 - The pointer is not valid.)") are retried once on a new connection.

																		using (Connection connection	= new Connection(MakeConnectionString(databaseSubkey))) {
																			connection.Open();
																			return connection.ExecuteSql(commandType, null, sql, commandTimeout, parameters);
																		}
																	}
																	else {
																		throw;
																	}
																}
																catch (Exception) {
																	throw;
																}
															}
		/// <summary>
		/// Opens a new connection for the subkey, optionally begins a READ COMMITTED transaction,
		/// and runs the statement in it. It returns an OpenResult that holds the still-open
		/// connection, the transaction and the affected-row count. The caller must commit any
		/// transaction and then dispose the result; disposing without Commit rolls the transaction
		/// back. On error 233 or 10054 the whole sequence is repeated once, including the
		/// transaction.
		/// </summary>
		public static OpenResult							OpenNewConnection_ExecuteSql(string databaseSubkey, CommandType commandType, bool isTransaction, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																OpenResult result										= new OpenResult();
																// Created before the try, so a failure in
																// MakeConnectionString propagates with no connection
																// left to release.
																result.connection										= new Connection(MakeConnectionString(databaseSubkey));

																try {
																	result.connection.Open();

																	if (isTransaction) {
																		// The transaction is begun only after Open succeeds
																		// and is passed to ExecuteSql so the command runs
																		// inside it.
																		result.transaction						= result.connection.SqlConnection.BeginTransaction(IsolationLevel.ReadCommitted);
																	}
																	else {
																		result.transaction						= null;
																	}

																	// This command or transaction will be cleaned up when the result is disposed
																	result.recordsAffected					= result.connection.ExecuteSql(commandType, result.transaction, sql, commandTimeout, parameters);

																	return result;
																}
																catch (SqlException ex) {
																	if (ex.Number == 233 || ex.Number == 10054) {
																		// Transport-level errors (e.g. #233 "A transport-level error has occurred when receiving results from the server.
																		// (provider: Shared Memory Provider, error: 1302 - The pointer is not valid.)") are retried once on a new connection.
																	
																		result.connection.Dispose();
																		// A transport error gives one more attempt, with a
																		// new connection and, if requested, a new
																		// transaction. The failed connection is disposed
																		// first so it is not leaked. A failure in this second
																		// attempt releases the new connection and propagates.
																		try {
																			// The retry builds a fresh connection and, when
																			// requested, a fresh transaction; the first
																			// attempt's transaction went away with its disposed
																			// connection.
																			result.connection					= new Connection(MakeConnectionString(databaseSubkey));
																			result.connection.Open();

																			if (isTransaction) {
																				result.transaction				= result.connection.SqlConnection.BeginTransaction(IsolationLevel.ReadCommitted);
																			}
																			else {
																				result.transaction				= null;
																			}

																			// This command or transaction will be cleaned up when the result is disposed
																			result.recordsAffected				= result.connection.ExecuteSql(commandType, result.transaction, sql, commandTimeout, parameters);
																			return result;
																		}
																		catch (Exception) {
																			try {
																				result.connection.Dispose();
																			}
																			catch (Exception) {}
																			throw;
																		}
																	}
																	else {
																		// An error that is not retried releases the connection, and any begun
																		// transaction with it.
																		try {
																			result.connection.Dispose();
																		}
																		catch (Exception) {}
																		throw;
																	}
																}
																catch (Exception) {
																	// Reached by any non-SqlException from opening,
																	// beginning the transaction or running the
																	// statement; the connection is released before
																	// rethrowing.
																	try {
																		result.connection.Dispose();
																	}
																	catch (Exception) {}
																	throw;
																}
															}

		/// <summary>
		/// Opens a new connection for the subkey, optionally begins a READ COMMITTED transaction,
		/// and returns an OpenResult that holds the open reader. With retainSqlCommand, the command
		/// stays in result.sqlCommand with its parameters attached until the result is disposed.
		/// Without it, the instance CreateRecordset disposes the command and detaches its
		/// parameters before returning. The caller reads through result.reader and then disposes
		/// the result.
		/// </summary>
		public static OpenResult							OpenNewConnection_CreateRecordset(string databaseSubkey, bool isTransaction, CommandType commandType, string sql, int commandTimeout, bool retainSqlCommand, params SqlParameter[] parameters)
															{
																OpenResult result										= new OpenResult();
																result.connection										= new Connection(MakeConnectionString(databaseSubkey));

																try {
																	result.connection.Open();

																	if (isTransaction) {
																		result.transaction						= result.connection.SqlConnection.BeginTransaction(IsolationLevel.ReadCommitted);
																	}
																	else {
																		result.transaction						= null;
																	}

																	// connection, transaction and command will be cleaned up when the result is disposed
																	if (retainSqlCommand) {
																		result.sqlCommand						= result.connection.MakeSqlCommand(commandType, result.transaction, sql, commandTimeout, parameters);
																		try {
																			// If ExecuteReader fails, the retained command's
																			// parameters are detached and the command is
																			// disposed before rethrowing, so the outer catch
																			// only has to release the connection.
																			result.reader						= new DataReader(result.sqlCommand.ExecuteReader(CommandBehavior.Default));
																		}
																		catch (Exception) {
																			if (result.sqlCommand != null) {
																				if (result.sqlCommand.Parameters != null && result.sqlCommand.Parameters.Count > 0) {
																					result.sqlCommand.Parameters.Clear();
																				}
																				result.sqlCommand.Dispose();
																			}
																			throw;
																		}
																	}
																	else {
																		// Here the command is disposed inside
																		// CreateRecordset, and only the reader is kept in
																		// the result.
																		result.reader						= result.connection.CreateRecordset(CommandBehavior.Default, result.transaction, commandType, sql, commandTimeout, parameters);
																	}
																
																	return result;
																}
																catch (SqlException ex) {
																	try {
																		// Released before the error number is checked, so
																		// the retry and the rethrow both start from a
																		// disposed first connection.
																		result.connection.Dispose();
																	} 
																	catch (Exception) {}

																	if (ex.Number == 233 || ex.Number == 10054) {
																		// Transport-level errors (e.g. #233 "A transport-level error has occurred when receiving results from the server.
																		// (provider: Shared Memory Provider, error: 1302 - The pointer is not valid.)") are retried once on a new connection.
																	
																		try {
																			result.connection.Dispose();

																			// The retry repeats every step with fresh objects:
																			// the connection, the transaction if requested, and
																			// the command or reader.
																			result.connection				= new Connection(MakeConnectionString(databaseSubkey));
																			result.connection.Open();

																			if (isTransaction) {
																				result.transaction			= result.connection.SqlConnection.BeginTransaction(IsolationLevel.ReadCommitted);
																			}
																			else {
																				result.transaction			= null;
																			}

																			// connection, transaction and command will be cleaned up when the result is disposed
																			if (retainSqlCommand) {
																				result.sqlCommand			= result.connection.MakeSqlCommand(commandType, result.transaction, sql, commandTimeout, parameters);
																				try {
																					result.reader			= new DataReader(result.sqlCommand.ExecuteReader(CommandBehavior.Default));
																				}
																				catch (Exception) {
																					if (result.sqlCommand != null) {
																						if (result.sqlCommand.Parameters != null && result.sqlCommand.Parameters.Count > 0) {
																							result.sqlCommand.Parameters.Clear();
																						}
																						result.sqlCommand.Dispose();
																					}
																					throw;
																				}
																			}
																			else {
																				result.reader			= result.connection.CreateRecordset(CommandBehavior.Default, result.transaction, commandType, sql, commandTimeout, parameters);
																			}

																			return result;	
																		}
																		catch (Exception) {
																			try {
																				result.connection.Dispose();
																			} 
																			catch (Exception) {}
																			throw;
																		}
																	}
																	else {
																		throw;
																	}
																}
																catch (Exception) {
																	try {
																		result.connection.Dispose();
																	} 
																	catch (Exception) {}
																	throw;
																}
															}
		
		/// <summary>
		/// Uses the default command timeout.
		/// </summary>
		public static DataReader							CreateRecordset(string databaseSubkey, CommandType commandType, string sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(databaseSubkey, commandType, sql, DefaultCommandTimeout, parameters);
															}
		/// <summary>
		/// Opens a new connection and returns a reader run with CommandBehavior.CloseConnection, so
		/// disposing the returned DataReader closes the connection; the Connection wrapper itself
		/// is not kept. Errors 233 and 10054 get one retry on a new connection. Every failure
		/// disposes the connection that failed before propagating.
		/// </summary>
		public static DataReader								CreateRecordset(string databaseSubkey, CommandType commandType, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																Connection connection											= new Connection(MakeConnectionString(databaseSubkey));
																try {
																	connection.Open();
																	return connection.CreateRecordset(CommandBehavior.CloseConnection, null, commandType,  sql, commandTimeout, parameters);
																}
																catch (SqlException ex) {
																	try {
																		connection.Dispose();
																	}
																	catch (Exception) {}

																	if (ex.Number == 233 || ex.Number == 10054) {
																		// Transport-level errors (e.g. #233 "A transport-level error has occurred when receiving results from the server.
																		// (provider: Shared Memory Provider, error: 1302 - The pointer is not valid.)") are retried once on a new connection.
																		try {
																			connection										= new Connection(MakeConnectionString(databaseSubkey));
																			connection.Open();
																			return connection.CreateRecordset(CommandBehavior.CloseConnection, null, commandType, sql, commandTimeout, parameters);
																		}
																		catch (Exception) {
																			try {
																				connection.Dispose();
																			}
																			catch (Exception) {}
																			throw;
																		}
																	}
																	else {
																		throw;
																	}
																}
																catch (Exception) {
																	try {
																		connection.Dispose();
																	}
																	catch (Exception) {}
																	throw;
																}
															}

		/// <summary>
		/// Procedure call with no transaction, the default timeout and no retained command.
		/// </summary>
		public static OpenResult							OpenNewConnection_CreateRecordset(string databaseSubkey, SqlProcedureText sql, params SqlParameter[] parameters)
															{
																return OpenNewConnection_CreateRecordset(databaseSubkey, false, sql.GetAsCallSql(true, parameters), DefaultCommandTimeout, false, parameters);
															}
		/// <summary>
		/// Like the overload above, but the caller chooses whether a transaction is begun.
		/// </summary>
		public static OpenResult							OpenNewConnection_CreateRecordset(string databaseSubkey, bool isTransaction, SqlProcedureText sql, params SqlParameter[] parameters)
															{
																return OpenNewConnection_CreateRecordset(databaseSubkey, isTransaction, sql.GetAsCallSql(true, parameters), DefaultCommandTimeout, false, parameters);
															}
		public static OpenResult							OpenNewConnection_CreateRecordset(string databaseSubkey, bool isTransaction, string sql, int commandTimeout, bool retainSqlCommand, params SqlParameter[] parameters)
															{
																return OpenNewConnection_CreateRecordset(databaseSubkey, isTransaction, CommandType.Text, sql, commandTimeout, retainSqlCommand, parameters);
															}

		public static DataReader							CreateRecordset(string databaseSubkey, SqlProcedureText sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(databaseSubkey, sql.GetAsCallSql(true, parameters), parameters);
															}
		/// <summary>
		/// The values are converted against the procedure's ParameterSpec first, so the call text
		/// is built from those converted parameters.
		/// </summary>
		public static DataReader							CreateRecordset(string databaseSubkey, SqlProcedureText sql, params object[] parameterValues)
															{
																SqlParameter[] parameters										= SqlProcedureText.CreateSqlParameters(sql.ParameterSpec, parameterValues);
																return CreateRecordset(databaseSubkey, sql.GetAsCallSql(true, parameters), parameters);
															}
		
		public static int									ExecuteSql(string databaseSubkey, SqlProcedureText sql, params SqlParameter[] parameters)
															{
																return ExecuteSql(databaseSubkey, sql.GetAsCallSql(true, parameters), parameters);
															}
        /// <summary>
        /// Same conversion of raw values as the CreateRecordset overload, then a non-query run on a
        /// new connection.
        /// </summary>
        public static int									ExecuteSql(string databaseSubkey, SqlProcedureText sql, params object[] parameterValues)
															{
																SqlParameter[] parameters										= SqlProcedureText.CreateSqlParameters(sql.ParameterSpec, parameterValues);
																return ExecuteSql(databaseSubkey, sql.GetAsCallSql(true, parameters), parameters);
															}
		/// <summary>
		/// Procedure form of the transaction-capable non-query helper; the result must be disposed
		/// by the caller.
		/// </summary>
		public static OpenResult							OpenNewConnection_ExecuteSql(string databaseSubkey, bool isTransaction, SqlProcedureText sql, int commandTimeout, params SqlParameter[] parameters)
															{
																return OpenNewConnection_ExecuteSql(databaseSubkey, isTransaction, sql.GetAsCallSql(true, parameters), commandTimeout, parameters);
															}
		public static DataReader							CreateRecordset(string databaseSubkey, string sql, params SqlParameter[] parameters)
															{
																return CreateRecordset(databaseSubkey, CommandType.Text, sql, parameters);
															}
		public static DataReader							CreateRecordset(string databaseSubkey, string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																return CreateRecordset(databaseSubkey, CommandType.Text, sql, commandTimeout, parameters);
															}
		/// <summary>
		/// Instance read with a caller-chosen timeout, no transaction and CommandBehavior.Default.
		/// </summary>
		public		DataReader								CreateRecordset(string sql, int commandTimeout, params SqlParameter[] parameters)
															{
																return CreateRecordset(CommandBehavior.Default, null, CommandType.Text, sql, commandTimeout, parameters);
															}

		/// <summary>
		/// Opens a new connection for the subkey, reads the version the way the instance
		/// GetDatabaseVersion does, and disposes the connection through using. There is no
		/// transport-error retry here.
		/// </summary>
		public static Version								GetDatabaseVersion(string databaseSubkey)
															{
																using (Connection connection	= new Connection(MakeConnectionString(databaseSubkey))) {
																	connection.Open();
																	return connection.GetDatabaseVersion();
																}
															}

		/// <summary>
		/// Carries what the OpenNewConnection_ helpers leave open for the caller. Its public fields
		/// are set directly by those helpers. Fields that are not set stay null, and
		/// recordsAffected stays -1 unless a statement was run through ExecuteSql.
		/// </summary>
		public		class OpenResult: IDisposable
															{
																public Connection					connection;
																public SqlCommand					sqlCommand;
																public DataReader					reader;
																public int							recordsAffected;
																public SqlTransaction				transaction;

																public					OpenResult()
																							{
																								connection		= null;
																								sqlCommand		= null;
																								reader			= null;
																								transaction		= null;
																								recordsAffected	= -1;
																							}

                                                                /// <summary>
                                                                /// Releases in a fixed order: the command after
                                                                /// detaching its parameters, then the reader, then
                                                                /// the transaction, then the connection, so objects
                                                                /// that depend on the connection go before it. Null
                                                                /// fields are skipped, so a partly filled result can
                                                                /// still be disposed. An uncommitted transaction is
                                                                /// rolled back when it is disposed.
                                                                /// </summary>
                                                                public void             Dispose()
                                                                                            {
                                                                                                if (sqlCommand != null) {
                                                                                                    if (sqlCommand.Parameters != null && sqlCommand.Parameters.Count > 0) {
                                                                                                        sqlCommand.Parameters.Clear();
                                                                                                    }
                                                                                                    sqlCommand.Dispose();
                                                                                                }

                                                                                                // A DataReader whose inner Reader is null is left
                                                                                                // alone.
                                                                                                if (reader != null && reader.Reader != null) {
                                                                                                    reader.Dispose();
                                                                                                }

                                                                                                if (transaction != null) {
                                                                                                    transaction.Dispose();
                                                                                                }

                                                                                                // The connection is disposed only while it still
                                                                                                // wraps a SqlConnection.
                                                                                                if (connection != null && connection.SqlConnection != null) {
                                                                                                    connection.Dispose();
                                                                                                }

                                                                                            }
															}
	}

}
