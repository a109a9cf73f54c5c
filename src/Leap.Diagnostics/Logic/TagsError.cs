/*
 * Links one tag to one error, extending the link model with persistence through a shared static
 * data-access object. Its Tag and Error properties hide the model's and turn model objects into
 * logic objects on first read, reloading saved ones by Id. Save reuses the stored link for the
 * same error and tag Ids and inserts only when none is found, so saving the same pair again keeps
 * one row.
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
    public class TagsError : Leap.Diagnostics.Model.TagsError
    {
        const string ERROR_INT_VALUE = "Int must be greater than 0.";
        const string ERROR_NULL_OBJECT = "The passed object is null.";

        private static Leap.Diagnostics.Data.TagsError dal = new Leap.Diagnostics.Data.TagsError();

        public TagsError()
        {
            
        }

        public TagsError(int tagsErrorId)
            : this(dal.GetById(tagsErrorId))
        {
        }

        /// <summary>
        /// Keeps the model's tag and error objects as they are; the getters convert them on first
        /// read.
        /// </summary>
        public TagsError(Leap.Diagnostics.Model.TagsError tagsError)
        {
            this.Id = tagsError.Id;
            base.Tag = tagsError.Tag;
            base.Error = tagsError.Error;

        }

        public new Tag Tag
        {
            get
            {
                // Converts once and stores the result back. A tag with an Id above 0 is reloaded
                // from the store, which can cost one query per link when Error.Tags walks its
                // links.
                if (base.Tag != null && !(base.Tag is Tag))
                {
                    if (base.Tag.Id > 0)
                    {
                        base.Tag = new Tag(base.Tag.Id);
                    }
                    else
                    {
                        base.Tag = new Tag(base.Tag);
                    }
                
                }
                return (Tag)base.Tag;
            }
            set { base.Tag = value; }
        }

        public new Error Error
        {
            get
            {
                // Same lazy upgrade as for Tag; an Error passed in by Error.Save is already a
                // logic Error and comes back unchanged.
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

        public TagsError GetById(int tagsErrorId)
        {
            if (tagsErrorId > 0)
            {
                return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.TagsError, TagsError>(dal.GetById(tagsErrorId));
            }
            else
            {
                throw new Exception("Leap.Diagnostics.Logic.TagsError.GetById: " + ERROR_INT_VALUE);
            }
        }

        public List<TagsError> GetByTagId(int tagId)
        {
            if (tagId > 0)
            {
                return LogicFactory.ConvertObjectListToLogicList<Leap.Diagnostics.Model.TagsError,TagsError>(dal.GetByTagId(tagId));
            }
            else
            {
                throw new Exception("Leap.Diagnostics.Logic.TagsError.GetById: " + ERROR_INT_VALUE);
            }
        }

        public List<TagsError> GetByErrorId(int errorId)
        {
            if (errorId > 0)
            {
                return LogicFactory.ConvertObjectListToLogicList<Leap.Diagnostics.Model.TagsError,TagsError>(dal.GetByErrorId(errorId));
            }
            else
            {
                throw new Exception("Leap.Diagnostics.Logic.TagsError.GetById: " + ERROR_INT_VALUE);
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
        /// Goes through the property setters, which store the logic objects in the model fields, so
        /// the getters need no conversion.
        /// </summary>
        public TagsError(Tag tag, Error error)
        {
            this.Tag = tag;
            this.Error = error;
        }

        /// <summary>
        /// Returns null when no link exists for the pair, which Save uses to decide whether to
        /// insert.
        /// </summary>
        public static TagsError GetByErrorIdAndTagId(int errorId, int tagId)
        {
            Model.TagsError tagsError = dal.GetByErrorIdAndTagId(errorId, tagId);

            if (tagsError != null)
            {
                return new TagsError(tagsError);
            }
            else
            {
                return null;
            }
        }

        public void Save()
        {
            // Both Ids must already be set, so the tag and the error are saved before the link.
            TagsError te = GetByErrorIdAndTagId(this.Error.Id, this.Tag.Id);

            if (te != null)
            {
                this.Id = te.Id;
            }
            else
            {
                this.Id = Insert();
            }

        }
        
    }
}
