/*
 * Extends the occurrence model with persistence calls through a shared static data-access object,
 * and with an Error property that lazily turns the model's error into a logic Error. Lookups
 * return logic objects through LogicFactory, so a lookup that finds nothing returns null.
 */
using System;
using System.Collections.Generic;
using Leap.Diagnostics.Model;
using Leap.Diagnostics.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace Leap.Diagnostics.Logic
{
    [DataContract]
    public class Occurence : Leap.Diagnostics.Model.Occurence
    {
        const string ERROR_INT_VALUE = "Int must be greater than 0.";
        const string ERROR_NULL_OBJECT = "The passed object is null.";

        private static Leap.Diagnostics.Data.Occurence dal = new Leap.Diagnostics.Data.Occurence();

        public Occurence()
        {
            
        }

        public Occurence(int occurenceId)
            : this(dal.GetById(occurenceId))
        {
        }

        /// <summary>
        /// Keeps the model's error object as it is; the Error getter converts it on first read.
        /// </summary>
        public Occurence(Leap.Diagnostics.Model.Occurence occurence)
        {
            this.Id = occurence.Id;
            this.ThrownAt = occurence.ThrownAt;
            base.Error = occurence.Error;
            this.Guid = occurence.Guid;

        }

        public new Error Error
        {
            get
            {
                // Converts once and stores the result back in base.Error, so later reads skip this
                // branch. A saved error (Id above 0) is reloaded in full from the store, and an
                // unsaved one is copied. For a new Occurence the base constructor supplies an
                // empty error with Id 0, so Error.Save's o.Error.Id = Id copies that error and
                // then sets its Id.
                if (base.Error != null && !(base.Error is Error))
                {
                    if (base.Error.Id > 0)
                    {
                        base.Error = new Error(base.Error.Id);
                    }
                    else
                    {
                        base.Error = new Error(base.Error);
                    }

                }


                return (Error)base.Error;
            }
            set { base.Error = value; }
        }

        public Occurence GetById(int occurenceId)
        {
            if (occurenceId > 0)
            {
                return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.Occurence, Occurence>(dal.GetById(occurenceId));
            }
            else
            {
                throw new Exception("Leap.Diagnostics.Logic.Occurence.GetById: " + ERROR_INT_VALUE);
            }
        }

        public List<Occurence> GetByErrorId(int errorId)
        {
            if (errorId > 0)
            {
                return LogicFactory.ConvertObjectListToLogicList<Leap.Diagnostics.Model.Occurence,Occurence>(dal.GetByErrorId(errorId));
            }
            else
            {
                throw new Exception("Leap.Diagnostics.Logic.Occurence.GetById: " + ERROR_INT_VALUE);
            }
        }

        public int Insert()
        {
            return dal.Insert(this);
        }

        public void Update()
        {
            dal.Update(this);
        }

        public void Delete(int id)
        {
            dal.Delete(id);
        }

        /// <summary>
        /// Reads the Id from the base error directly, so it never triggers the reload that the
        /// Error getter may do.
        /// </summary>
        public int ErrorId
        {
            get
            {
                return base.Error.Id;
            }
        }

        public static List<Occurence> Search(Leap.Diagnostics.Model.ErrorSearch search, out int totalRows)
        {
            return LogicFactory.ConvertObjectListToLogicList<Leap.Diagnostics.Model.Occurence,Occurence>(dal.Search(search, out totalRows));
        }

        public static List<Occurence> Search(Leap.Diagnostics.Model.ErrorSearch search)
        {
            int totalRows;

            return Search(search, out totalRows);

        }

        public static Occurence GetByGuid(System.Guid guid)
        {
            return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.Occurence, Occurence>(dal.GetByGuid(guid));
        }

        /// <summary>
        /// Returns null when the data layer yields no occurrence.
        /// </summary>
        public static Occurence Pop()
        {
            return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.Occurence, Occurence>(dal.PopOccurence());
        }
    }
}
