/*
 * Maps rows of the Occurences table to Model.Occurence objects and back through stored procedures
 * run by SqlHelper, using the connection string from Config. Insert, Update and Delete each open a
 * connection and transaction, commit on success, and on failure roll back and throw a plain
 * Exception with only the original message. Every read maps four columns by position (id, thrown
 * time, error id, guid) and fills only the Id of the occurrence's Error. Search reuses the filter
 * parameters from ExceptionSearchParameters, and PopOccurence runs a parameterless procedure and
 * maps at most one row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Leap.Diagnostics.Data
{
	//
	// Data Access Layer for Occurences Table    
	//

	/// <summary>
	/// DAL Layer for Occurences table.
	/// </summary>
	public class Occurence
	{
		#region Constant Declarations
		private const string SP_INSERT = "Occurences_Insert";		// Insert Stored Procedure.
		private const string SP_UPDATE = "Occurences_Update";		// Update Stored Procedure.
		private const string SP_DELETE = "Occurences_Delete";		// Delete Stored Procedure.
		private const string SP_GETBYID = "Occurences_GetById";		// Select By Primary Key Stored Procedure.
		private const string SP_GETBYERRORID = "Occurences_GetByErrorId";		// Returns collection for foreign key column.
		#endregion

		#region Constants Added as part of Code Enhancements.
		private const string SP_SEARCH = "Occurences_Search";		// Search Stored Procedure.
		private const string SP_GETALL = "Occurences_GetAll";		// GetAll Stored Procedure.
		private const string SP_GETMOSTRECENTBYERRORID = "Occurences_GetMostRecentByErrorId";		// Returns the most recent 
		private const string SP_GETBYGUID = "Occurences_GetByGuid";		// Select By Alternate Key Stored Procedure.
		private const string SP_POPOCCURENCE = "ServiceBroker_PopOccurence";		// Pops the next queued occurence.
		#endregion

		#region Insert Method
		///<Summary>
		/// Inserts data into Occurences Table
		///</summary>        
		public int Insert(Model.Occurence occurence)
		{
			// Slots 0 to 3 follow GetParameters: @OccurenceId, @ThrownAt, @Errors_ErrorId and
			// @Guid.
			SqlParameter[] param;
			param = GetParameters();
			// The new id comes back through @OccurenceId and is returned after the commit.
			param[0].Direction = System.Data.ParameterDirection.Output;
			param[1].Value = occurence.ThrownAt;
			// Links the row to its error by id only; occurence.Error must be non-null or this
			// throws before any connection is opened.
			param[2].Value = occurence.Error.Id;
			param[3].Value = occurence.Guid;
			// Turns null values, such as an unset Guid, into SQL NULL before the call.
			FinalizeParameters(param);
			using (SqlConnection connection = new SqlConnection(Data.Config.GetConnectionString()))
			{
				connection.Open();
				// Each call gets its own connection and transaction; on any failure the
				// transaction is rolled back before rethrowing.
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
						// Only the message survives; the original exception type and stack trace
						// are dropped.
						throw new Exception(exc.Message);
					}
				}
			}
		}
		#endregion

		#region Update Method
		///<Summary>
		/// Updates data in Occurences.
		///</summary>
		public void Update(Model.Occurence occurence)
		{
			SqlParameter[] param;
			param = GetParameters();
			// Here @OccurenceId is an input that selects the row to update.
			param[0].Direction = System.Data.ParameterDirection.Input;
			param[0].Value = occurence.Id;
			param[1].Value = occurence.ThrownAt;
			param[2].Value = occurence.Error.Id;
			param[3].Value = occurence.Guid;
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
		/// Deletes data from Occurences
		///</summary>
		public void Delete(int id)
		{
			// Delete needs only the key, so it uses its own one-parameter array.
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@OccurenceId", SqlDbType.Int) };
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
			// Cached under the occurrence insert procedure name, a separate key from the Errors
			// set, and fetched again by both Insert and Update.
			SqlParameter[] parms = SqlHelper.GetCachedParameters(SP_INSERT);
			if (parms != null) return parms;
			parms = new SqlParameter[] {
				new SqlParameter("@OccurenceId", SqlDbType.Int),
				new SqlParameter("@ThrownAt", SqlDbType.DateTime),
				new SqlParameter("@Errors_ErrorId", SqlDbType.Int),
				new SqlParameter("@Guid", SqlDbType.Char),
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
				// Null becomes DBNull.Value so the procedure receives SQL NULL instead of the
				// parameter being left out.
				if (parm.Value == null) parm.Value = DBNull.Value;
			}
		}
		#endregion


		#region GetById Method
		///<Summary>
		/// Returns a Model.Occurence object.
		///</summary>
		public Model.Occurence GetById(int occurenceId)
		{
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@OccurenceId", SqlDbType.Int) };
			param[0].Value = occurenceId;
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETBYID, param))
			{
				// Only the first row is used; null is returned when no occurrence has this id.
				if (rdr.Read())
				{
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					// Ordinals 0 to 3 are Id, ThrownAt, Errors_ErrorId and Guid; this same mapping
					// is repeated in every read method below, so a column change in one procedure
					// means updating each copy.
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					// A NULL time becomes DateTime.MinValue, which is what Convert.ToDateTime
					// returns for null.
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					// Only the Error's Id is set here; the rest of that Error is left as
					// constructed.
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					return entity;
				}
			}
			return null;
		}
		#endregion


		#region GetByErrorId Method
		///<Summary>
		/// Returns a Model.Occurence Collection.
		///</summary>
		public List<Model.Occurence> GetByErrorId(int errorId)
		{
			List<Model.Occurence> entities = new List<Leap.Diagnostics.Model.Occurence>();
			// Filters on the foreign key to Errors; every row returned is mapped, and no match
			// gives an empty list rather than null.
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@Errors_ErrorId", SqlDbType.Int) };
			param[0].Value = errorId;
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETBYERRORID, param))
			{
				while (rdr.Read())
				{
					// A fresh Occurence per row, so the list holds one entity per row in the order
					// the procedure returns them.
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					entities.Add(entity);
				}
			}
			return entities;
		}
		#endregion

		#region Code Enhancements Methods.
		#region GetAll Method
		///<Summary>
		/// Returns a Model.Occurence Collection.
		///</summary>
		public List<Model.Occurence> GetAll()
		{
			List<Model.Occurence> list = new List<Leap.Diagnostics.Model.Occurence>();
			SqlParameter[] param = new SqlParameter[] { };
			// The procedure takes no arguments, so an empty array is passed; every row of the
			// result is mapped.
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETALL, param))
			{
				while (rdr.Read())
				{
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					list.Add(entity);
				}
			}
			return list;
		}
		#endregion

		#region Search Method
		///<Summary>
		/// Search for list
		///</summary>
		public List<Model.Occurence> Search(Model.ErrorSearch search, out int totalRows)
		{
			List<Model.Occurence> list = new List<Leap.Diagnostics.Model.Occurence>();
			// Uses the same filter set as the Errors search, including the @TotalRows output slot.
			SqlParameter[] param = ExceptionSearchParameters.BuildSearchParameters(search);
			SqlCommand command;
			// The command is handed back so that its output parameter can be read once the reader
			// closes.
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_SEARCH, out command, false, param))
			{
				while (rdr.Read())
				{
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					list.Add(entity);
				};
			}
			// Output values arrive only once the reader is closed, so this runs after the using
			// block; a null value gives 0.
			if (command.Parameters["@TotalRows"].Value != null)
				totalRows = (int)command.Parameters["@TotalRows"].Value;
			else
				totalRows = 0;
			return list;
		}
		#endregion

		#region GetMostRecentByErrorId Method
		///<Summary>
		/// Returns a Model.Occurence object.
		///</summary>
		public Model.Occurence GetMostRecentByErrorId(int errorId)
		{
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@Errors_ErrorId", SqlDbType.Int) };
			param[0].Value = errorId;
			// Only the first row returned is mapped, so which occurrence counts as most recent
			// rests on the row order from the procedure.
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETMOSTRECENTBYERRORID, param))
			{
				if (rdr.Read())
				{
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					return entity;
				}
			}
			return null;
		}
		#endregion
		#region GetByGuid Method
		///<Summary>
		/// Returns a Model.Occurence object.
		///</summary>
		public Model.Occurence GetByGuid(Guid guid)
		{
			// The key is sent as a uniqueidentifier parameter; the row found is mapped with the
			// same four-column layout, or null is returned when none matches.
			SqlParameter[] param = new SqlParameter[] { new SqlParameter("@Guid", SqlDbType.UniqueIdentifier) };
			param[0].Value = guid;
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_GETBYGUID, param))
			{
				if (rdr.Read())
				{
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					return entity;
				}
			}
			return null;
		}
		#endregion

		public Model.Occurence PopOccurence()
		{
			// The procedure takes no parameters, so null is passed instead of an array.
			using (SqlDataReader rdr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.StoredProcedure, SP_POPOCCURENCE, null))
			{
				// At most one occurrence per call; null when the procedure returns no row.
				if (rdr.Read())
				{
					Model.Occurence entity = new Model.Occurence();
					int index = 0;
					entity.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.ThrownAt = rdr.IsDBNull(index) ? Convert.ToDateTime(null) : rdr.GetDateTime(index);
					index++;
					entity.Error.Id = rdr.IsDBNull(index) ? 0 : rdr.GetInt32(index);
					index++;
					entity.Guid = rdr.IsDBNull(index) ? string.Empty : rdr.GetString(index);
					index++;
					return entity;
				}
			}
			return null;
		}

		#endregion
	}
}
