// STAND-IN, not Microsoft's SqlClient: there is no SQL Server here. It keeps the names and the members that
// Form1 calls and hands the work on to Npgsql and the local PostgreSQL that stubs/setup.sh prepares.
using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
    public class SqlException : Exception
    {
        public SqlException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class SqlConnection
    {
        internal readonly NpgsqlConnection Connection;

        public SqlConnection(string connectionString)
        {
            var sqlServer = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var postgres = new NpgsqlConnectionStringBuilder
            {
                Host = (string)sqlServer["Data Source"],
                Database = (string)sqlServer["Initial Catalog"],
                Username = (string)sqlServer["User ID"],
                Password = (string)sqlServer["Password"]
            };
            Connection = new NpgsqlConnection(postgres.ConnectionString);
        }

        // As SqlClient does, a server that can't be reached or refuses the login gives a SqlException.
        public void Open()
        {
            try
            {
                Connection.Open();
            }
            catch (NpgsqlException e)
            {
                throw new SqlException(e.Message, e);
            }
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class SqlCommand
    {
        private readonly NpgsqlCommand command;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            command = new NpgsqlCommand(cmdText, connection.Connection);
            Parameters = new SqlParameterCollection(command.Parameters);
        }

        public SqlParameterCollection Parameters { get; }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }
    }

    public class SqlParameterCollection
    {
        private readonly NpgsqlParameterCollection parameters;

        internal SqlParameterCollection(NpgsqlParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        // As SQL Server converts a string to the column's type, PostgreSQL gets a string untyped.
        public void Add(string parameterName, object value)
        {
            NpgsqlParameter parameter = parameters.AddWithValue(parameterName, value);
            if (value is string)
            {
                parameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown;
            }
        }
    }
}
