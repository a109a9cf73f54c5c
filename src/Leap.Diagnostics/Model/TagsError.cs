/*
 * Serializable link between one tag and one error, identified by its own Id.
 */
using System.Runtime.Serialization;

namespace Leap.Diagnostics.Model
{
    [DataContract]
    public class TagsError
    {
        private int id;
        private Tag tag;
        private Error error;

        [DataMember]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public Tag Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        [DataMember]
        public Error Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Starts with a non-null tag and error, both with Id 0, so the logic getters can read Id
        /// without a null check and treat the link as unsaved.
        /// </summary>
        public TagsError()
        {
            this.id = 0;
            this.tag = new Tag();
            this.error = new Error();
        }

        public TagsError(int id, Tag tag, Error error)
        {
            this.id = id;
            this.tag = tag;
            this.error = error;
        }
    }
}
