/*
 * Runs SQL on a connection the caller has already opened, either as a stored procedure call or as
 * a plain text batch. Each method builds one SqlCommand, runs ExecuteNonQuery and disposes the
 * command before it returns. The connection is left open for the caller. The parameter overloads
 * read their arrays as alternating name and value entries.
 */
using System.Data;
using System.Data.SqlClient;

namespace MinoTia.Security.Authorization.ContextWriter
{
    internal class DBUtil
    {
        /// <summary>
        /// execute a stored procedure without parameter
        /// </summary>
        public static int ExecuteNonQuery(SqlConnection connection, string procName)
        {
            using (SqlCommand command = new SqlCommand(procName, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// execute a stored procedure with a bunch of parameter/value pairs
        /// </summary>
        /// <param name="parameterValues">parameter/value pairs</param>
        public static int ExecuteNonQuery(SqlConnection connection, string procName, params string[] parameterValues)
        {
            SqlCommand command = new SqlCommand(procName, connection);
            try
            {
                command.CommandType = CommandType.StoredProcedure;
                int i = 0;
                // Entries are taken two at a time, so i always points at a name.
                while (i < parameterValues.Length)
                {
                    // The VarChar size is set to the value's length, so ("@id", "42") gives a
                    // parameter of size 2. A null value throws NullReferenceException, and an
                    // odd-length array throws IndexOutOfRangeException at its last name.
                    SqlParameter parameter = new SqlParameter(parameterValues[i], SqlDbType.VarChar, parameterValues[i + 1].Length);
                    parameter.Value = parameterValues[i + 1];
                    command.Parameters.Add(parameter);
                    i += 2;
                }
                return command.ExecuteNonQuery();
            }
            finally
            {
                command.Dispose();
            }
        }

        /// <summary>
        /// execute a stored procedure with a bunch of parameter/value pairs
        /// </summary>
        /// <param name="parameterValues">parameter/value pairs</param>
        public static int ExecuteNonQuery(SqlConnection connection, string procName, params object[] parameterValues)
        {
            SqlCommand command = new SqlCommand(procName, connection);
            try
            {
                command.CommandType = CommandType.StoredProcedure;
                int i = 0;
                while (i < parameterValues.Length)
                {
                    // The name is taken from ToString on the even entry, and SqlParameter infers
                    // the database type from the value object.
                    SqlParameter parameter = new SqlParameter(parameterValues[i].ToString() , parameterValues[i + 1]);
                    command.Parameters.Add(parameter);
                    i += 2;
                }
                return command.ExecuteNonQuery();
            }
            finally
            {
                command.Dispose();
            }
        }
        
        public static void ExecuteCommand(SqlConnection connection, string cmdText)
        {
            // Null or empty text returns without creating a command or calling the database.
            if (string.IsNullOrEmpty(cmdText))
                return;

            SqlCommand command = new SqlCommand(cmdText, connection);
            try
            {
                // The text is sent as written, such as the SET CONTEXT_INFO batch built by
                // ContextWriter.
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
            finally
            {
                command.Dispose();
            }
        }
    }
}
