/*
 * Turns the stored SQL text and parameters into a SqlCommand on a given connection, optionally
 * enlisted in a transaction; each call builds a new command that the caller owns.
 */
using System;
using System.Data.SqlClient;

namespace FenviVo.DataBases
{
    public class MicrosoftSQLServerCommand : DataBaseCommandPackBase
    {
        public MicrosoftSQLServerCommand(String SQLCommand)
        {
            SetCommandBody(SQLCommand);
        }
        public SqlCommand GetSqlCommand(ref SqlConnection connection)
        {
            SqlCommand GenerateCommand = new SqlCommand(_CommandBody, connection);
            foreach (DataBaseCommandParameter Par in _CommandParameters)
            {
                // AddWithValue infers the SQL type from the .NET value; a null value is sent as DBNull.
                GenerateCommand.Parameters.AddWithValue(Par.ParameterName, Par.ParameterValue ?? DBNull.Value);
            }
            return GenerateCommand;
        }
        /// <summary>
        /// Use this overload whenever the connection has a pending local transaction, because
        /// SqlClient rejects commands on such a connection that are not enlisted in it.
        /// </summary>
        public SqlCommand GetSqlCommand(ref SqlConnection connection, ref SqlTransaction transaction)
        {
            SqlCommand GenerateCommand = new SqlCommand(_CommandBody, connection, transaction);
            foreach (DataBaseCommandParameter Par in _CommandParameters)
            {
                GenerateCommand.Parameters.AddWithValue(Par.ParameterName, Par.ParameterValue ?? DBNull.Value);
            }
            return GenerateCommand;
        }
    }
}
