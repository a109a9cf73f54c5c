/*
 * Extends the tag model with persistence through a shared static data-access object. Save keeps
 * tags unique by name: it reuses the Id of a stored tag with the same name and inserts only when
 * none exists.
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
    public class Tag : Leap.Diagnostics.Model.Tag
    {
        const string ERROR_INT_VALUE = "Int must be greater than 0.";
        const string ERROR_NULL_OBJECT = "The passed object is null.";

        private static Leap.Diagnostics.Data.Tag dal = new Leap.Diagnostics.Data.Tag();

        public Tag()
        {
            
        }

        /// <summary>
        /// Loads by Id without the positive-Id check that GetById applies.
        /// </summary>
        public Tag(int tagId)
            : this(dal.GetById(tagId))
        {
        }

        public Tag(Leap.Diagnostics.Model.Tag tag)
        {
            this.Id = tag.Id;
            this.TagName = tag.TagName;

        }

        public Tag GetById(int tagId)
        {
            if (tagId > 0)
            {
                return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.Tag, Tag>(dal.GetById(tagId));
            }
            else
            {
                throw new Exception("Leap.Diagnostics.Logic.Tag.GetById: " + ERROR_INT_VALUE);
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
        /// Id stays 0 until Save gives it a stored tag's Id.
        /// </summary>
        public Tag(string tagName):this()
        {
            TagName = tagName;
        }

        /// <summary>
        /// After Save, Id refers to a stored tag, which TagsError.Save relies on when it links the
        /// tag to an error.
        /// </summary>
        public void Save()
        {
            Model.Tag t = dal.GetByName(TagName);

            if (t != null)
            {
                Id = t.Id;
            }
            else
            {
                Id = Insert();
            }
        }

        public static List<Tag> GetAll()
        {
            return LogicFactory.ConvertObjectListToLogicList<Leap.Diagnostics.Model.Tag,Tag>(dal.GetAll());
        }
    }
}
