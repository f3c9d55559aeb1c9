using System.Collections.Generic;

namespace GarmeTor.Data
{
    /// <summary>
    /// A builder class to prodece <see cref="SqlProcedureText"/> instances.
    /// </summary>
    public class SqlProcedureBuilder
    {
        /// <summary>
        /// Never null or empty; the constructor rejects both.
        /// </summary>
        private readonly string name; // Procedure name. required
        /// <summary>
        /// With no WithMechanism or As call, Build uses the default mechanism.
        /// </summary>
        private SqlProcedureText.CallMechanism callMechanism = SqlProcedureText.CommonUsagePatterns.Default;
        /// <summary>
        /// Kept in call order with duplicates; Build joins them as given.
        /// </summary>
        private List<string> parameters = new List<string>();
        /// <summary>
        /// A set, so naming the same object twice records it once.
        /// </summary>
        private HashSet<string> externalObjects = new HashSet<string>();
        private string sql = "";

        /// <summary>
        /// Create a new builder with the procedure name
        /// </summary>
        /// <param name="storedProcedureName">Procedure name</param>
        public SqlProcedureBuilder(string storedProcedureName)
        {
            if (string.IsNullOrEmpty(storedProcedureName))
            {
                throw new System.ArgumentException("storedProcedureName is null or empty.", "storedProcedureName");
            }
            this.name = storedProcedureName;
        }

        /// <summary>
        /// Sets the call mechanism for the procedure.
        /// </summary>
        /// <param name="callMechanism">One of the values in <see cref="SqlProcedureText.CallMechanism"/></param>
        public SqlProcedureBuilder WithMechanism(SqlProcedureText.CallMechanism callMechanism)
        {
            this.callMechanism = callMechanism;
            return this;
        }

        /// <summary>
        /// Indicates the procedure is a Nxerial stored procedure.
        /// </summary>
        public SqlProcedureBuilder AsStored()
        {
            this.callMechanism = SqlProcedureText.CommonUsagePatterns.Stored;
            return this;
        }

        /// <summary>
        /// Indicates the procedure is a Nxerial action query.
        /// </summary>
        public SqlProcedureBuilder AsAction()
        {
            this.callMechanism = SqlProcedureText.CommonUsagePatterns.Action;
            return this;
        }

        /// <summary>
        /// Indicates the procedure is a Nxerial utilities function.
        /// </summary>
        public SqlProcedureBuilder AsUtility()
        {
            this.callMechanism = SqlProcedureText.CommonUsagePatterns.Utility;
            return this;
        }

        /// <summary>
        /// Indicates the procedure is an SQL code snippet.
        /// </summary>
        public SqlProcedureBuilder AsSnippet()
        {
            this.callMechanism = SqlProcedureText.CommonUsagePatterns.Snippet;
            return this;
        }

        /// <summary>
        /// Appends a declaration for a new parameter to the stored procedure, this declaration is a reference to one of
        /// the parameters in <see cref="SqlParameterLookup"/>, aka: "@PatientID bigint"
        /// </summary>
        /// <param name="parameter">the declaration string from <see cref="SqlParameterLookup"/></param>
        public SqlProcedureBuilder AddParameter(string parameter)
        {
            this.parameters.Add(parameter);
            return this;
        }

        /// <summary>
        /// Indicates that you will be referencing another stored procedure/function/whatever inside of this one
        /// </summary>
        /// <param name="externalObjectName">The name of the object you will be referencing.</param>
        public SqlProcedureBuilder AddExternal(string externalObjectName)
        {
            this.externalObjects.Add(externalObjectName);
            return this;
        }

        /// <summary>
        /// Completes your SQL for your stored procedure
        /// </summary>
        /// <param name="sql">SQL that makes up your sproc</param>
        /// <remarks>For all intents and purposes, <c>sql</c> could start with "DECLARE @taco int SET @taco = 0;" 
        /// but this is less readable than using the <see cref="AddParameter">AddParameter</see> method.
        /// </remarks>
        public SqlProcedureBuilder WithSql(string sql)
        {
            // Replaces any earlier SQL; with no call the body is "".
            this.sql = sql;
            return this;
        }

        /// <summary>
        /// Returns a <see cref="SqlProcedureText"/> that contains all of your procedure definition fluent work.  Once called, you can continue to use
        /// this SqlProcedureBuilder to create new SqlProcedureTexts if need be.
        /// </summary>
        public SqlProcedureText Build()
        {
            // E.g. "@PatientID bigint" and "@Name nvarchar(50)" give "@PatientID bigint, @Name
            // nvarchar(50)"; no parameters give "". The string is fixed here, so parameters added
            // after Build do not change the returned instance.
            var parameterList = string.Join(", ", this.parameters);
            // No return type is passed.
            var returnValue = new SqlProcedureText(this.callMechanism, this.name, parameterList, null, this.sql);
            // Adds the external names collected so far to the new instance.
            returnValue.ExternalObjects.UnionWith(this.externalObjects);
            return returnValue;
        }
    }
}
