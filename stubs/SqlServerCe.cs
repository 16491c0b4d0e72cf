// Replacement for SQL Server Compact's provider (System.Data.SqlServerCe), which is Windows-only and not served:
// it hands on to System.Data.SQLite, so an .sdf here is an SQLite file. A Password in the connection string is
// dropped, a missing file is not created and integers come back as Int32.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        internal SQLiteConnection Connection;

        public string ConnectionString { get; set; }

        public void Open()
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder { DataSource = (string)given["Data Source"], FailIfMissing = true };
            Connection = new SQLiteConnection(builder.ConnectionString);
            Connection.Open();
        }

        public void Close()
        {
            if (Connection != null)
                Connection.Close();
        }

        public void Dispose()
        {
            if (Connection != null)
                Connection.Dispose();
        }
    }

    public class SqlCeParameterCollection
    {
        readonly SQLiteParameterCollection _parameters;

        internal SqlCeParameterCollection(SQLiteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Unlike SQL Server Compact, which sets the parameter's SqlDbType from the second
        /// argument, this ignores the type.
        /// </summary>
        public SQLiteParameter Add(string parameterName, SqlDbType type)
        {
            SQLiteParameter parameter = new SQLiteParameter(parameterName);
            _parameters.Add(parameter);
            return parameter;
        }
    }

    public class SqlCeCommand : IDisposable
    {
        readonly SQLiteCommand _command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            // Binds to the SQLite connection that Open creates, so the SqlCeConnection must be
            // opened first, while SQL Server Compact keeps the connection object and needs it open
            // only when the command runs.
            _command = new SQLiteCommand(commandText, connection.Connection);
            Parameters = new SqlCeParameterCollection(_command.Parameters);
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public object ExecuteScalar()
        {
            object value = _command.ExecuteScalar();
            return (value is long) ? (int)(long)value : value;
        }

        public SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(_command.ExecuteReader(behavior));
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }

    public class SqlCeDataReader : IDisposable
    {
        readonly SQLiteDataReader _reader;

        internal SqlCeDataReader(SQLiteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public object this[int ordinal]
        {
            get
            {
                object value = _reader[ordinal];
                return (value is long) ? (int)(long)value : value;
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
