using System;
using System.Collections;
using System.Text;

namespace GarmeTor.Data
{
    /// <summary>
    /// Used to compose an SQL statement from modifier clauses.
    /// </summary>
    public class SqlDynamicText
    {
        #region Private Fields

        /// <summary>
        /// A composite format string: {0}, {1} and so on are filled from the clauses in order, so
        /// literal braces in the SQL must be written as {{ and }}.
        /// </summary>
        private string _ParmaterizedSql;
        /// <summary>
        /// Must not be null when Sql is read, because string.Format throws ArgumentNullException
        /// for a null argument array; a placeholder with no matching clause throws FormatException.
        /// </summary>
        private SqlDynamicClause[] _Clauses;

        private string _StoredProcedureName;
        private string _ParameterSpec;
        private string _ReturnType;

        #endregion

        #region Public Properties
        #region Write-Only Properties

        /// <summary>
        /// Sets the clauses needed for additional conditions in the SQL statement.
        /// </summary>
        public SqlDynamicClause[] Clauses
        {
            set
            {
                this._Clauses = value;
            }
        }

        #endregion
        #region Read-Only Properties

        /// <summary>
        /// The composed SQL statement with the appropriate clauses added where needed.
        /// </summary>
        public SqlProcedureText Sql
        {
            get
            {
                // Built on each read, so conditions changed after construction show up. Each
                // clause goes in through ToString, which returns GetClause; e.g. "SELECT ID FROM T
                // {0}" with conditions A and B gives "SELECT ID FROM T WHERE (A) AND (B) ".
                return new SqlProcedureText(SqlProcedureText.CommonUsagePatterns.Default, this._StoredProcedureName, this._ParameterSpec, this._ReturnType, string.Format(this._ParmaterizedSql, this._Clauses));
            }
        }

        #endregion
        #endregion

        #region Constructor

        /// <summary>
        /// Constructs the SqlDynamicText with the given base SQL statement and modifier
        /// clauses.
        /// </summary>
        /// <param name="parmaterizedSql">The string parmaterizedSql that has the modifier clauses.</param>
        /// <param name="clauses">An array of the modifier clauses.</param>
        public SqlDynamicText(string storedProcedureName, string parameterSpec, string returnType, string parmaterizedSql, params SqlDynamicClause[] clauses)
        {
            this._StoredProcedureName = storedProcedureName;
            this._ParameterSpec = parameterSpec;
            this._ReturnType = returnType;
            
            this._ParmaterizedSql = parmaterizedSql;
            this._Clauses = clauses;
        }

        #endregion
    }

    /// <summary>
    /// An abstract class for modifier clauses to an SQL statement.
    /// </summary>
    public abstract class SqlDynamicClause
    {
        #region Abstract Methods

        /// <summary>
        /// Method to get the string clause.
        /// </summary>
        /// <returns>The SQL clause.</returns>
        public abstract string GetClause();

        #endregion

        #region Protected & Base Methods

        /// <summary>
        /// Composite formatting calls ToString, so this is what lands in the SQL text.
        /// </summary>
        public override string ToString()
        {
            return this.GetClause();
        }

        #endregion
    }

    /// <summary>
    /// Defines the where clause of an SQL statement.
    /// </summary>
    public class SqlDynamicWhereClause : SqlDynamicClause
    {
        #region Private Fields

        private SqlDynamicCondition[] _Conditions;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructs the SqlDynamicWhereClause with the given conditions.
        /// </summary>
        /// <param name="conditions">An array of the conditions for the clause.</param>
        public SqlDynamicWhereClause(params SqlDynamicCondition[] conditions)
        {
            this._Conditions = conditions;
        }

        #endregion

        #region Public & Override Methods

        /// <summary>
        /// Returns the appropriate SQL statement for a where clause.
        /// </summary>
        /// <returns>A where clause composed of its parameterized conditions.</returns>
        public override string GetClause()
        {
            // Conditions with empty text are skipped; if all are empty the result is "" and no
            // WHERE is written. Each part ends with a space.
            string whereClause = "";
            foreach (SqlDynamicCondition condition in this._Conditions)
            {
                if (condition.Condition != "")
                {
                    if (whereClause == "")
                    {
                        whereClause = "WHERE (" + condition.Condition + ") ";
                    }
                    else
                    {
                        whereClause += "AND (" + condition.Condition + ") ";
                    }
                }
            }

            return whereClause;
        }

        #endregion
    }

    /// <summary>
    /// Creates a valid SQL condition statement from operator, field, and value parameters.
    /// </summary>
    public class SqlDynamicCondition
    {
        #region Protected Fields

        protected string ConditionOperator;
        protected string Field;
        protected object _Value;

        #endregion

        #region Public Properties

        /// <summary>
        /// The value for the condition.
        /// When set the condition will be updated based on the provided value.
        /// </summary>
        public virtual object Value
        {
            get
            {
                return this._Value;
            }
            // The value is written into the SQL text through ToString, not as a parameter and
            // without quotes, so the caller supplies any quoting. A collection becomes a list,
            // e.g. operator "IN" on field ID with {1, 2} gives "ID IN (1,2)". A string is not an
            // ICollection, so it is written whole.
            set
            {
                this._Value = value;

                if (this._Value != null)
                {
                    // Lists/Arrays are used as inputs for IN () clauses in SQL
                    ICollection collection = this._Value as ICollection;
                    string sqlValue;
                    if (collection == null)
                    {
                        sqlValue = this._Value.ToString();
                    }
                    else
                    {
                        StringBuilder myBuilder = new StringBuilder();

                        foreach (object item in collection)
                        {
                            if (myBuilder.Length > 0)
                            {
                                myBuilder.Append(",");
                            }
                            myBuilder.Append(item.ToString());
                        }

                        // An empty list would give "()", which cannot form a valid condition.
                        if (myBuilder.Length == 0)
                        {
                            throw new Exception("Value passed to SqlDynamicCondition is enumerable but has no values. The condition cannot be written.");
                        }

                        sqlValue = "(" + myBuilder.ToString() + ")";
                    }

                    this.Condition = this.Field + " " + this.ConditionOperator + " " + sqlValue;
                }
                else
                {
                    // A null value always yields IS NULL, whatever the operator.
                    this.Condition = this.Field + " IS NULL";
                }
            }
        }

        /// <summary>
        /// Returns the condition that the object has composed based on the field, value, and operator.
        /// </summary>
        public string Condition { get; protected set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a SqlDynamicCondition with the provided field, with the default operator
        /// of " ="
        /// </summary>
        /// <param name="field">The field to test.</param>
        /// <param name="value">The value to test against.</param>
        public SqlDynamicCondition(string field, object value) : this("=", field, value) { }
        /// <summary>
        /// Constructs a full SqlDynamicCondition with the given parameters.
        /// </summary>
        /// <param name="conditionOperator">The operator for the condition.</param>
        /// <param name="field">The field to test.</param>
        /// <param name="value">The value to test against.</param>
        public SqlDynamicCondition(string conditionOperator, string field, object value)
        {
            // Field and operator are set before Value because the setter, including an overriding
            // one, builds Condition from them.
            this.ConditionOperator = conditionOperator;
            this.Field = field;
            this.Value = value;
        }

        #endregion
    }

    /// <summary>
    /// Creates a valid SQL condition statement from operator, field, and value parameters.
    /// </summary>
    public class SqlDynamicConditionOptional : SqlDynamicCondition
    {
        public override object Value
        {
            get
            {
                return this._Value;
            }
            // Unlike the base, a null value or an empty collection gives an empty Condition, so
            // SqlDynamicWhereClause leaves it out.
            set
            {
                this._Value = value;

                if (this._Value != null)
                {
                    // Lists/Arrays are used as inputs for IN () clauses in SQL
                    ICollection collection = this._Value as ICollection;
                    string sqlValue;
                    if (collection == null)
                    {
                        sqlValue = this._Value.ToString();
                    }
                    else
                    {
                        StringBuilder myBuilder = new StringBuilder();

                        foreach (object item in collection)
                        {
                            if (myBuilder.Length > 0)
                            {
                                myBuilder.Append(",");
                            }
                            myBuilder.Append(item.ToString());
                        }

                        if (myBuilder.Length == 0)
                        {
                            this.Condition = "";
                            return;
                        }

                        sqlValue = "(" + myBuilder.ToString() + ")";
                    }

                    this.Condition = this.Field + " " + this.ConditionOperator + " " + sqlValue;
                }
                else
                {
                    this.Condition = "";
                }
            }
        }

        /// <summary>
        /// Constructs a SqlDynamicConditionOptional with the provided field, with the default operator
        /// of " ="
        /// </summary>
        /// <param name="field">The field to test.</param>
        /// <param name="value">The value to test against.</param>
        public SqlDynamicConditionOptional(string field, object value) : base(field, value) { }
        /// <summary>
        /// Constructs a full SqlDynamicCondition with the given parameters.
        /// </summary>
        /// <param name="conditionOperator">The operator for the condition.</param>
        /// <param name="field">The field to test.</param>
        /// <param name="value">The value to test against.</param>
        public SqlDynamicConditionOptional(string conditionOperator, string field, object value) : base(conditionOperator, field, value) { }
    }
}
