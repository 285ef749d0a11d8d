using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Logging.SearchConditionExpression;

namespace Logging.SQLite
{
	/// This visitor generates an SQL expression corresponding to the visited Expression
	/// by joining category related logs and log related logs. Please see IVisitor.
	public class SQLiteVisitor : IVisitor
	{
		#region Mapping of enumeration to SQL string

		///Used to map the relational operator to an sql relational operator.
		private static Dictionary<ERelationalOperator, string> s_mapRelationalOperatorToSql;

		#endregion

		#region LogEntry filtering

		///Used to map each available field in LogEntryPredicateExpression to an SQL expression.
		private static Dictionary<LogEntryPredicateExpression.ELogEntryField, string> s_mapLogEntryFieldToSql;

		#endregion

		#region Category filtering

		///Used to map each available field in CategoryPredicateExpression to an SQL expression.
		private static Dictionary<CategoryPredicateExpression.ECategoryField,string> s_mapCategoryFieldToSql;

		#endregion

		#region sql query components

		///Armed with all fields available in the LogEntry table in the database,
		///it is used to construct a SQL query to retrieve log entries.
		private static string s_strSelectingFields;

		///Used to construct a select SQL query.
		private static string s_strSqlSelectTemplate;
		///Must be used together with s_strSqlSelectTemplate to construct a SQL count query.
		private static string s_strSqlCount;

		///Used to add a where SQL clause.
		private static string s_strSqlWhereTemplate;

		///Used to sort the selected log entries newest first.
		private static string s_strSqlOrderByDateDesc;

		///Used to add a limit offset SQL clause.
		private static string s_strSqlFirstSkipTemplate;

		///A where SQL clause that causes each log entry record to be part
		///of a category expression supplied in the expression parameter given to the
		///GetSelectCountSqlQuery or GetSelectRowRangeSqlQuery when they were called.
		private static string s_strSqlExistCategoryLogEntryTemplate;

		#endregion

		#region static constructor

		/// <summary>
		/// All maps and templates are built once per process and shared by every visitor, which
		/// only reads them.
		/// </summary>
		static SQLiteVisitor()
		{
			// The LIKE forms escape with a backslash, so any % or _ in a constant is a wildcard
			// unless the caller has already escaped it.
			s_mapRelationalOperatorToSql = new Dictionary<ERelationalOperator, string>()
			{
				{ERelationalOperator.Contain, @"{0} LIKE {1} ESCAPE '\'"},
				{ERelationalOperator.NotContain, @"{0} NOT LIKE {1} ESCAPE '\'"},

				{ERelationalOperator.Equal, @"{0}={1}"},
				{ERelationalOperator.Greater, @"{0}>{1}"},
				{ERelationalOperator.GreaterOrEqual, @"{0}>={1}"},
				{ERelationalOperator.Less, @"{0}<{1}"},
				{ERelationalOperator.LessOrEqual, @"{0}<={1}"},
				{ERelationalOperator.NotEqual, @"{0}<>{1}"}
			};

			//------------------------LogEntryPredicateExpression.ELogEntryField with encapsulated qualifier
			s_mapLogEntryFieldToSql = new Dictionary<LogEntryPredicateExpression.ELogEntryField      , string>()
			{
				{ LogEntryPredicateExpression.ELogEntryField.Message     , @"LogEntry.""MESSAGE"""},

				{ LogEntryPredicateExpression.ELogEntryField.Tag         , @"LogEntry.Tag"},
				{ LogEntryPredicateExpression.ELogEntryField.SessionId   , @"LogEntry.SessionId"},

				{ LogEntryPredicateExpression.ELogEntryField.AssemblyName, @"LogEntry.AssemblyName"},
				{ LogEntryPredicateExpression.ELogEntryField.ClassName   , @"LogEntry.ClassName"},
				{ LogEntryPredicateExpression.ELogEntryField.MethodName  , @"LogEntry.MethodName"},

				{ LogEntryPredicateExpression.ELogEntryField.Date        , @"LogEntry.""DATE"""},
				{ LogEntryPredicateExpression.ELogEntryField.Timestamp   , @"LogEntry.""TIMESTAMP"""},

				{ LogEntryPredicateExpression.ELogEntryField.ThreadId    , @"LogEntry.ThreadId"},
				{ LogEntryPredicateExpression.ELogEntryField.ThreadName  , @"LogEntry.ThreadName"},
				{ LogEntryPredicateExpression.ELogEntryField.WindowsIdentity, @"LogEntry.WindowsIdentity"}

			};

			//------------------------CategoryPredicateExpression.ECategoryField
			s_mapCategoryFieldToSql = new Dictionary<CategoryPredicateExpression.ECategoryField, string>()
			{
				{ CategoryPredicateExpression.ECategoryField.CategoryId, @"Category.Id"},
				{ CategoryPredicateExpression.ECategoryField.Category, @"Category.Category"}
			};

			//-----------------------All Fields from Logentry table that may be part of an sql query

			s_strSelectingFields =  ( 
									s_mapLogEntryFieldToSql.Values.Aggregate
									(
										new StringBuilder("LogEntry.Id"), 
										(accum,item)=> {accum.AppendFormat(", {0}", item); 
										// The order of the map values decides the column indexes
										// read in SQLiteLogEntrySource, with LogEntry.Id always at
										// index 0.
										return accum;}
									)
								).ToString();

			//------------------------templates
			s_strSqlSelectTemplate = @"SELECT {0} FROM LogEntry";
			s_strSqlCount = @"COUNT(*)";

			s_strSqlWhereTemplate = @" WHERE {0}";

			s_strSqlOrderByDateDesc = @" ORDER BY LogEntry.""DATE"" DESC, LogEntry.Id DESC";

			s_strSqlFirstSkipTemplate = @" LIMIT {0} OFFSET {1}";

			// An entry matches when at least one of its categories satisfies the collected
			// category condition.
			s_strSqlExistCategoryLogEntryTemplate = @"EXISTS (SELECT * FROM CategoryLogEntry WHERE LogEntry.ID = CategoryLogentry.LOGENTRYID AND CategoryLogEntry.CATEGORYID IN (SELECT Category.ID FROM Category WHERE {0}))";
		}

		#endregion

		#region private member fields

		///Caches the accumulated log entry expressions appended as a single string.
		private StringBuilder _sbldLogEntryCondition;

		///Caches the accumulated category expressions appended as a single string.
		private StringBuilder _sbldCategoryCondition;

		///The values of the Int64 and DateTime constants, by the parameter names that stand for them
		///in the query; the commands that run the query take them.
		public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

		///Caches the state whether category expression has already been encountered while visiting the expression.
		private bool _bHasStartedCategoryExpr;

		///Caches the state whether category expression has already been completely visited.
		private bool _bHasFinishedCategoryExpr;

		///Caches the position of the category expression placeholder in the log entry condition.
		private int _iCategoryPlaceholderIndex;
		#endregion


		///Inserts a placeholder where the content of the s_strSqlExistCategoryLogEntryTemplate
		///template will be placed.
		private void _startCategoryExpression()
		{ 
			// Only the first category expression places a {0} placeholder in the log entry
			// condition; later category nodes add to the same category condition.
			if (! _bHasStartedCategoryExpr)
			{
				_bHasStartedCategoryExpr = true;

				// place category expression placeholder
				_iCategoryPlaceholderIndex = _sbldLogEntryCondition.Length;
				_sbldLogEntryCondition.Append(@"{0}");
			}

			// A category expression after a finished one throws, so all category parts of a tree
			// must stay together in one group.
			if (_bHasFinishedCategoryExpr)
			{
				throw new InvalidOperationException(Logging.Properties.Resources.CategoryExpressionHasBeenEncounteredTwice);
			}

		}

		///Create the sql expression in the place where the category expression
		///was inserted.
		private void _finishCategoryExpression()
		{
			if (_bHasStartedCategoryExpr && !_bHasFinishedCategoryExpr)
			{
				// The placeholder is replaced at its recorded position, so braces elsewhere in the
				// log entry condition, such as in a text constant, are left untouched.
				_bHasFinishedCategoryExpr = true;

				// place real category expression
				_sbldLogEntryCondition.Remove(_iCategoryPlaceholderIndex, 3).Insert(_iCategoryPlaceholderIndex, string.Format(s_strSqlExistCategoryLogEntryTemplate, _sbldCategoryCondition));
			}
		}

		///Returns the string representation of the passed in object.
		///The string representation is already formatted in a way that can be used
		///an as sql operand.
		///
		///@param[in] constant Constant from Expressions tree.
		///
		///@return The processed constant.
		private string _processConstant(object constant)
		{
			// Types other than string, int, long, DateTime and LogMessageTag become an empty operand
			// and give invalid SQL.
			string strConstant = string.Empty;

			// Single quotes are doubled so a text constant stays one SQL string literal.
			if (constant is string) strConstant = @"'"+constant.ToString().Replace(@"'",@"''")+@"'";
			else if (constant is Int32) 
			{
				int num = (int)constant;
				strConstant = num.ToString();
			}
			else if (constant is Int64 || constant is DateTime)
			{
				// Timestamps and dates go in as command parameters, written as the sink stores them.
				strConstant = "@p" + Parameters.Count;
				Parameters.Add(strConstant, constant);
			}
			else if (constant is LogMessageTag) 
			{
				// The tag is compared as its integer value, matching how it is stored.
				strConstant = ( (int) ((LogMessageTag)constant) ).ToString(); // enum to int to string
			}

			return strConstant;
	

		}

		public void Visit(NotExpression expression)
		{
			// Any non-category node closes an open category group, so category nodes must be
			// adjacent in the tree.
			_finishCategoryExpression();

			_sbldLogEntryCondition.Append("NOT ");
			expression.Operand.Accept(this);
		}

		/// <summary>
		/// All operands must hold, so they are joined with AND; an empty list becomes 1=1, which
		/// always matches.
		/// </summary>
		public void Visit(AnyExpression expression)
		{
			_finishCategoryExpression();

			_sbldLogEntryCondition.Append("(");
			if (expression.Operands.Count > 0)
			{
				LinkedListNode<IExpression> itemnode = expression.Operands.First;
				itemnode.Value.Accept(this);
				itemnode = itemnode.Next;

				for(; itemnode != null; itemnode = itemnode.Next)
				{
					_sbldLogEntryCondition.Append(" AND ");
					itemnode.Value.Accept(this);
				}
			}
			else _sbldLogEntryCondition.Append("1=1");

			_sbldLogEntryCondition.Append(")");
		}

		public void Visit(AnyLogEntryExpression expression)
		{
			_finishCategoryExpression();

			_sbldLogEntryCondition.Append("(");
			if (expression.Operands.Count > 0)
			{
				LinkedListNode<LogEntryExpression> itemnode = expression.Operands.First;
				itemnode.Value.Accept(this);
				itemnode = itemnode.Next;

				for(; itemnode != null; itemnode = itemnode.Next)
				{
					_sbldLogEntryCondition.Append(" AND ");
					itemnode.Value.Accept(this);
				}
			}
			else _sbldLogEntryCondition.Append("1=1");

			_sbldLogEntryCondition.Append(")");
		}

		public void Visit(AnyCategoryExpression expression)
		{
			_startCategoryExpression();

			_sbldCategoryCondition.Append("(");
			if (expression.Operands.Count > 0)
			{
				LinkedListNode<CategoryExpression> itemnode = expression.Operands.First;
				itemnode.Value.Accept(this);
				itemnode = itemnode.Next;

				for(; itemnode != null; itemnode = itemnode.Next)
				{
					_sbldCategoryCondition.Append(" AND ");
					itemnode.Value.Accept(this);
				}
			}
			else _sbldCategoryCondition.Append("1=1");

			_sbldCategoryCondition.Append(")");
		}

		/// <summary>
		/// At least one operand must hold, so they are joined with OR; an empty list still becomes
		/// 1=1, which always matches.
		/// </summary>
		public void Visit(ExistExpression expression)
		{
			_finishCategoryExpression();

			_sbldLogEntryCondition.Append("(");
			if (expression.Operands.Count > 0)
			{
				LinkedListNode<IExpression> itemnode = expression.Operands.First;
				itemnode.Value.Accept(this);
				itemnode = itemnode.Next;

				for(; itemnode != null; itemnode = itemnode.Next)
				{
					_sbldLogEntryCondition.Append(" OR ");
					itemnode.Value.Accept(this);
				}
			}
			else _sbldLogEntryCondition.Append("1=1");

			_sbldLogEntryCondition.Append(")");
		}

		public void Visit(ExistLogEntryExpression expression)
		{
			_finishCategoryExpression();

			_sbldLogEntryCondition.Append("(");
			if (expression.Operands.Count > 0)
			{
				LinkedListNode<LogEntryExpression> itemnode = expression.Operands.First;
				itemnode.Value.Accept(this);
				itemnode = itemnode.Next;

				for(; itemnode != null; itemnode = itemnode.Next)
				{
					_sbldLogEntryCondition.Append(" OR ");
					itemnode.Value.Accept(this);
				}
			}
			else _sbldLogEntryCondition.Append("1=1");

			_sbldLogEntryCondition.Append(")");
		}

		public void Visit(ExistCategoryExpression expression)
		{
			_startCategoryExpression();

			_sbldCategoryCondition.Append("(");
			if (expression.Operands.Count > 0)
			{
				LinkedListNode<CategoryExpression> itemnode = expression.Operands.First;
				itemnode.Value.Accept(this);
				itemnode = itemnode.Next;

				for(; itemnode != null; itemnode = itemnode.Next)
				{
					_sbldCategoryCondition.Append(" OR ");
					itemnode.Value.Accept(this);
				}
			}
			else _sbldCategoryCondition.Append("1=1");

			_sbldCategoryCondition.Append(")");
		}


		/// <summary>
		/// The map lookups throw KeyNotFoundException for an operator or field missing from the
		/// static maps.
		/// </summary>
		public void Visit(LogEntryPredicateExpression expression)
		{
			_sbldLogEntryCondition.Append("(");

			_sbldLogEntryCondition.AppendFormat(
					s_mapRelationalOperatorToSql[expression.Relation],
					s_mapLogEntryFieldToSql[expression.Field],                    
					_processConstant(expression.Constant)
				);

			_sbldLogEntryCondition.Append(")");
		}

		public void Visit(CategoryPredicateExpression expression)
		{
			_sbldCategoryCondition.Append("(");

			_sbldCategoryCondition.AppendFormat(
					s_mapRelationalOperatorToSql[expression.Relation],
					s_mapCategoryFieldToSql[expression.Field],                    
					_processConstant(expression.Constant)
				);

			_sbldCategoryCondition.Append(")");
		}


		/// See SearchConditionExpression.IVisitor
		public string GetSelectCountSqlQuery()
		{
			
			// Pending category text must be merged before the WHERE clause is read.
			_finishCategoryExpression();

			//construct the SQL statement
			StringBuilder query = new StringBuilder();


			query.AppendFormat(s_strSqlSelectTemplate, s_strSqlCount);

			// An empty condition leaves out WHERE, so all rows are counted.
			if (! string.IsNullOrWhiteSpace(_sbldLogEntryCondition.ToString()))
			{
				query.Append(" ");
				query.AppendFormat(s_strSqlWhereTemplate, _sbldLogEntryCondition);
			}

			return query.ToString();

		}

		///See SearchConditionExpression.IVisitor.
		public string GetSelectRowRangeSqlQuery(int from, int count)
		{
			_finishCategoryExpression();

			//construct the SQL statement
			StringBuilder query = new StringBuilder();

			query.AppendFormat(s_strSqlSelectTemplate, s_strSelectingFields);

			if (! string.IsNullOrWhiteSpace(_sbldLogEntryCondition.ToString()))
			{
				query.AppendFormat(s_strSqlWhereTemplate, _sbldLogEntryCondition);
			}

			query.Append(s_strSqlOrderByDateDesc);

			// Paging is added only when count is positive and from is not negative. For example,
			// from 20 and count 10 give LIMIT 10 OFFSET 20, and a count of 0 or -1 returns every
			// row.
			if (count > 0 && from >=0)
			{
				query.AppendFormat(s_strSqlFirstSkipTemplate, count, from);
			}

			return query.ToString();

		}

		/// <summary>
		/// Each instance builds one query; reuse after GetSelect calls would stack conditions.
		/// </summary>
		public SQLiteVisitor()
		{
			_sbldLogEntryCondition = new StringBuilder();
			_sbldCategoryCondition = new StringBuilder();

			_bHasStartedCategoryExpr = false;
			_bHasFinishedCategoryExpr = false;
		}

	}
}
