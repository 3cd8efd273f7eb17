/*
 * Runs SQL against two OLE DB databases, one reached through the dBase connection string and one
 * through the Access connection string. Each method opens its own connection, runs a single
 * statement and closes it, so no state is shared between calls. The rollback generators select the
 * rows that a where clause matches and turn each row into an INSERT with the same column list,
 * with values formatted by SqlLiteral. They must run before the matching delete, because
 * afterwards the select finds no rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Web;

namespace FastPACSAdmin.Helpers
{
    public static class DBAccessHelper
    {
        /// <summary>
        /// The table keeps the column schema of the result even when no rows match, and the
        /// rollback generators rely on that for their column list.
        /// </summary>
        public static DataTable GetDataQueryDBase(string sql)
        {
			DataTable resTbl = new DataTable();

			OleDbConnection conn = new OleDbConnection(ConnectionStringHelper.GetDICOMdBaseConnectionString());
			conn.Open();
			if (conn.State == ConnectionState.Open)
			{
				OleDbCommand cmd = new OleDbCommand(sql, conn);

				OleDbDataAdapter da = new OleDbDataAdapter(cmd);
				da.Fill(resTbl);
				conn.Close();
			}
			return resTbl;
        }

		/// <summary>
		/// whereClause is appended verbatim after the table name, so it must include its own WHERE
		/// keyword, or be empty to copy every row. Example: for table Patients, "WHERE ID = 5" and
		/// one row (5, "O'Neil "), the result is INSERT INTO Patients (ID,Name)
		/// VALUES(5,'O''Neil').
		/// </summary>
		public static List<string> GenerateRollbackDeleteQueryDBase(string tableName, string whereClause)
		{
			List<string> sqlToRollback = new List<string>();

			string sql = string.Format("SELECT * FROM {0} {1}", tableName, whereClause);

			List<string> columnNames = new List<string>();
			List<string> columnValues = new List<string>();

			DataTable resTbl = GetDataQueryDBase(sql);

			foreach(DataColumn tblCol in resTbl.Columns)
			{
				columnNames.Add(tblCol.ColumnName);
			}

			foreach(DataRow drw in resTbl.Rows)
			{
				// One list is reused for every row, so clearing it keeps a previous row's values
				// out of this row's VALUES list.
				columnValues.Clear();
				foreach(string colName in columnNames)
				{
					columnValues.Add(SqlLiteral(drw[colName]));
				}

				string rollbackQuery = string.Format("INSERT INTO {0} ({1}) VALUES({2})",
					tableName, string.Join(",",columnNames), string.Join(",", columnValues));

				sqlToRollback.Add(rollbackQuery);
			}

			return sqlToRollback;
		}


		/// <summary>
		/// A column value as a literal of its own type in a restore statement: NULL, a number or
		/// logical value unquoted, a date between # signs as Access reads it, and text trimmed and quoted.
		/// </summary>
		private static string SqlLiteral(object value)
		{
			if (value is DBNull)
				return "NULL";
			// Doubling each single quote keeps an embedded quote inside the literal.
			if (value is string)
				return string.Format("'{0}'", value.ToString().Trim().Replace("'", "''"));
			if (value is DateTime)
				return "#" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "#";
			if (value is bool)
				return (bool)value ? "TRUE" : "FALSE";
			// The invariant culture gives 2.5 rather than "2,5" regardless of the server's locale.
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Access counterpart of the dBase query method, with the same empty-table behaviour.
		/// </summary>
		public static DataTable GetDataQueryAccessDB(string sql)
		{
			DataTable resTbl = new DataTable();

			OleDbConnection conn = new OleDbConnection(ConnectionStringHelper.GetDICOMAccessDBConnectionString());
			conn.Open();
			if (conn.State == ConnectionState.Open)
			{
				OleDbCommand cmd = new OleDbCommand(sql, conn);

				OleDbDataAdapter da = new OleDbDataAdapter(cmd);
				da.Fill(resTbl);
				conn.Close();
			}
			return resTbl;
		}

		/// <summary>
		/// Same as the dBase generator, but it reads from the Access connection, so its statements
		/// belong to that database.
		/// </summary>
		public static List<string> GenerateRollbackDeleteQueryAccess(string tableName, string whereClause)
		{
			List<string> sqlToRollback = new List<string>();

			string sql = string.Format("SELECT * FROM {0} {1}", tableName, whereClause);

			List<string> columnNames = new List<string>();
			List<string> columnValues = new List<string>();

			DataTable resTbl = GetDataQueryAccessDB(sql);

			foreach (DataColumn tblCol in resTbl.Columns)
			{
				columnNames.Add(tblCol.ColumnName);
			}

			foreach (DataRow drw in resTbl.Rows)
			{
				columnValues.Clear();
				foreach (string colName in columnNames)
				{
					columnValues.Add(SqlLiteral(drw[colName]));
				}

				string rollbackQuery = string.Format("INSERT INTO {0} ({1}) VALUES({2})",
					tableName, string.Join(",", columnNames), string.Join(",", columnValues));

				sqlToRollback.Add(rollbackQuery);
			}

			return sqlToRollback;
		}

		/// <summary>
		/// OLE DB binds ? placeholders by position, so the list order must match the placeholder
		/// order in sql. The return value is the same constant whenever no exception is thrown.
		/// </summary>
		public static string ExecuteQueryWithParametersDBase(string sql, List<OleDbParameter> parameters)
		{
			OleDbConnection conn = new OleDbConnection(ConnectionStringHelper.GetDICOMdBaseConnectionString());
			conn.Open();
			if (conn.State == ConnectionState.Open)
			{
				OleDbCommand cmd = new OleDbCommand(sql, conn);

				cmd.Parameters.Clear();

				// The caller's own parameter objects are added, so they keep their declared types
				// and sizes but cannot be added to another command's collection at the same time.
				cmd.Parameters.AddRange(parameters.ToArray());

				cmd.ExecuteNonQuery();
				conn.Close();
			}
			return "success";
		}

		/// <summary>
		/// The affected-row count from ExecuteNonQuery is discarded.
		/// </summary>
		public static string ExecuteQueryDBase(string sql)
		{
			OleDbConnection conn = new OleDbConnection(ConnectionStringHelper.GetDICOMdBaseConnectionString());
			conn.Open();
			if (conn.State == ConnectionState.Open)
			{
				OleDbCommand cmd = new OleDbCommand(sql, conn);

				cmd.ExecuteNonQuery();
				conn.Close();
			}
			return "success";
		}

		public static string ExecuteQueryWithParametersAccessDB(string sql, List<OleDbParameter> parameters)
		{
			OleDbConnection conn = new OleDbConnection(ConnectionStringHelper.GetDICOMAccessDBConnectionString());
			conn.Open();
			if (conn.State == ConnectionState.Open)
			{
				OleDbCommand cmd = new OleDbCommand(sql, conn);

				cmd.Parameters.Clear();

				foreach (var par in parameters)
				{
					// New parameters are built from only the name and value, so the type is
					// inferred from the value and the caller's type, size and direction are
					// dropped.
					cmd.Parameters.AddWithValue(par.ParameterName, par.Value);
				}

				cmd.ExecuteNonQuery();
				conn.Close();
			}
			return "success";
		}

		/// <summary>
		/// Access counterpart of ExecuteQueryDBase.
		/// </summary>
		public static string ExecuteQueryAccessDB(string sql)
		{
			OleDbConnection conn = new OleDbConnection(ConnectionStringHelper.GetDICOMAccessDBConnectionString());
			conn.Open();
			if (conn.State == ConnectionState.Open)
			{
				OleDbCommand cmd = new OleDbCommand(sql, conn);

				cmd.ExecuteNonQuery();
				conn.Close();
			}
			return "success";
		}
	}
}
