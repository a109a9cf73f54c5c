/*
 * Maps rows of the Errors table to Model.Error objects and back, through stored procedures run by
 * SqlHelper on connections built from Config. Insert, Update and Delete each open a connection and
 * transaction, commit on success, and on failure roll back and throw a plain Exception. Reads map
 * columns by position, so every read procedure must return the same seven columns in the same
 * order. Insert and Update share one parameter set from GetParameters, and
 * ExceptionSearchParameters builds the filters used by Search here and in the Occurence search.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Leap.Diagnostics.Data
{
	//
	// Data Access Layer for Errors Table    
	//

	/// <summary>
	/// DAL Layer for Errors table.
	/// </summary>
	public class Error
	{
		#region Constant Declarations
		private const string SP_INSERT = "Errors_Insert";		// Insert Stored Procedure.
		private const string SP_UPDATE = "Errors_Update";		// Update Stored Procedure.
		private const string SP_DELETE = "Errors_Delete";		// Delete Stored Procedure.
		private const string SP_GETBYID = "Errors_GetById";		// Select By Primary Key Stored Procedure.
		/// <summary>
		/// Maximum characters per comma-separated id chunk sent to the occurrence lookup; a longer
		/// id list is split into several procedure calls.
		/// </summary>
		private const int IDLIST_SIZE_LIMIT = 500;				// IDList size limit
		#endregion

		#region Constants Added as part of Code Enhancements.
		private const string SP_GETBYOCCURENCES = "Errors_GetByOccurences";		// Returns collection for foreign key column.
		private const string SP_GETBYHASH = "Errors_GetByHash";		// Select By Alternate Key Stored Procedure.
		private const string SP_GETALL = "Errors_GetAll";		// GetAll Stored Procedure.
		private const string SP_SEARCH = "Errors_Search";		// Search Stored Procedure.
		#endregion
		#region Insert Method
		///<Summary>
		/// Inserts data into Errors Table
		///</summary>        
		public int Insert(Model.Error error)
		{
			SqlParameter[] param;
			param = GetParameters();
			// The procedure hands back the new row's id through @ErrorId, so this slot is
			// output-only here and its value is read after the commit.
			param[0].Direction = System.Data.ParameterDirection.Output;
			param[1].Value = error.SourceComputer;
			param[2].Value = error.ExceptionXml;
			param[3].Value = error.AppDomain;
			param[4].Value = error.StackTrace;
			param[5].Value = error.ErrorMessage;
			param[6].Value = error.Hash;
			FinalizeParameters(param);
			using (SqlConnection connection = new SqlConnection(Data.Config.GetConnectionString()))
			{
				connection.Open();
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					try
					{
						SqlHelper.ExecuteNonQuery(transaction, CommandType.StoredProcedure, SP_INSERT, param);
						transaction.Commit();
						return (int)param[0].Value;
					}
					catch (Exception exc)
					{
						transaction.Rollback();
						// The rollback runs before rethrowing, and only the message is kept, so
						// callers lose the SqlException type and its stack trace.
						throw new Exception(exc.Message);
					}
				}
			}
		}
		#endregion

		#region Update Method
		///<Summary>
		/// Updates data in Errors.
		///</summary>
		public void Update(Model.Error error)
		{
			SqlParameter[] param;
			param = GetParameters();
			// Unlike Insert, @ErrorId carries the existing row's key into the procedure to pick
			// which row is changed.
			param[0].Direction = System.Data.ParameterDirection.Input;
			param[0].Value = error.Id;
			param[1].Value = error.SourceComputer;
			param[2].Value = error.ExceptionXml;
			param[3].Value = error.AppDomain;
			param[4].Value = error.StackTrace;
			param[5].Value = error.ErrorMessage;
			param[6].Value = error.Hash;
			FinalizeParameters(param);
			using (SqlConnection connection = new SqlConnection(Data.Config.GetConnectionString()))
			{
				connection.Open();
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					try
					{
						SqlHelper.ExecuteNonQuery(transaction, CommandType.StoredProcedure, SP_UPDATE, param);
						transaction.Commit();
					}
					catch (Exception exc)
					{
						transaction.Rollback();
						throw new Exception(exc.Message);
					}
				}
			}
		}
		#endregion

		#region Delete Method
		///<Summary>
		/// Deletes data from Errors
		///</summary>
		public void Delete(int id)
		{
			// Delete needs only the key, so it builds a one-element array instead of using the
			// cached insert set.
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@ErrorId", SqlDbType.Int) };
			param[0].Value = id;
			FinalizeParameters(param);
			using (SqlConnection connection = new SqlConnection(Data.Config.GetConnectionString()))
			{
				connection.Open();
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					try
					{
						SqlHelper.ExecuteNonQuery(transaction, CommandType.StoredProcedure, SP_DELETE, param);
						transaction.Commit();
					}
					catch (Exception exc)
					{
						transaction.Rollback();
						throw new Exception(exc.Message);
					}
				}
			}
		}
		#endregion

		#region Private Methods
		///<Summary>
		/// Returns SqlParameter[] of Stored Procedure Parameters
		///</summary>
		private static SqlParameter[] GetParameters()
		{
			// Looks the set up under the insert procedure name; the first call builds and caches
			// it, and later Insert and Update calls get the cached result.
			SqlParameter[] parms = SqlHelper.GetCachedParameters(SP_INSERT);
			if (parms != null) return parms;
			parms = new SqlParameter[] {
				new SqlParameter("@ErrorId", SqlDbType.Int),
				new SqlParameter("@SourceComputer", SqlDbType.VarChar),
				new SqlParameter("@ExceptionXml", SqlDbType.Text),
				new SqlParameter("@AppDomain", SqlDbType.NChar),
				new SqlParameter("@StackTrace", SqlDbType.Text),
				new SqlParameter("@ErrorMessage", SqlDbType.VarChar),
				new SqlParameter("@Hash", SqlDbType.Char),
				};
			SqlHelper.CacheParameters(SP_INSERT, parms);
			return parms;
		}

		///<Summary>
		/// Finalizes the Sql Parameters List
		///</summary>
		private void FinalizeParameters(SqlParameter[] parms)
		{
			foreach (SqlParameter parm in parms)
			{
				// A parameter whose Value is null is not sent by ADO.NET, while DBNull.Value sends
				// SQL NULL; e.g. an Error with no StackTrace stores NULL in that column.
				if (parm.Value == null) parm.Value = DBNull.Value;
			}
		}
		#endregion


		#region GetById Method
		///<Summary>
		/// Returns a Model.Error object.
		///</summary>
		public Model.Error GetById(int errorId)
		{
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@ErrorId", SqlDbType.Int) };
			param[0].Value = errorId;
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETBYID, param))
			{
				if (rdr.Read())
				{
					Model.Error entity = new Model.Error();
					int index = 0;
					// Only the first row is used, and no row yields null. Ordinals 0 to 6 are Id,
					// SourceComputer, ExceptionXml, AppDomain, StackTrace, ErrorMessage and Hash;
					// a NULL id becomes 0 and NULL text becomes an empty string.
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.SourceComputer = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					entity.ExceptionXml = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					entity.AppDomain = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					entity.StackTrace = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					entity.ErrorMessage = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					entity.Hash = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					return entity;
				}
			}
			return null;
		}
		#endregion

		#region Code Enhancements Methods.
		#region GetByHash Method
		///<Summary>
		/// Returns a Model.Error object.
		///</summary>
		public Model.Error GetByHash(string hexHash)
		{
			// The hash is sent as a Text parameter; the first matching row is mapped by Read, and
			// null is returned when none matches.
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@Hash", SqlDbType.Text) };
			param[0].Value = hexHash;
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETBYHASH, param))
			{
				if (rdr.Read())
				{
					return Read(rdr);
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Get ErrorId from occurences
		/// </summary>
		public List<Model.Error> GetByOccurenceIds(IEnumerable<int> ids)
		{
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@Ids", SqlDbType.VarChar) };
			List<Model.Error> errors = new List<Leap.Diagnostics.Model.Error>();
			// Ids of errors already added, so an error linked to occurrences in several chunks
			// appears only once in the result.
			List<int> errorIds = new List<int>();
		
			List<string> idLists = new List<string>();

			StringBuilder sb = new StringBuilder();
			foreach(int id in ids)
			{
				string idString = id.ToString();
				// Flushes the current chunk before an id would push it past the limit. The comma
				// after each id is not counted, so a chunk may reach 501 characters, and each
				// chunk ends with a comma, e.g. ids 7 and 42 give "7,42,".
				if (sb.Length + idString.Length > IDLIST_SIZE_LIMIT)
				{
					idLists.Add(sb.ToString());
					sb = new StringBuilder();
				}
				sb.Append(id.ToString());
				sb.Append(',');
			}
			// Adds the last partial chunk; with no ids at all, nothing is queried and an empty
			// list is returned.
			if (sb.Length > 0) idLists.Add(sb.ToString());

			foreach (string idsValue in idLists)
			{
				param[0].Value = idsValue;
				using (SqlDataReader reader = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETBYOCCURENCES, param))
				{
					while (reader.Read())
					{
						Model.Error error = Read(reader);
						// Keeps the first copy of each error id, in the order rows arrive across
						// the chunks.
						if (!errorIds.Contains(error.Id))
						{
							errorIds.Add(error.Id);
							errors.Add(error);
						}
					}
				}
			}
			return errors;
		}

		/// <summary>
		/// Get all Errors
		/// </summary>
		public List<Model.Error> GetAll()
		{
			List<Model.Error> list = new List<Model.Error>();
			SqlParameter[] parms = new SqlParameter[] { };

			using (SqlDataReader reader = SqlHelper.ExecuteReader(Config.GetConnectionString(),CommandType.StoredProcedure,SP_GETALL, parms))
			{
				while (reader.Read())
				{
					list.Add(Read(reader));
				}
			}
			return list;
		}

		/// <summary>
		/// Search by table
		/// </summary>
		public List<Model.Error> Search(Model.ErrorSearch search, out int totalRows)
		{
			List<Model.Error> list = new List<Model.Error>();
			// Filters come from the shared builder, whose first slot, @TotalRows, is an output.
			SqlParameter[] parms = ExceptionSearchParameters.BuildSearchParameters(search);

			SqlCommand command = null;

			// This overload hands the command back through out so that its output parameter can be
			// read after the reader closes.
			using (SqlDataReader reader = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_SEARCH, out command, false, parms))
			{
				while(reader.Read())
				{
					list.Add(Read(reader));
				}
			}

			// Output parameters are filled only once the reader is closed, so this check comes
			// after the using block; a null value gives a total of 0.
			if (command.Parameters["@TotalRows"].Value != null)
				totalRows = (int)command.Parameters["@TotalRows"].Value;
			else
				totalRows = 0;
			return list;
		}

		/// <summary>
		/// Read error
		/// </summary>
		private Model.Error Read(SqlDataReader reader)
		{
			// Maps the current row with the same ordinal layout and NULL defaults as GetById; the
			// reader must already be positioned on a row.
			Model.Error entity = new Leap.Diagnostics.Model.Error();
			int index = 0;
			entity.Id = reader.IsDBNull(index) ? 0 : reader.GetInt32(index);
			index++;
			entity.SourceComputer = reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
			index++;
			entity.ExceptionXml = reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
			index++;
			entity.AppDomain = reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
			index++;
			entity.StackTrace = reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
			index++;
			entity.ErrorMessage = reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
			index++;
			entity.Hash = reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
			index++;

			return entity;
		}
		#endregion
	}

	/// <summary>
	/// Exception Search Parameters
	/// </summary>
	internal class ExceptionSearchParameters
	{
		/// <summary>
		/// Build search parameters
		/// </summary>
		internal static SqlParameter[] BuildSearchParameters(Model.ErrorSearch search)
		{
			// The array order is fixed, and index walks it once, so each if/else below must set
			// exactly one slot, in this order.
			SqlParameter[] paramArray = new SqlParameter[] 
			{ 
				new SqlParameter("@TotalRows", SqlDbType.Int), 
				new SqlParameter("@FromDate", SqlDbType.DateTime),
				new SqlParameter("@ToDate", SqlDbType.DateTime),
				new SqlParameter("@Tags", SqlDbType.VarChar),
				new SqlParameter("@Limit", SqlDbType.Int),
				new SqlParameter("@ErrorId", SqlDbType.Int)
			};
			int index = 0;
			// @TotalRows only receives the match count from the procedure, so no input value is
			// set.
			paramArray[index++].Direction = ParameterDirection.Output;
			if (search.FromDate.HasValue)
				paramArray[index++].Value = search.FromDate.Value;
			else
				paramArray[index++].Value = DBNull.Value;
			if (search.ToDate.HasValue)
				paramArray[index++].Value= search.ToDate.Value;
			else
				paramArray[index++].Value = DBNull.Value;
			// A null or empty tag list means no tag filter; otherwise the tags are joined with
			// commas, e.g. ["db", "web"] becomes "db,web".
			if (search.Tags != null && search.Tags.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string tag in search.Tags)
				{
					sb.Append(tag);
					sb.Append(',');
				}
				// Drops the trailing comma left by the loop; there is always one because Count is
				// above zero.
				sb.Remove(sb.Length - 1, 1);
				paramArray[index++].Value = sb.ToString();
			}
			else
				paramArray[index++].Value = DBNull.Value;
			if (search.Limit.HasValue)
				paramArray[index++].Value = search.Limit.Value;
			else
				paramArray[index++].Value = DBNull.Value;
			if (search.ErrorId.HasValue)
				paramArray[index++].Value = search.ErrorId.Value;
			else
				paramArray[index++].Value = DBNull.Value;
			return paramArray;
		}
	}
}
