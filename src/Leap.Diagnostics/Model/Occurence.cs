/*
 * Serializable record of one throw of an error, holding its Id, time, error and guid.
 */
using System;
using System.Runtime.Serialization;

using Leap.Diagnostics.Model;
using Leap.Diagnostics.Data;
using System.Data.SqlClient;


namespace Leap.Diagnostics.Model
{
    [DataContract]
    public class Occurence
    {
        private int id;
        private DateTime thrownAt;
        private Error error;
        private string guid;

        [DataMember]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public DateTime ThrownAt
        {
            get { return thrownAt; }
            set { thrownAt = value; }
        }

        [DataMember]
        public Error Error
        {
            get { return error; }
            set { error = value; }
        }

        [DataMember]
        public string Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        /// <summary>
        /// Defaults mark an unsaved occurrence: Id 0, ThrownAt DateTime.MinValue (what
        /// Convert.ToDateTime gives for null), an empty error with Id 0 and an empty guid. Because
        /// the error is non-null, callers can set Error.Id without a null check.
        /// </summary>
        public Occurence()
        {
            this.id = 0;
            this.thrownAt = Convert.ToDateTime(null);
            this.error = new Error();
            this.guid = string.Empty;
        }

        public Occurence(int id, DateTime thrownAt, Error error, string guid)
        {
            this.id = id;
            this.thrownAt = thrownAt;
            this.error = error;
            this.guid = guid;

        }

    }
}
