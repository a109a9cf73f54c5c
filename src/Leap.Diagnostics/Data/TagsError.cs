/*
 * Stores and looks up links between a tag and an error through the stored procedures named below.
 * Each row holds its own id plus a tag id and an error id. Writes use a three-parameter array,
 * turn nulls into DBNull and run in a private connection and transaction. The transaction commits
 * on success, or rolls back and rethrows a plain Exception with the original message. Reads fill a
 * new Model.TagsError by column position and write the ids into its Tag and Error objects rather
 * than loading those records. GetByErrorIdAndTagId also insists that a pair is mapped at most
 * once.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Leap.Diagnostics.Model;
using System.Data;

namespace Leap.Diagnostics.Data 
{
    public class TagsError
    {
        // Stored procedure names
        private const string SP_INSERT = "TagsErrors_Insert";
        private const string SP_UPDATE = "TagsErrors_Update";
        private const string SP_DELETE = "TagsErrors_Delete";
        private const string SP_GETBYID = "TagsErrors_GetById";
        private const string SP_GETBYTAGID = "TagsErrors_GetByTagId";
        private const string SP_GETBYERRORID = "TagsErrors_GetByErrorId";
        private const string SP_GETBYERRORANDTAG = "TagsErrors_GetByErrorIdAndTagId";

        // Insert a tag to error mapping
        public int Insert(Model.TagsError tagsError)
        {
            // Index 0 is @TagsErrorsId, 1 is @Tags_TagId and 2 is @Errors_ErrorId. The first is
            // made output so the procedure returns the new mapping key. Both tagsError.Tag and
            // tagsError.Error must be non-null, or reading their Id throws before any database
            // work starts.
            SqlParameter[] parms = GetParameters();

            // provide parameter values
            parms[0].Direction = ParameterDirection.Output;
            parms[1].Value = tagsError.Tag.Id;
            parms[2].Value = tagsError.Error.Id;

            FinalizeParameters(parms);
            using (SqlConnection cn = new SqlConnection(Config.GetConnectionString()))
            {
                cn.Open();
                using (SqlTransaction tran = cn.BeginTransaction())
                {
                    try
                    {
                        // execute the insert
                        SqlHelper.ExecuteNonQuery(tran, CommandType.StoredProcedure, SP_INSERT, parms);
                        // The output id is read after the commit, and the cast requires the
                        // procedure to have set an int value.
                        tran.Commit();

                        // get the new id
                        return (int)parms[0].Value;

                    }
                    catch (Exception ex)
                    {
                        // Rolling back before rethrowing leaves no half-written mapping. Callers
                        // get only the message text, not the original exception type or stack
                        // trace.
                        tran.Rollback();
                        throw new Exception(ex.Message);
                    }
                }
            }
        }

        public void Update(Model.TagsError tagsError)
        {
            // Direction is set back to Input because Insert marks index 0 as output on this
            // layout, and here the id picks the row to update.
            SqlParameter[] parms = GetParameters();

            // provide parameter values
            parms[0].Direction = ParameterDirection.Input;
            parms[0].Value = tagsError.Id;
            parms[1].Value = tagsError.Tag.Id;
            parms[2].Value = tagsError.Error.Id;

            FinalizeParameters(parms);
            using (SqlConnection cn = new SqlConnection(Config.GetConnectionString()))
            {
                cn.Open();
                using (SqlTransaction tran = cn.BeginTransaction())
                {
                    try
                    {
                        // execute the update
                        SqlHelper.ExecuteNonQuery(tran, CommandType.StoredProcedure, SP_UPDATE, parms);
                        tran.Commit();

                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw new Exception(ex.Message);
                    }
                }

            }


        }

        public void Delete(int id)
        {
            // Delete takes only the mapping id, so it builds its own one-element array.
            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@TagsErrorsId", SqlDbType.Int)
            };

            parms[0].Value = id;

            FinalizeParameters(parms);
            using (SqlConnection cn = new SqlConnection(Config.GetConnectionString()))
            {
                cn.Open();
                using (SqlTransaction tran = cn.BeginTransaction())
                {
                    try
                    {
                        // execute the delete
                        SqlHelper.ExecuteNonQuery(tran, CommandType.StoredProcedure, SP_DELETE, parms);
                        tran.Commit();

                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        throw new Exception(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// builds the actual sqlparameter array necessary for the execution
        /// </summary>
        /// <returns>SqlParameter[] object</returns>
        private static SqlParameter[] GetParameters()
        {
            // try to retrieve the cached parameters
            SqlParameter[] parms = SqlHelper.GetCachedParameters(SP_INSERT);
            // On a cache miss, the three-parameter set is built and cached under the insert
            // procedure name. Insert and Update both rely on this index order.
            if (parms == null)
            {
                parms = new SqlParameter[] {
                    new SqlParameter("@TagsErrorsId", SqlDbType.Int),
                    new SqlParameter("@Tags_TagId", SqlDbType.Int),
                    new SqlParameter("@Errors_ErrorId", SqlDbType.Int)
                };
                SqlHelper.CacheParameters(SP_INSERT, parms);
            }
            return parms;
        }

        /// <summary>
        /// if a parameter is null, we'll set it to DBNull. otherwise SqlClient is going to bome!
        /// </summary>
        /// <param name="parms">An array of SqlParameters to finalize.</param>
        private void FinalizeParameters(SqlParameter[] parms)
        {
            // Null values become DBNull. For Insert this covers the output id, which is never
            // given a value.
            foreach (SqlParameter parm in parms)
            {
                if (parm.Value == null)
                {
                    parm.Value = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Retrieve a tag to error mapping from the database for the specified tagsErrorId.
        /// </summary>
        /// <param name="tagsErrorId">The database TagsError id.</param>
        /// <returns>TagsError or null</returns>
        public Model.TagsError GetById(int tagsErrorId)
        {
            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@TagsErrorId", SqlDbType.Int)
            };
            // At most one row is read, and when there is no row the method returns null.
            parms[0].Value = tagsErrorId;

            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETBYID, parms))
            {
                if (dr.Read())
                {
                    Model.TagsError tagsError = new Model.TagsError();
                    Int32 i = 0;
                    // The column order must be mapping id, tag id, error id. A NULL in any of them
                    // becomes 0.
                    tagsError.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Error.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;

                    return tagsError;
                }
            }

            return null;
        }


        public List<Model.TagsError> GetByTagId(int tagId)
        {
            // Returns all mappings for one tag, one object per row in reader order. The list is
            // empty when the tag has none.
            List<Model.TagsError> result = new List<Model.TagsError>();

            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@Tags_TagId", SqlDbType.Int)
            };
            parms[0].Value = tagId;
            
            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETBYTAGID, parms))
            {
                while (dr.Read())
                {
                    Model.TagsError tagsError = new Model.TagsError();
                    Int32 i = 0;
                    tagsError.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Error.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;

                    result.Add(tagsError);
                }
            }
            return result;
        }

        public List<Model.TagsError> GetByErrorId(int errorId)
        {
            // Works like GetByTagId but filters on the error. An error with no tags gives an empty
            // list.
            List<Model.TagsError> result = new List<Model.TagsError>();

            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@Errors_ErrorId", SqlDbType.Int)
            };
            parms[0].Value = errorId;

            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETBYERRORID, parms))
            {
                while (dr.Read())
                {
                    Model.TagsError tagsError = new Model.TagsError();
                    Int32 i = 0;
                    tagsError.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Error.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;

                    result.Add(tagsError);
                }

            }
            return result;
        }

        public Model.TagsError GetByErrorIdAndTagId(int errorId, int tagId)
        {
            // The parameter names here are @ErrorId and @TagId, with the error id first. The other
            // methods use the Tags_ and Errors_ prefixed names.
            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@ErrorId", SqlDbType.Int),
                new SqlParameter("@TagId", SqlDbType.Int),
            };
            parms[0].Value = errorId;
            parms[1].Value = tagId;

            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETBYERRORANDTAG, parms))
            {
                if (dr.Read())
                {
                    Model.TagsError tagsError = new Model.TagsError();
                    Int32 i = 0;
                    tagsError.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tagsError.Error.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;

                    // A second row means the pair is stored more than once, and the method throws
                    // instead of picking one. For example, tag 5 linked twice to error 12 gives a
                    // message ending "Tag id 5, Error id 12".
                    if (dr.Read())
                    {
                        throw new NotSupportedException(string.Format("Same tag mapped to error more than once. Tag id {0}, Error id {1}", tagId, errorId));
                    }

                    return tagsError;
                }
            }

            // Reached only when the pair has no mapping.
            return null;


        }
    }
}
