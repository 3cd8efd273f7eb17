// Stand-in for System.Data.OleDb, compiled into FastPACSAdmin off Windows: Mono has no OleDb, and
// the providers the connection strings name are Windows-only. The work is handed on to SQLite
// through Mono.Data.Sqlite, on the file that the connection string's Data Source names. SQL passes
// through unchanged; "?" parameters bind by position.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder() { ConnectionString = connectionString };
            // Only Data Source is read, and every other key, Provider included, is ignored; real
            // OleDb uses Provider to choose the driver.
            Connection = new SqliteConnection("Data Source=" + builder["Data Source"] + ";FailIfMissing=True");
        }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string name, object value)
        {
            var parameter = new OleDbParameter(name, value);
            Add(parameter);
            return parameter;
        }
    }

    public class OleDbCommand
    {
        private readonly string commandText;
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
            Parameters = new OleDbParameterCollection();
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            using (var command = ToSqlite())
                return command.ExecuteNonQuery();
        }

        internal SqliteCommand ToSqlite()
        {
            var command = new SqliteCommand(commandText, connection.Connection);
            foreach (var parameter in Parameters)
                command.Parameters.Add(new SqliteParameter() { Value = parameter.Value ?? DBNull.Value });
            return command;
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable dataTable)
        {
            using (var sqliteCommand = command.ToSqlite())
            using (var adapter = new SqliteDataAdapter(sqliteCommand))
                return adapter.Fill(dataTable);
        }
    }
}
