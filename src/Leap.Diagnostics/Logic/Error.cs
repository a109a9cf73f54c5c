/*
 * Extends the stored error model with a throw time, an occurrence guid and a lazily loaded tag
 * list, and stores errors so that identical ones share one row. Save looks up an MD5 hash of the
 * exception XML, the distinct lowercased tag names, the AppDomain and the source computer. A match
 * supplies the Id; otherwise the error is inserted with its hash, and its tags and tag links are
 * saved. Either way a new Occurence records this throw's time and guid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using Leap.Diagnostics.Data;
using Leap.Diagnostics.Model;
using Leap.Diagnostics.Utilities;
using System.Security.Cryptography;

namespace Leap.Diagnostics.Logic
{
    [DataContract]
    public class Error : Leap.Diagnostics.Model.Error
    {
        const string ERROR_INT_VALUE = "Int must be greater than 0.";
        const string ERROR_NULL_OBJECT = "The passed object is null.";

        private bool m_tagsLoaded = false;
        private DateTime m_thrownAt;
        private string m_guid;

        private static Leap.Diagnostics.Data.Error dal = new Leap.Diagnostics.Data.Error();
        private List<Tag> m_tags = new List<Tag>();

        public Error() 
        {
        }

        public Error(int errorId)
            : this(dal.GetById(errorId))
        {
        }

        /// <summary>
        /// Copies only the stored columns, so Guid and ThrownAt stay at their defaults and the tag
        /// list stays unloaded until Tags is first read.
        /// </summary>
        public Error(Leap.Diagnostics.Model.Error error)
        {
            this.Id = error.Id;
            this.SourceComputer = error.SourceComputer;
            this.ExceptionXml = error.ExceptionXml;
            this.AppDomain = error.AppDomain;
            this.StackTrace = error.StackTrace;
            this.ErrorMessage = error.ErrorMessage;
            this.Hash = error.Hash;
        }

        public Error GetById(int errorId)
        {
            if (errorId > 0) {
                return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.Error, Error>(dal.GetById(errorId));
            }
            else {
                throw new Exception("Leap.Diagnostics.Logic.Error.GetById: " + ERROR_INT_VALUE);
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

        public string Guid
        {
            get
            {
                return m_guid;
            }
            set
            {
                m_guid = value;
            }
        }

        public DateTime ThrownAt
        {
            get
            {
                return m_thrownAt;
            }
            set
            {
                m_thrownAt = value;
            }
        }

        /// <summary>
        /// Loads from the store once, and only for a saved error (Id above 0). For a new error it
        /// returns the in-memory list that callers fill before Save.
        /// </summary>
        public List<Tag> Tags 
        {
            get
            {
                if (!m_tagsLoaded && Id > 0)
                {
                    // Each link's Tag getter reloads a model tag with a positive Id, so this can
                    // cost one query for the links plus one per tag.
                    List<TagsError> tagsErrors = new TagsError().GetByErrorId(Id);
                    m_tags.Clear();

                    foreach (TagsError tagsError in tagsErrors)
                    {
                        m_tags.Add(tagsError.Tag);
                    }

                    m_tagsLoaded = true;
                }

                return m_tags;
            }
        }

        /// <summary>
        /// Only the out row count is used; the rows the search returns are discarded.
        /// </summary>
        public int TotalOccurences
        {
            get
            {
                Leap.Diagnostics.Model.ErrorSearch search = new Leap.Diagnostics.Model.ErrorSearch();
                search.ErrorId = Id;
                search.Limit = 0;

                int rows;

                new Leap.Diagnostics.Data.Occurence().Search(search, out rows);

                return rows;
            }
        }

        public Occurence LastOccurence
        {
            get
            {
                return new Occurence(new Leap.Diagnostics.Data.Occurence().GetMostRecentByErrorId(Id));
            }
        }

        public string TagsToString()
        {
            StringBuilder result = new StringBuilder();

            foreach (Tag tag in Tags)
            {
                // Tag.ToString returns TagName, so tags Web and Data give "Web;Data;" with a
                // trailing semicolon.
                result.AppendFormat("{0};", tag);
            }

            return result.ToString();
        }

        /// <summary>
        /// Because names are lowercased, de-duplicated and sorted, tag order and case do not change
        /// the hash. For example, XML "&lt;e/&gt;" with tags Web, web and Data hashes
        /// "&lt;e/&gt;dataweb" followed by AppDomain and SourceComputer. The 16-byte MD5 digest of
        /// those ASCII bytes comes back as 32 uppercase hex characters.
        /// </summary>
        private string GetHash()
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();

            List<string> tempTags = new List<string>();

            StringBuilder strToHash = new StringBuilder(ExceptionXml);

            foreach (Tag tag in Tags)
            {
                if (!tempTags.Contains(tag.TagName.ToLower()))
                {
                    tempTags.Add(tag.TagName.ToLower());
                }
            }

            tempTags.Sort();

            foreach (string tag in tempTags)
            {
                strToHash.Append(tag);
            }

            strToHash.Append(AppDomain);
            strToHash.Append(SourceComputer);

            byte[] hash = md5Hasher.ComputeHash(System.Text.Encoding.ASCII.GetBytes(strToHash.ToString()));

            return HexEncoding.ToString(hash);
        }

        private Error GetErrorByHash()
        {
            return LogicFactory.ConvertToLogic<Leap.Diagnostics.Model.Error,Error>(dal.GetByHash(GetHash()));
        }

        public void Save()
        {
            Error storedError = GetErrorByHash();

            if (storedError != null)
            {
                Id = storedError.Id;
            }

            if (storedError == null)
            {
                Hash = GetHash();
                Id = Insert();

                // This loop reads the field rather than Tags: Id is now above 0, so the Tags
                // getter would clear the list and reload the still-empty stored links. Each tag is
                // saved before its link so the link can use the tag's Id.
                foreach (Tag tag in m_tags)
                {
                    tag.Save();
                    new TagsError(tag, this).Save();
                }
            }

            Occurence o = new Occurence();
            // Reading o.Error first turns the new occurrence's empty model error into a logic
            // Error, which then receives this error's Id.
            o.Error.Id = Id;
            o.ThrownAt = ThrownAt;
            o.Guid = Guid;

            o.Insert();
        }

        public static Dictionary<int, Error> GetByOccurenceIds(IEnumerable<int> occurenceIds)
        {
            List<Leap.Diagnostics.Model.Error> errors = dal.GetByOccurenceIds(occurenceIds);

            Dictionary<int, Error> results = new Dictionary<int, Error>();

            foreach (Leap.Diagnostics.Model.Error error in errors)
            {
                // Keyed by error Id; Add throws if the data layer returns the same Id twice.
                results.Add(error.Id, new Error(error));
            }

            return results;

        }

        public static Dictionary<int, Error> GetByOccurences(IEnumerable<Occurence> occurences)
        {
            List<int> occurenceIds = new List<int>();

            foreach (Occurence occurence in occurences)
            {
                occurenceIds.Add(occurence.Id);
            }

            return GetByOccurenceIds(occurenceIds);
        }

        public static List<Error> Search(Leap.Diagnostics.Model.ErrorSearch search, out int totalRows)
        {
            return LogicFactory.ConvertObjectListToLogicList<Leap.Diagnostics.Model.Error, Error>(dal.Search(search, out totalRows));
        }

        public static List<Error> Search(Leap.Diagnostics.Model.ErrorSearch search)
        {
            int totalRows;
            return Search(search, out totalRows);
        }
    }
}
