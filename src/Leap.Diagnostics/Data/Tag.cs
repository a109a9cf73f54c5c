/*
 * Maps tag rows to and from the database through the stored procedures named by the constants
 * below. Insert, Update and Delete replace null parameter values with DBNull and open their own
 * connection. Each runs inside a transaction that is committed on success and rolled back on any
 * exception. The exception is then rethrown as a plain Exception that carries only the original
 * message. Reads go through SqlHelper.ExecuteReader with a connection string and turn each row
 * into a Model.Tag by column position: column 0 is the id and column 1 is the name. Insert and
 * Update share the two-parameter layout from GetParameters, so the index positions they set must
 * match it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Leap.Diagnostics.Model;
using System.Data;

namespace Leap.Diagnostics.Data 
{
    public class Tag
    {
        // Stored procedure names
        private const string SP_INSERT = "Tags_Insert";
        private const string SP_UPDATE = "Tags_Update";
        private const string SP_DELETE = "Tags_Delete";
        private const string SP_GETBYID = "Tags_GetById";
        private const string SP_GETALL = "Tags_GetAll";
        private const string SP_GETBYNAME = "Tags_GetByName";

        // Insert a tag
        public int Insert(Model.Tag tag)
        {
            // Index 0 is @TagId and index 1 is @TagName. @TagId becomes an output parameter so the
            // procedure can hand back the new key. It is given no value, so FinalizeParameters
            // turns its null into DBNull.
            SqlParameter[] parms = GetParameters();

            // provide parameter values
            parms[0].Direction = ParameterDirection.Output;
            parms[1].Value = tag.TagName;
            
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
                        // The id is read only after a successful commit. By then ExecuteNonQuery
                        // has returned and the output value is filled, and the cast requires it to
                        // hold an int.
                        tran.Commit();

                        // get the new id
                        return (int)parms[0].Value;

                    }
                    catch (Exception ex)
                    {
                        // Rolling back undoes any partial work before the error leaves the method.
                        // The new Exception keeps the message but not the original type, stack
                        // trace or inner exception.
                        tran.Rollback();
                        throw new Exception(ex.Message);
                    }
                }

            }
        }

        public void Update(Model.Tag tag)
        {
            // Uses the insert parameter layout. Direction is set to Input explicitly because
            // Insert marks index 0 as output, while here the id selects the row to change.
            SqlParameter[] parms = GetParameters();

            // provide parameter values
            parms[0].Direction = ParameterDirection.Input;
            parms[0].Value = tag.Id;
            parms[1].Value = tag.TagName;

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
            // Delete needs only the key, so it builds its own one-element array instead of using
            // GetParameters.
            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@TagId", SqlDbType.Int)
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
            // On a miss in SqlHelper's cache, which is keyed by the insert procedure name, the
            // two-parameter set is built and stored there. Later calls from Insert and Update get
            // it from the cache.
            if (parms == null)
            {
                parms = new SqlParameter[] {
                    new SqlParameter("@TagId", SqlDbType.Int),
                    new SqlParameter("@TagName", SqlDbType.VarChar)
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
            // Only values that are null are replaced, while empty strings and zero are left as
            // they are. So Insert with a null TagName sends SQL NULL.
            foreach (SqlParameter parm in parms)
            {
                if (parm.Value == null)
                {
                    parm.Value = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Retrieve a tag from the database for the specified tagId.
        /// </summary>
        /// <param name="tagId">The database TagId .</param>
        /// <returns>Tag or null</returns>
        public Model.Tag GetById(int tagId)
        {
            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@TagId", SqlDbType.Int)
            };
            // At most one row is read, so further rows are ignored, and when there is no row the
            // method returns null.
            parms[0].Value = tagId;

            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETBYID, parms))
            {
                if (dr.Read())
                {
                    Model.Tag tag = new Model.Tag();
                    Int32 i = 0;
                    // Columns are read by ordinal, so the procedure must return the id first and
                    // the name second. A NULL id becomes 0 and a NULL name becomes an empty
                    // string.
                    tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tag.TagName = (dr.IsDBNull(i) ? string.Empty : dr.GetString(i)); i++;

                    return tag;
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieve a tag from the database for the specified tag name.
        /// </summary>
        /// <param name="name">The tag name.</param>
        /// <returns>Tag or null</returns>
        public Model.Tag GetByName(string name)
        {
            // This procedure takes the name as @Tag, not @TagName as in the write methods.
            SqlParameter[] parms = new SqlParameter[] {
                new SqlParameter("@Tag", SqlDbType.VarChar)
            };
            parms[0].Value = name;

            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETBYNAME, parms))
            {
                if (dr.Read())
                {
                    Model.Tag tag = new Model.Tag();
                    Int32 i = 0;
                    tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tag.TagName = (dr.IsDBNull(i) ? string.Empty : dr.GetString(i)); i++;

                    return tag;
                }
            }

            return null;
        }


        public List<Model.Tag> GetAll()
        {

            // The procedure takes no arguments, so an empty array is passed.
            SqlParameter[] parms = new SqlParameter[] {
          };

            List<Model.Tag> result = new List<Model.Tag>();

            using (SqlDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(),
                            CommandType.StoredProcedure, SP_GETALL, parms))
            {
                // Every row becomes one tag, in reader order. With no rows the result is an empty
                // list, never null.
                while (dr.Read())
                {
                    Model.Tag tag = new Model.Tag();
                    Int32 i = 0;
                    tag.Id = (dr.IsDBNull(i) ? 0 : dr.GetInt32(i)); i++;
                    tag.TagName = (dr.IsDBNull(i) ? string.Empty : dr.GetString(i)); i++;

                    result.Add(tag);
                }

            }
            return result;
        }
    }
}
