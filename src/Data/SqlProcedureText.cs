using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Runtime.Serialization.Formatters;

namespace GarmeTor.Data
{
	/// <summary>
	///	Holds an unlimited length sql text string and is capable of generating valid sql
	/// text for various usages
	/// </summary>
	public class SqlProcedureText
	{
		//
		// SECTION: Public Fields and Types
		//

		#region public class CommonUsagePatterns { ... }
		/// <summary>
		/// Codifies some common usage patterns (which you can use or ignore as we see fit) for the
		/// lets-be-more-efficient and avoid-some-unecessary-round-trips stored procedure libraries.
		/// </summary>
		public static class CommonUsagePatterns
		{
			/// <summary>
			/// Use for stored SQL procedures that you expect to call immediately.  Even if this is a one-off;
			/// stored procedures take no more effort than ad-hoc sql and being forced to create a stored procedure
			/// likely made you think more about the interface you are creating to make it more reusable.
			/// </summary>
			public static CallMechanism Stored = CallMechanism.StoredProcedure;

			/// <summary>
			/// Use for stored SQL procedures that represent business actions that should be kept together.
			/// </summary>
			public static CallMechanism Action = CallMechanism.StoredProcedure;

			/// <summary>
			/// Use for stored SQL procedures that offer reusable functionality.
			/// Still subject to case-by-case evaluation if performance is an overriding consideration.
			/// </summary>
			public static CallMechanism Utility = CallMechanism.StoredProcedure;

			/// <summary>
			/// Use for ad hoc SQL procedures representing a little snippet of SQL that cannot be embedded in a SELECT statement but nonetheless
			/// you are unlikely to create a wrapper stored procedure for.  Some of these snippets, like create/drop/delete table snippets might
			/// be used frequently.  However, the embedded ad-hoc SQL usage pattern helps overcome the unique headache of trying to work with these kind of
			/// commands in an ad-hoc SQL format.  Furthermore, if you call a number of these things, there is a performance benefit.
			/// </summary>
			public static CallMechanism Snippet = CallMechanism.AdHocSql;

			/// <summary>
			/// Use for stored SQL procedures that you Haven't thought about it (and really need not).  Simply use the fact that this is
			/// the default value for exmaple to setup a SqlProcedureText as a static member field.  This means you don't have to haggle over
			/// how to setup your class.
			/// </summary>
			public static CallMechanism Default = CallMechanism.StoredProcedure;

		};
		#endregion

		#region public enum CallMechanism { ... }
		/// <summary>
		/// Allows you to specify how to call the procedure 
		/// </summary>
		public enum CallMechanism
		{
			AdHocSql,
			StoredProcedure
		};
		#endregion

		//
		// SECTION: Public Members
        //

		#region protected CallMechanism howToCall;
        protected CallMechanism howToCall;
		#endregion

		#region HowToCall
		public CallMechanism HowToCall
		{
			get { return howToCall; }
			private set { howToCall = value; }
		}
		#endregion

		#region ParameterSpec { get; }
		/// <summary>
		/// Param spec ussed when this procedure text was generarted or null
		/// </summary>
		public string ParameterSpec { get; private set; }
		#endregion

		#region ReturnType { get; }
		/// <summary>
		/// Return type used when this procedure text was generated or null
		/// </summary>
		public string ReturnType { get; private set; }
		#endregion

		#region Sql { get; }
		/// <summary>
		/// Sql text if this procedure text was generated from a sql text specification 
		/// or null otherwise.
		/// </summary>
		public string Sql { get; private set; }
		#endregion

		#region StoredProcedureName { get; }
		/// <summary>
		/// Stored procedure name used when this procedure text was generarted or null
		/// </summary>
		public string StoredProcedureName { get; private set; }
		#endregion

		#region UniqifyTempTablesInStrings
		/// <summary>
		/// Gets/sets whether temp table references found inside quoted strings of this sql
		/// (for example text executed under sp_executesql) are uniquified as well.
		/// </summary>
		public bool UniqifyTempTablesInStrings { get; set; }
		#endregion

		#region ExternalObjects
		/// <summary>
		/// Things like @#-prefixed parameter names specified as a variable can be placed in this without the prefix which will be used
		/// to indicate it is not a "local" variable when Uniqifying variables and objects in embedded texts.
		/// </summary>
		public HashSet<string> ExternalObjects { get; } = new HashSet<string>();
		#endregion

		#region public SqlProcedureText( CallMechanism.AdHocSql, storedProcedureName, parameterSpec, returnType, sql )
		public SqlProcedureText( CallMechanism howToCallParam, string storedProcedureName, string parameterSpec, string returnType, string sql )
		{
			HowToCall = howToCallParam;
			StoredProcedureName = storedProcedureName;
			// A null spec is stored as "", so later code can check IsNullOrEmpty without a null
			// case.
			ParameterSpec = parameterSpec != null ? parameterSpec.Trim() : "";
			ReturnType = returnType;
			Sql = sql;
		}
		#endregion

		//
		// SECTION: Public Methods
		//

		#region public string GetAsCreateProcedureStatement() { ... }
		/// <summary>
		/// Returns a sql string that, when executed where the user has permissions,
		/// will create the procedure object for this sql text entry.
		/// </summary>
		public string GetAsCreateProcedureStatement()
		{
			// ParameterSpec is never null after the constructor. A procedure takes no RETURNS
			// clause, so the return type is not part of the statement.
			return string.Format(
				"CREATE PROCEDURE {0}  {1} AS BEGIN \r\n{2}\r\nEND\r\n",
				StoredProcedureName,
				ParameterSpec == null ? "" : ParameterSpec,
				Sql );
		}
		#endregion

		#region GetAsDropProcedureStatement() { ... }
		/// <summary>
		/// Returns a sql string that, when executed where the usser has permissions,
		/// will drop the procedure object for this sql text entry.
		/// </summary>
		public string GetAsDropProcedureStatement()
		{
			return string.Format( "DROP PROCEDURE {0}", StoredProcedureName );
		}
		#endregion

		#region GetAsCallSql(...)
		/// <summary>
		/// Returns a string that can be embedded into any query, stored procedure call or ad hoc
		/// sql string, SqlCommand.CommandText and SqlCommand.CommandType assignment pair, or any other
		/// sql text that needs a sql call.
		/// 
		/// If you will need to embed this procedure in more than one command, always use 
		/// GetAsEmbeddedCallSql instead. 
		/// 
		/// Optionally the resulting text is wrapped in a sql TRY/CATCH block.
		/// </summary>
        public string GetAsCallSql(bool wrapInSqlTryCatch, System.Data.SqlClient.SqlParameter[] paremeters)
        {
			string retVal;

			switch( HowToCall )
			{
				case CallMechanism.AdHocSql:
					retVal = GetAsCallAdHocSql( paremeters );
					break;

				case CallMechanism.StoredProcedure:
					retVal = GetAsCallStoredProcedureSql( paremeters );
					break;

				default:
					throw new Exception( "Unknown sql procedure text call mechnism option '" + HowToCall.ToString() + "' specified." );
			};

			// Wrapping happens after the call text is built, so both call mechanisms can be
			// wrapped.
			if( wrapInSqlTryCatch )
				return SqlUtils.WrapInTryCatch( retVal );

			return retVal;
        }
		#endregion

		#region private static string[] GetParametersAsSqlTextInParamSpecOrder( SqlParameter[] parameters, string proceduresSqlParameterSpec )
		/// <summary>
		/// Turns a collection of ADO SqlParameter objects into a string array that represents the
		/// values of the parameters if they were as they would appear in SQL.
		/// Note that the order of that parameter array returned is the same as the parameters from the original spec
		/// That is, reordering any named parameters used in SQL EXEC call would have no effect on this function
		/// at all;
		/// </summary>
		static private string[] GetParametersAsSqlTextInParamSpecOrder( System.Data.SqlClient.SqlParameter[] parameters, string sqlParameterSpec )
		{
			int paremetersLength = parameters != null ? parameters.Length : 0;

			var paramsNamesInSpec = ParseParameterSpec( sqlParameterSpec );

			List<ParameterInfo> paramsInPassedOrder;
			if( paremetersLength > 0 )
			{
				// Create a list with one entry per parameter in the spec, all set to null.
				//
				paramsInPassedOrder = new List<ParameterInfo>( paremetersLength );
				// Null entries stand for "not supplied". Each given parameter is placed at its
				// position in the spec, not in the order it was passed.
				paramsInPassedOrder.AddRange( new ParameterInfo[ paramsNamesInSpec.Count ] ); 

				foreach( var par in parameters )
				{
					// Names are compared with the '@' added, because the spec keys include it and
					// SqlParameter names may be given either way.
					var parameterName = string.Format( "{0}{1}", par.ParameterName.StartsWith( "@" ) ? "" : "@", par.ParameterName );

					ParameterInfo parameterInfo;

					if( paramsNamesInSpec.TryGetValue( parameterName, out parameterInfo ) )
					{
						if( paramsInPassedOrder.Count <= parameterInfo.IndexInSpec || paramsInPassedOrder[ parameterInfo.IndexInSpec ] == null )
						{
							paramsInPassedOrder[ parameterInfo.IndexInSpec ] = parameterInfo;
						}
						else
						{
							throw new Exception( "A parameter named '" + parameterName + "' was given more than once." );
						}
					}
					else
					{
						throw new Exception( "A parameter named '" + parameterName + "' was given but could not be found in the sql parameter spec '" + sqlParameterSpec + "'." );
					}
				}
			}
			else
			{
				paramsInPassedOrder = new List<ParameterInfo>( 0 );
			}

			// Validate the fact that we really have all the required parametes and that there are no holes present for optional ones
			//
			int expectedParamsLength = 0;
			{
				// Once an empty slot is seen, any later filled slot throws. Supplied parameters
				// must therefore form an unbroken prefix of the spec.
				bool lookingForMissingOptionalParams = false;

				foreach( var misingParOrNotPar in paramsInPassedOrder )
				{
					if( misingParOrNotPar == null )
					{
						lookingForMissingOptionalParams = true;
						continue;
					}

					if( lookingForMissingOptionalParams )
						throw new Exception( "Either missing required parameters or unspecified optional parameters were followed by specified ones." );

					++expectedParamsLength;
				}

				
				// Every parameter without a default must have been supplied.
				foreach( var missingParams in paramsNamesInSpec.Values )
				{
					if( !missingParams.IsOptional )
					{
						if( paramsInPassedOrder.Count <= missingParams.IndexInSpec || paramsInPassedOrder[ missingParams.IndexInSpec ] == null )
						{
							throw new Exception( "Missing parameter '" + missingParams.ParameterName + "' required by parameter spec '" + sqlParameterSpec + "'." );
						}
					}
				}

				if( expectedParamsLength != paremetersLength )
					throw new Exception( "Derived an incorrect number of parameters.  Counted '" + expectedParamsLength + "' when expecting '" + paremetersLength + "." );
			}

			var parameterArray = paramsInPassedOrder.ToArray();

			string[] paramsAsText = new string[ paremetersLength ];
			for( int i = 0; i < paremetersLength; ++i )
			{
				var param = parameterArray[ i ];

				// Remember: Don't actually supply as input to this function.
				// The input parameter list per se determines inputs to the procedure.
				paramsAsText[ i ] = string.Format( "{0}{1}", param.ParameterName, param.IsOutput ? " OUTPUT" : "" );
			}

			return paramsAsText;
		}
		#endregion

		#region public string GetAsCallAdHocSql( SqlParameter[]  )
		/// <summary>
		/// Returns the sql text that will perform a mostly-bare-bones adhoc SQL call to this procedure.
		/// This text has no uniquifier wrapper, so you should only use this text when you are sure
		/// the procedure has no using conflicts or other possible name conflicts with another usage
		/// of this routine.  This typically means that the routine you are testing is the only caller of
		/// this routine.
		/// 
		/// If you are using action packages or other libraries, you have a 50/50 chance that this
		/// mostly bare bones text will cause a variable name conflict or other name conflict which you can avoid
		/// by using GetAsEmbeddedCallSql instead.
		/// 
		/// The call is valid only for ad hoc SQL call mechanisms.
		/// </summary>
		public string GetAsCallAdHocSql( System.Data.SqlClient.SqlParameter[] parameters )
		{
			// Called with an empty uniquifier, so names are changed only by the added '$'. Two
			// such calls in one batch declare the same names.
			return InternalGetAsEmbeddedCallAdHocSql( "", GetParametersAsSqlTextInParamSpecOrder( parameters, ParameterSpec ) );
		}
		#endregion

		#region public string GetAsCallStoredProcedure( SqlParameter[]  )
		/// <summary>
		/// Returns an exec statement for this stored procedure that passes the parameter names from the
		/// parameter spec.  When fewer parameters are given than the spec declares, the remaining ones
		/// must be optional and are left out of the call.
		/// </summary>
		public string GetAsCallStoredProcedureSql( System.Data.SqlClient.SqlParameter[] parameters )
		{
			string paramsAsText = "";

			// An empty spec is allowed only when no parameters are given, and then the call has no
			// arguments.
			if( string.IsNullOrEmpty( ParameterSpec ) )
			{
				if( HowToCall == CallMechanism.StoredProcedure && parameters != null && parameters.Length != 0 )
					throw new System.Exception( string.Format( "Param spec is empty but {0} params were given", parameters.Length ) );
			}
			else
			{
				paramsAsText = CalcParameterSpecNames( ParameterSpec );
				var paramsNamesOnly = paramsAsText.Split( ',' );
				// When fewer parameters than spec entries are given, the call lists only the
				// leading names. Every name left out must have a default. For example, spec "@a
				// INT, @b INT = 5" with one parameter gives "exec name @a".
				if( parameters != null && paramsNamesOnly.Length > parameters.Length )
				{
					paramsAsText = "";
					// Number of values passed is less (support stored procedure wrapper calls that skip the default values)
					string[] specParamsAsText = SplitParameterSpec( ParameterSpec );
					for( int i = 0; i < specParamsAsText.Length; i++ )
					{
						if( i < parameters.Length )
						{
							// This is a passed param value, pass a value to the SP
							paramsAsText += paramsNamesOnly[i] + ", ";
						}
						else
						{
							// Not a passed value, this better be optional
							if( !IsOptionalParam( specParamsAsText[i] ) )
								throw new Exception( string.Format( "Expected {0} to be an optional parameter", specParamsAsText[i] ) );
						}
					}

					paramsAsText = paramsAsText.TrimEnd( ',', ' ' );
				}
			}
			return string.Format( "exec {0} {1}", StoredProcedureName, paramsAsText );
		}
		#endregion

		#region CreateSqlParameters( sqlParameterSpec, parameterValues );
		/// <summary>
		/// Turns a string of values into ADO.Net SqlParameter objects for passing into procedural calls.
		/// No checking to see if the passed types match up is done.
		/// 
		/// NOTE: This function does handle ignoring iquires and outputs, but it does nothing to verify
		/// that you are either not suppling them or the semantics you are giving with the name vs IN vs OUTPUT
		/// are the same with respect to how the sqlParameterSpec works.  The only effect declaring a parameter
		/// optional or declaring it an output parameter has is to make the parameter creation work.
		/// </summary>
		static public SqlParameter[] CreateSqlParameters( string sqlParameterSpec, params object[] parameterValues )
		{
			var sqlParameterSpecs = ParseParameterSpec( sqlParameterSpec );

			// Values are matched to the spec by position, so more values than spec entries cannot
			// be placed.
			if( parameterValues.Length > sqlParameterSpecs.Count )
				throw new System.Exception( "Too many parameter values supplied for sql parameter spec '" + sqlParameterSpec + "'. Received '" + parameterValues.Length + "' parameters when expecting at most '" + sqlParameterSpecs.Count + "'." );

			var parameters = new System.Data.SqlClient.SqlParameter[ parameterValues.Length ];

			foreach( var spec in sqlParameterSpecs )
			{
				if( spec.Value.IndexInSpec < parameterValues.Length )
				{
					var paramObj = parameterValues[spec.Value.IndexInSpec];

					// A ready-made SqlParameter is used as given, so its own name, type and
					// direction override the spec.
					if( paramObj is System.Data.SqlClient.SqlParameter )
					{
						parameters[ spec.Value.IndexInSpec ] = (SqlParameter)paramObj;
					}
					else
					{
						// Null becomes DBNull.Value, which is how ADO.NET sends a SQL NULL.
						var parm = new System.Data.SqlClient.SqlParameter( spec.Value.ParameterName, parameterValues[spec.Value.IndexInSpec] ?? System.DBNull.Value );
						if( spec.Value.IsXml )
						{
							parm.SqlDbType = System.Data.SqlDbType.Xml;
							// String values are sent as XML text as they are, and other objects
							// are serialized to XML first.
							if( paramObj != null && !(paramObj is string) )
								parm.Value = Soap11Helper.ToXml( paramObj, true );
						}
						if( spec.Value.IsOutput )
							parm.Direction = System.Data.ParameterDirection.InputOutput;
						parameters[ spec.Value.IndexInSpec ] = parm;
					}
				}
				else if( !spec.Value.IsOptional )
				{
                    throw new System.Exception("Required parameter '" + spec.Value.ParameterName
                        + "' at 0-based position '" + spec.Value.IndexInSpec
                        + "' in spec '" + sqlParameterSpec
                        + "' was not supplied.  Parameter value array only had '" + parameterValues.Length
                        + "' entries.");
				}
			}
			return parameters;
		}
		#endregion

		#region GetAsEmbeddedCallAdHocSql( uniquifier, params string[] paramValuesInOrderAsSqlText )
		/// <summary>
		/// Returns a string that is guaranteed to achieve some embedded wrapping for INPUT and OUTPUT variables and 
		/// makes sense under the "wrapping ad hoc SQL" call mechanism.  This is typically how you want to embed
		/// ad-hoc SQL calls when you have an extremely small routine however, because this text is
		/// no larger than any of the pieces and only adds vastly smaller uniquifiers in extra places.
		/// 
		/// If one of the variable names you use to calll the routine is an external singleton object of some sort
		/// you can add it to ExternalObjects and it will be left unchanged instead.  This only
		/// uniquifies 'local' variable usages.  
		/// 
		/// Note that the parameter order must be in the same order as the parameter spec.  See GetParametersAsSqlTextInParamSpecOrder
		/// for more information on making the most of the available options.
		/// </summary>
		public string GetAsEmbeddedCallAdHocSql( string uniquifier, params string[] paramValuesInOrderAsSqlText )
		{
			// Embedded calls require a uniquifier so that several calls in one batch get different
			// variable and temp table names.
			if( string.IsNullOrEmpty( uniquifier ) )
				throw new Exception( "Uniquifier string was not provided for embedded ad-hoc call to SqlProcedure named '" + StoredProcedureName + "'." );

			return InternalGetAsEmbeddedCallAdHocSql( uniquifier, paramValuesInOrderAsSqlText );
		}
		#endregion

		#region InternalGetAsEmbeddedCallAdHocSql( uniquifier, string[] paramValuesInOrderAsSqlText )
		/// <summary>
		/// The order matters. The DECLARE/SET statements create the renamed parameters before the
		/// body uses them, and the OUTPUT copy-back statements must come after the body so they
		/// read the final values.
		/// </summary>
		private string InternalGetAsEmbeddedCallAdHocSql( string uniquifier, string[] paramValuesInOrderAsSqlText )
		{
			return string.Format
			(
				"{0}\r\n{1}\r\n{2}\r\n",
				GenerateUniqueParameterValueSetStatements( ParameterSpec, uniquifier, paramValuesInOrderAsSqlText ),
				UniquifySqlVariables( uniquifier ),
				GenerateUniqueParameterOUTPUTSetStatements( ParameterSpec, uniquifier, paramValuesInOrderAsSqlText )
			);
		}
		#endregion

		#region GetAsEmbeddedCallStoredProcedureSql( uniquifier, params string[] paramValuesInOrderAsSqlText )
		/// <summary>
		/// Returns an EXEC statement for this stored procedure that can be embedded into another sql text,
		/// passing the given parameter values in order.
		/// </summary>
		public string GetAsEmbeddedCallStoredProcedureSql( string uniquifier, params string[] paramValuesInOrderAsSqlText )
		{
			if( string.IsNullOrEmpty( uniquifier ) )
				throw new Exception( "Uniquifier string was not provided for embedded exec call to SqlProcedure named '" + StoredProcedureName + "'." );

			return InternalGetAsEmbeddedCallStoredProcedureSql( uniquifier, paramValuesInOrderAsSqlText );
		}
		#endregion

		#region InternalGetAsEmbeddedCallStoredProcedureSql( uniquifier, string[] paramValuesInOrderAsSqlText )
		/// <summary>
		/// Returns an EXEC statement for this stored procedure passing the given parameter values in order.
		/// </summary>
		private string InternalGetAsEmbeddedCallStoredProcedureSql( string uniquifier, string[] paramValuesInOrderAsSqlText )
		{
			// Values are passed in spec order, without names, so their positions must match the
			// procedure's parameter list.
			return	string.Format
			(
				"EXEC {0} {1}\r\n",
				StoredProcedureName,
				string.Join( ",", paramValuesInOrderAsSqlText )
			);
		}
		#endregion

		#region public string GetAsEmbeddedCallSql( uniquifier, params string[] paramValuesInOrderAsSqlText )
		/// <summary>
		/// Returns the embeddable call text for this entry according to its call mechanism.  This is the recommended
		/// call for embeding sql procedure calls as it takes into account all the call mechanisms that a procedure
		/// can use and the INPUT/OUTPUT semantics as a unit.
		/// </summary>
		public string GetAsEmbeddedCallSql( string uniquifier, params string[] paramValuesInOrderAsSqlText )
		{
			switch( HowToCall )
			{
				case CallMechanism.AdHocSql:
					return GetAsEmbeddedCallAdHocSql( uniquifier, paramValuesInOrderAsSqlText );

				case CallMechanism.StoredProcedure:
					return GetAsEmbeddedCallStoredProcedureSql( uniquifier, paramValuesInOrderAsSqlText );

				default:
					throw new Exception( "Unknown sql procedure text call mechnism option '" + HowToCall.ToString() + "' specified." );
			};
		}
		#endregion

		//
		// SECTION: Private Methods
		//

		/// <summary>
		/// Splits a parameter spec at the commas between parameters, not at a comma inside
		/// parentheses such as the one in DECIMAL(10,2).
		/// </summary>
		static private string[] SplitParameterSpec( string sqlParameterSpec )
		{
			return Regex.Split( sqlParameterSpec, @",(?![^(]*\))" );
		}

		#region private static void ParseParameterSpec( string sqlParameterSpec ) 
		static private Dictionary<string, ParameterInfo> ParseParameterSpec( string sqlParameterSpec ) 
		{
			if( !string.IsNullOrEmpty( sqlParameterSpec ) )
			{
                string[] rawParams = SplitParameterSpec( sqlParameterSpec );

				var paramInfo = new Dictionary<string, ParameterInfo>( rawParams.Length, StringComparer.OrdinalIgnoreCase );

				int specIndex = 0;
				foreach( string paramSpec in rawParams )
				{
					string newParamSpec;
					string sqlParameterSpecType;
					// OUTPUT is removed before the name and type are parsed. Otherwise it would be
					// read as part of the type, and an "XML OUTPUT" parameter would not be seen as
					// XML.
					bool isOutputParam = IsOutputParam( paramSpec, out newParamSpec );

					// The default is removed too, so "@x XML = NULL" is still seen as XML.
					string noDefault, unusedDefault;
					IsOptionalParam( newParamSpec, out noDefault, out unusedDefault );
					string displayName = CalcUniqueNameFromSqlParameterSpec( noDefault, null, out sqlParameterSpecType );
					paramInfo.Add
					(
						displayName,
						new ParameterInfo { IndexInSpec = specIndex, ParameterName = displayName, IsXml = sqlParameterSpecType.Equals( "XML", System.StringComparison.OrdinalIgnoreCase ), IsOutput = isOutputParam, IsOptional = IsOptionalParam( paramSpec ) }
					);

					++specIndex;
				}

				return paramInfo;
			}
			else
			{
				return new Dictionary<string, ParameterInfo>( 0, StringComparer.OrdinalIgnoreCase );
			}
		}
		#endregion

        #region private int FindSqlVariable(int startPos)
		private int FindSqlVariable(int startPos, ref bool bInQuotes)
		{
			int textLen = Sql.Length;

			var variableStartImdicators = new[] { "@", "#" };
			// bInQuotes is passed by reference because each search resumes from where the last one
			// stopped, possibly inside a single-quoted string. The other states start fresh on
			// every call.
			int nextIndex = FindSqlWordStartingWith( startPos, variableStartImdicators, false, ref bInQuotes );
			while( nextIndex != -1 )
			{
				if( nextIndex + 1 < textLen )
				{
					var tempChar = Sql[ nextIndex + 1 ];
					if( tempChar != Sql[ nextIndex ] )
					{
						return nextIndex;
					}
				}

				// Keep looking, that was not the beginning of an identifier
				//
				nextIndex += 2;
				while( nextIndex < textLen )
				{
					var fastCheckNextChar = Sql[ nextIndex ];

					// Fast, inline IsNameChar check
					if( !char.IsLetterOrDigit( fastCheckNextChar ) && fastCheckNextChar != '@' && fastCheckNextChar != '$' && fastCheckNextChar != '#' && fastCheckNextChar != '_' )
						break;

					++nextIndex;
				}

				nextIndex = FindSqlWordStartingWith( nextIndex, variableStartImdicators, false, ref bInQuotes );
			}

			return -1; // Ran off the end of the text, so not found
		}
		#endregion

		#region private int FindSqlWordStartingWith( startPos, bool startingWithText, ignoreCase )
		private int FindSqlWordStartingWith( int startPos, string startingWithText, bool ignoreCase, ref bool bInQuotes )
		{
			return FindSqlWordStartingWith( startPos, new[] { startingWithText }, ignoreCase, ref bInQuotes );
		}
		#endregion

		#region private int FindSqlWordStartingWith( startPos, bool startingWithAnyString array, ignoreCase )
		/// <summary>
		/// Finds the next SQL word starting at startPos that starts with anyStartingWith.
		/// SQL text that is quoted in double quotes, single quotes, brackets, "-- comments", "/* comments */" will be skipped.
		/// 
		/// When UniqifyTempTablesInStrings is set, '#' words inside single quoted strings are matched as well.
		/// The purpose of this is to catch embedded 'text' that might be executed under sp_executesql.
		///	
		/// Meaningful applications for this function include finding the end of a SQL string or keyword like INSERT,
		/// as the startingWithAnyString parameter allows you to specify multiple keywords in a string array.
		/// 
		/// The search finds the first string that matches any one of multiple values in the input string array.
		/// </summary>
		private int FindSqlWordStartingWith( int startPos, string[] startingWithAnyString, bool ignoreCase, ref bool bInQuotes )
		{
			bool bInBrackets = false;
			bool bInBraces = false;
			bool bInDoubleQuotes = false;
			bool bInCstyleComment = false;
			int nCblockComments = 0;
			bool bInRemark = false;
			int textLen = Sql.Length;
			bool bFoundWordStart = false;

			for( int i = startPos; i < textLen; ++i )
			{
				char ch = Sql[ i ];
				if( bInBrackets )
				{
					if( ch == ']' ) 
						bInBrackets = false;
				}
				else if( bInBraces )
				{
					if( ch == '}' )
						bInBraces = false;
				}
				else if( bInDoubleQuotes )
				{
					if( ch == '\"' )
						bInDoubleQuotes = false;
				}
				else if( bInQuotes )
				{
					if( ch == '\'' )
					{
						bInQuotes = false;
					}
					else if( ch == '#' && UniqifyTempTablesInStrings )
					{
						for( int j = 0; j < startingWithAnyString.Length; ++j )
						{
							if( string.Compare( Sql, i, startingWithAnyString[ j ], 0, startingWithAnyString[ j ].Length, ignoreCase ) == 0 )
							{
								return i;
							}
						}
					}
				}
				else if( bInRemark )
				{
					if( ch == '\n' )
						bInRemark = false;
				}
				else if( nCblockComments > 0 )
				{
					if( ch == '*' && (i + 1) < textLen && Sql[ i + 1 ] == '/' )
					{
						--nCblockComments;
						++i;
					}
					else if( ch == '/' && (i + 1) < textLen && Sql[ i + 1 ] == '*' )
					{
						++nCblockComments;
						++i;
					}
				}
				else if( bFoundWordStart )
				{
					bool endOfWord =
						!char.IsLetterOrDigit( ch ) &&
						ch != '@' &&
						ch != '$' &&
						ch != '#' &&
						ch != '_';

					if( endOfWord )
					{
						// Note, we've assumed this to be an identifer character by excluding all other possible sql text
						//
						bFoundWordStart = false;
						// Step back one character so the character that ended the word is checked
						// again by the outer switch, since it may open a quote, bracket or
						// comment.
						--i;
					}
				}
				else
				{
					switch( ch )
					{
						case '[': // Begin bracketed string type '[' whatever ']'
							bInBrackets = true;
							continue;

						case '{': // Begin bracketed string type '{' whatever '}'
							bInBraces = true;
							continue;

						case '\"': // Begin bracketed string type '"' whatever '"'
							bInDoubleQuotes = true;
							continue;

						case '\'': // Begin bracketed string type '\'' whatever '\''
							bInQuotes = true;
							continue;

						case '-':
							if( (i + 1) >= textLen || Sql[ i + 1 ] != '-' )
								continue;
							bInRemark = true;
							++i;
							continue; // Begin bracketed string type with doubleslash till \n

						case '/':
							if( (i + 1) >= textLen || Sql[ i + 1 ] != '*' )
								continue;
							++nCblockComments;
							++i;
							continue; // Begin bracketed string type with /* till */
					}

					{
						// Is Sql Identifier
						if( !char.IsWhiteSpace( ch ) )
						{
							// This is reached only at the start of a word, because bFoundWordStart
							// sends the rest of the word to the branch above. A prefix therefore
							// never matches in the middle of an identifier.
							for( int j = 0; j < startingWithAnyString.Length; ++j )
							{
								if( string.Compare( Sql, i, startingWithAnyString[ j ], 0, startingWithAnyString[ j ].Length, ignoreCase ) == 0 )
								{
									return i;
								}
							}

							// While we're at it, setup a simple word-in-progress flag so we know we are already in a word once we find one.
							if( char.IsLetter( ch ) || 
								ch == '@' || 
								ch == '#' ||  
								ch == '_' )
							{
								bFoundWordStart = true;
							}
						}
					}
				}
			}

			return -1; // Ran off the end of the text, so not found
		}
		#endregion

		#region Internal Methods
		private static int ReadPastSqlIdentifier( string sql, int startPos )
		{
			// Read the entire text of the parameter
			int textLen = sql.Length;
			for( int readToIndex = startPos; readToIndex < textLen; ++readToIndex )
			{
				var ch = sql[ readToIndex ];
				if( !char.IsLetterOrDigit( ch ) && ch != '@' && ch != '$' && ch != '#' && ch != '_' )
				{
					return readToIndex;
				}
			}

			return textLen;
		}
		#endregion

		#region private string UniquifySqlVariables( string uniquifier )
		private string UniquifySqlVariables( string uniquifier )
		{
			// The uniquifier becomes part of SQL identifiers, so only letters, digits and #, $, @,
			// _ are accepted. An empty uniquifier passes this check.
			ValidateSqlIdentifierChacters( uniquifier );
			// The starting capacity is only a size hint: 1.5 times the original length leaves room
			// for the added uniquifiers.
			var stringBuilder = new StringBuilder( Sql.Length * 3 / 2 ); // assume little enough diff such that match old buf's length closely... is +50%

			int writtenTo = 0;
			bool bInQuotes1 = false;
			for( ; ; )
			{
				int indexStart = FindSqlVariable( writtenTo, ref bInQuotes1 );
				if( indexStart == -1 /* Not found */ )
					break;

				stringBuilder.Append( Sql, writtenTo, indexStart - writtenTo );

				int indexPastParamEnd = ReadPastSqlIdentifier( Sql, indexStart + 1 );

				string foundParam = Sql.Substring( indexStart, indexPastParamEnd - indexStart );
				// The prefix character (@ or #) is written first so the renamed name keeps its
				// kind: a variable stays a variable and a temp table stays a temp table.
				stringBuilder.Append( foundParam, 0, 1 );

				// Names in ExternalObjects are copied unchanged, so text outside this procedure
				// can still refer to them.
				if( !IsExternalObject( foundParam ) )
				{
					stringBuilder.Append( uniquifier );
					stringBuilder.Append( '$' );
				}
				stringBuilder.Append( foundParam, 1, foundParam.Length - 1 );

				// The next search starts after the whole identifier, so a name is never renamed
				// twice.
				writtenTo = indexPastParamEnd;
			}

			// Copies the text after the last identifier, or all of Sql if no identifier was found.
			stringBuilder.Append( Sql.Substring( writtenTo ) );
			return stringBuilder.ToString();
		}
		#endregion

		#region private bool IsExternalObject( string identifierName )
		private bool IsExternalObject( string identifierName )
		{
			if( ExternalObjects.Count == 0 )
				return false;

			// First, test exactly what we're passed in
			// We are commonly passed '@myParam' in our little parsing routine and the
			// caller might have specified '@myParam' as an external object.
			bool isExternalObject;
			isExternalObject = ExternalObjects.Contains( identifierName );
			if( isExternalObject )
				return true;

			// If we don't catch anything,
			// Create a shortened string minus any prefix part like '@'
			// and retest that.
			// In this case, strings like 'myParam' supplied in extneral objects will be 
			// caught even when this plain-jane variable name slicer is passed such as '@myParam'.
			// Note: This sort of adjustment applies to '#' prefixes too.
			var identifierNameMinusPrefix = identifierName.Substring( 1 );
			isExternalObject = ExternalObjects.Contains( identifierNameMinusPrefix );
			if( isExternalObject )
				return true;

			return false;
		}
		#endregion

		#region private static void ValidateSqlIdentifierChacters( string identifierText )
		private static void ValidateSqlIdentifierChacters( string identifierText )
		{
			foreach( char item in identifierText )
			{
				// Safety checks -- prevent some gross unexpected code injection uses.
				// SQL decoration of names is pretty easy and making this available is just plugging a hole that is not needed.
				switch( item )
				{
					case '#':
					case '$':
					case '@':
					case '_':
						continue;
				}

				if( !char.IsLetterOrDigit( item ) )
					throw new Exception( "Text contains character(s) not allowed in SQL identifiers." );
			}
		}
		#endregion

		#region GenerateUniqueParameterValueSetStatements(...)
		static bool IsOptionalParam( string sqlParam )
		{
			string unused1, unused2;
			return IsOptionalParam( sqlParam, out unused1, out unused2 );
		}

		static bool IsOptionalParam( string sqlParam, out string paramWithoutDefault, out string defaultValue )
		{
			int separator = sqlParam.IndexOf( '=' );
			if( separator >= 0 )
			{
				paramWithoutDefault = sqlParam.Substring( 0, separator );
				defaultValue = sqlParam.Substring( separator + 1 ).Trim();

				if( defaultValue.EndsWith( "OUTPUT", StringComparison.OrdinalIgnoreCase ) )
					paramWithoutDefault = paramWithoutDefault + " OUTPUT";

				return true;
			}

			paramWithoutDefault = sqlParam;
			defaultValue = null;
			return false;
		}

		static bool IsOutputParam( string sqlParam, out string sqlParamNoOutput )
		{
			int endPos = sqlParam.Length - 1;

			// Eat up trailing whitespace
			int writeToPos;
			for( ; ; --endPos )
			{
				// Stops at index 0 instead of going below it. Text that is blank apart from its
				// first character is then returned unchanged as a non-output parameter.
				if( endPos == 0 )
				{ 
					// Nothing but whitespace, no an out param this cannot really be...
					// Otherwise, we'd have to prematurely terminate when there was whitespace following the =
					// when an optional param is also an output param (that looks horrible)

					sqlParamNoOutput = sqlParam;
					return false;
				}

				if( char.IsWhiteSpace( sqlParam[endPos] ) )
				{
					continue;
				}

				break;
			}

			writeToPos = endPos;

			// Hunt backwards from here till the end of whitespace
			do
			{
				if( char.IsWhiteSpace( sqlParam[ writeToPos ] ) )
					break;

			} while( --writeToPos >= 0 );

			// writeToPos ends one position before the last word (or at -1 when there is no
			// whitespace), so it is moved forward to the first character of the word.
			++writeToPos;
			string typeid = sqlParam.Substring( writeToPos, endPos - writeToPos + 1 );

			if( typeid.Equals( "OUT", StringComparison.InvariantCultureIgnoreCase )
				|| typeid.Equals( "OUTPUT", StringComparison.InvariantCultureIgnoreCase ) )
			{
				// writeToPos - 1 also removes the whitespace character just before OUT/OUTPUT.
				sqlParamNoOutput = sqlParam.Substring( 0, writeToPos - 1 ).TrimEnd();
				return true;
			}
			else
			{
				sqlParamNoOutput = sqlParam;
				return false;
			}
		}

		private class ParameterInfo
		{
			public int IndexInSpec;
			public string ParameterName;
			public bool IsXml;
			public bool IsOptional;
			public bool IsOutput;
		}

	    static private string CalcParameterSpecNames( string sqlParameterSpec )
	    {
		    if( !string.IsNullOrEmpty( sqlParameterSpec ) )
		    {
			    string[] rawParams = SplitParameterSpec( sqlParameterSpec );

                var trimmedParams = new string[rawParams.Length];
				
				int i = 0;
				foreach( var param in rawParams )
				{
					string newParamSpec;
					bool isOutputParam = IsOutputParam( param, out newParamSpec );
					trimmedParams[i] = string.Format( "{0}{1}", CalcNameFromSqlParameterSpec(newParamSpec), isOutputParam ? " OUTPUT" : "" );
					i++;
				}

				return string.Join( ", ",  trimmedParams );
		    }
		    else
		    {
			    return "";
		    }
	    }

		private static string GenerateUniqueParameterValueSetStatements( string sqlParameterSpec, string uniquifier, params string[] paramValuesInOrderAsSqlText)
        {
		    if( !string.IsNullOrEmpty( sqlParameterSpec ) )
		    {
				ValidateSqlIdentifierChacters( uniquifier );

                var rawParamsListBlder = new StringBuilder();
                string[] rawParams = SplitParameterSpec( sqlParameterSpec );

				int countOfRequiredParams = 0;
				int countOfParams = 0;
				foreach( var param in rawParams )
				{
					++countOfParams;

					if( !IsOptionalParam( param ) )
						++countOfRequiredParams;
				}

				// Values must be between the number of required parameters and the total number in
				// the spec. They are matched by position, so only trailing optional parameters can
				// be left out.
				if
				(
					paramValuesInOrderAsSqlText.Length < countOfRequiredParams
					|| paramValuesInOrderAsSqlText.Length > countOfParams
				)
				{
					throw new Exception
					(
						string.Format
						(
							"Parameter spec indicates {0} parameters{3} but {1} parameter values were supplied.\r\nParam spec: {2}", 
							rawParams.Length, 
							paramValuesInOrderAsSqlText.Length, 
							sqlParameterSpec,
							countOfRequiredParams == countOfParams ? "" : string.Format( " ({0} optional parameters)", countOfParams - countOfRequiredParams )
						)
					);
				}	

				for( int passedIndex = 0; passedIndex < rawParams.Length; ++passedIndex )
                {
                    var rawParam = rawParams[passedIndex];
					// Null means no value was supplied for this position. The optional branch
					// below replaces it with the default.
					var passedValue = passedIndex < paramValuesInOrderAsSqlText.Length ? paramValuesInOrderAsSqlText[ passedIndex ] : null;

					string defValue;
					string noDefault;
					if( IsOptionalParam( rawParam, out noDefault, out defValue ) )
					{
						rawParam = noDefault;
						if( passedIndex >= paramValuesInOrderAsSqlText.Length )
						{
							// Use default value.
							passedValue = defValue;
						}
					}

					string rawNoOuputText;
					bool defnIsOutputParam = IsOutputParam( rawParam, out rawNoOuputText );

					string passedNoOuputText;
					bool passedIsOutputParam = IsOutputParam( passedValue, out passedNoOuputText );

				
					// A value passed for an OUTPUT parameter must itself end in OUTPUT (for
					// example "@result OUTPUT"), and a plain value must not. Otherwise the
					// copy-back after the body would not match the caller's intent.
					if( defnIsOutputParam != passedIsOutputParam )
						throw new Exception( "The OUTPUT flag on parameter '" + rawParam + "' does not match that on parameter value '" + paramValuesInOrderAsSqlText[passedIndex] + "'." );

					string idInDeclare;
					string declareTypeId = CalcUniqueNameFromSqlParameterSpec( rawNoOuputText, uniquifier, out idInDeclare );

					// passedNoOuputText has OUTPUT removed, so "@result OUTPUT" sets the renamed
					// variable from @result before the body runs.
					rawParamsListBlder.AppendFormat( "DECLARE {0} {1} SET {0} = {2} \r\n", declareTypeId, idInDeclare, passedNoOuputText );
				}

				return rawParamsListBlder.ToString();
            }
            else
            {
                // With no spec, only an empty value list is accepted. The line break still keeps
                // the three parts of the generated text on separate lines.
                if( paramValuesInOrderAsSqlText != null && paramValuesInOrderAsSqlText.Length != 0 )
                    throw new System.Exception( "Parameter spec is empty but " + paramValuesInOrderAsSqlText.Length + " parameter values were supplied." );

                return "\r\n";
            }
        }

		/// <summary>
		/// Turns a single parameter spec like "@x INT" into the name "@foo$x"
		/// if the uniquifier was foo, or into "@x" when no uniquifier is given.
		/// The type part ("INT") is returned in sqlParamTypeInfo.
		/// </summary>
		static private string CalcUniqueNameFromSqlParameterSpec( string sqlParamSpecNoOutput, string uniquifier, out string sqlParamTypeInfo )
		{
			int startPos = 0;
			for(; startPos < sqlParamSpecNoOutput.Length; ++startPos )
			{
				char ch = sqlParamSpecNoOutput[ startPos ];
				if( char.IsWhiteSpace( ch ) )
					continue;

				if( ch == '@' )
					break;

				throw new Exception( "Invalid parameter spec '" + sqlParamSpecNoOutput + "' does not start with @ symbol." );
			}
			if( startPos >= sqlParamSpecNoOutput.Length )
			{
				throw new Exception( "Invalid parameter spec '" + sqlParamSpecNoOutput + "' is empty."  );
			}

			int pastName = ReadPastSqlIdentifier( sqlParamSpecNoOutput, startPos + 1 );

			sqlParamTypeInfo = sqlParamSpecNoOutput.Substring( pastName ).Trim();

			// An empty uniquifier still gives "@$x" here, matching what UniquifySqlVariables
			// produces for the body.
			if( uniquifier != null )
			{
				return string.Format
				(
					"@{0}${1}",
					uniquifier,
					sqlParamSpecNoOutput.Substring( startPos + 1, pastName - startPos - 1 )
				);
			}
			else
			{
				return sqlParamSpecNoOutput.Substring( startPos, pastName - startPos );
			}
		}

		static private string CalcNameFromSqlParameterSpec( string sqlParamSpecNoOutput )
		{
			return CalcUniqueNameFromSqlParameterSpec( sqlParamSpecNoOutput, null );
		}

		private static string CalcUniqueNameFromSqlParameterSpec( string sqlParamSpecNoOutput, string uniquifier )
		{
			string unused;
			return CalcUniqueNameFromSqlParameterSpec( sqlParamSpecNoOutput, uniquifier, out unused );
		}
		#endregion

		#region GenerateUniqueParameterOUTPUTSetStatements(...)
		private static string GenerateUniqueParameterOUTPUTSetStatements( string sqlParameterSpec, string uniquifier, params string[] paramValuesInOrderAsSqlText )
		{
			if( !string.IsNullOrEmpty( sqlParameterSpec ) )
			{
				ValidateSqlIdentifierChacters( uniquifier );

				var rawParamsListBldr = new StringBuilder();
				string[] rawParams = SplitParameterSpec( sqlParameterSpec );

				int countOfRequiredParams = 0;
				int countOfParams = 0;
				foreach( var param in rawParams )
				{
					++countOfParams;

					if( !IsOptionalParam( param ) )
						++countOfRequiredParams;
				}

				// These are the same count rules as in the DECLARE generation, so both halves
				// accept or reject the same value lists.
				if
				(
					paramValuesInOrderAsSqlText.Length < countOfRequiredParams
					|| paramValuesInOrderAsSqlText.Length > countOfParams
				)
				{
					throw new Exception
					(
						string.Format
						(
							"Parameter spec indicates {0} parameters{3} but {1} parameter values were supplied.\r\nParam spec: {2}", 
							rawParams.Length, 
                            paramValuesInOrderAsSqlText.Length, 
							sqlParameterSpec,
							countOfRequiredParams == countOfParams ? "" : string.Format( " ({0} optional parameters)", countOfParams - countOfRequiredParams )
						)
					);
				}	

				for( int passedIndex = 0; passedIndex < rawParams.Length; ++passedIndex )
				{
					var rawParam = rawParams[passedIndex];

					string noDefaultValue;
					string defaultValue;
					if( IsOptionalParam( rawParam, out noDefaultValue, out defaultValue ) )
					{
						rawParam = noDefaultValue;
						if( passedIndex >= paramValuesInOrderAsSqlText.Length )
						{
							// Not passed, so there is nothing to copy back.
							continue;
						}
					}

					string rawNoOuputText;
					bool defnIsOutputParam = IsOutputParam( rawParam, out rawNoOuputText );

					string passedNoOuputText;
					bool passedIsOutputParam = IsOutputParam( paramValuesInOrderAsSqlText[passedIndex], out passedNoOuputText );

					if( defnIsOutputParam != passedIsOutputParam )
						throw new Exception( "The OUTPUT flag on parameter '" + rawParam + "' does not match that on parameter value '" + paramValuesInOrderAsSqlText[passedIndex] + "'." );

					// Only setting the output variables
					if( passedIsOutputParam )
						rawParamsListBldr.AppendFormat( "SET {0} = {1} \r\n", passedNoOuputText, CalcUniqueNameFromSqlParameterSpec( rawNoOuputText, uniquifier ) );	
				}

				return rawParamsListBldr.ToString();
			}
			else
			{
				if( paramValuesInOrderAsSqlText != null && paramValuesInOrderAsSqlText.Length != 0 )
					throw new System.Exception( "Parameter spec is empty but " + paramValuesInOrderAsSqlText.Length + " parameter values were supplied." );

				return "\r\n";
			}
		}
		#endregion
	}
}
