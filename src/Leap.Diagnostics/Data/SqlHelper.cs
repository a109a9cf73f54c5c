/*
 * Runs SQL Server commands through static helpers: each builds a new SqlCommand, lets
 * PrepareCommand open the connection and attach text, type, timeout, optional transaction and
 * parameters, then executes it. A connection-string overload opens and disposes its own
 * connection, while a passed connection or transaction is opened if needed and left open for the
 * caller.
 */
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace Leap.Diagnostics.Data
{
	public abstract class SqlHelper
	{
		private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());

		public static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
		{
			SqlCommand cmd = new SqlCommand();

			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
				int val = cmd.ExecuteNonQuery();
				// Detaching the parameters lets the caller pass the same SqlParameter objects to
				// another command; a SqlParameter can sit in only one command's collection at a
				// time, and adding it to a second one throws.
				cmd.Parameters.Clear();
				return val;
			}
		}

		/// <summary>
		/// Opens the connection if it is closed but never closes it; the caller owns it and it
		/// stays open after return.
		/// </summary>
		public static int ExecuteNonQuery(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
		{
			SqlCommand cmd = new SqlCommand();
			PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
			int val =  cmd.ExecuteNonQuery();
			cmd.Parameters.Clear();
			return val;
		}

		public static int ExecuteNonQuery(SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
		{
			SqlCommand cmd = new SqlCommand();
			PrepareCommand(cmd, trans.Connection , trans, cmdType, cmdText, commandParameters);
			int val = cmd.ExecuteNonQuery();
			cmd.Parameters.Clear();
			return val;
		}

		/// <summary>
		/// CloseConnection ties the connection to the returned reader, so the caller must close the
		/// reader to release it. With clearParams false the parameters stay on the out command, so
		/// the caller can still read them afterwards.
		/// </summary>
		public static SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, out SqlCommand cmd, bool clearParams, params SqlParameter[] commandParameters)
		{
			SqlConnection conn = new SqlConnection(connectionString);
			cmd = new SqlCommand();

			try
			{
				PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
				SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
				if (clearParams)
				{
					cmd.Parameters.Clear();
				}
				return dr;
			}
			catch
			{
				conn.Close();
				throw;
			}
		}

		public static SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
		{
			SqlCommand cmd = new SqlCommand();
			SqlConnection conn = new SqlConnection(connectionString);

			// we use a try/catch here because if the method throws an exception we want to 
			// close the connection throw code, because no datareader will exist, hence the 
			// commandBehaviour.CloseConnection will not work
			try
			{
				PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
				SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
				cmd.Parameters.Clear();
				return dr;
			}
			catch
			{
				conn.Close();
				throw;
			}
		}

		public static object ExecuteScalar(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
		{
			SqlCommand cmd = new SqlCommand();
            
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
				object val = cmd.ExecuteScalar();
				cmd.Parameters.Clear();
				return val;
			}
		}

		public static object ExecuteScalar(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
		{
			SqlCommand cmd = new SqlCommand();
			PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
			object val = cmd.ExecuteScalar();
			cmd.Parameters.Clear();
			return val; 
		}

		public static void CacheParameters(string cacheKey, params SqlParameter[] commandParameters)
		{
		}

		public static SqlParameter[] GetCachedParameters(string cacheKey)
		{
            return null;
		}

        private static void PrepareCommand(SqlCommand cmd, SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            // A connection that is already Open is used as it is, which the connection and
            // transaction overloads depend on.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            // CommandTimeout is in seconds, so 60000 lets a command run about 16.7 hours before
            // the client stops waiting.
            cmd.CommandTimeout = 60000;

            if (trans != null)
            {
                cmd.Transaction = trans;
            }
           
            cmd.CommandType = cmdType;

            // A null array is skipped; calling with no parameters passes an empty array, which
            // also adds nothing.
            if (cmdParms != null)
            {
                foreach (SqlParameter parm in cmdParms)
                {
                    cmd.Parameters.Add(parm);
                }
            }
        }
	}
}
