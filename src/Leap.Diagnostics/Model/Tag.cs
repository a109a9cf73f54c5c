/*
 * Serializable tag with an Id and a name; a new tag has Id 0 and an empty name.
 */
using System.Runtime.Serialization;

namespace Leap.Diagnostics.Model
{
    [DataContract]
    public class Tag
    {
        private int id;
        private string tagName;

        [DataMember]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public string TagName
        {
            get { return tagName; }
            set { tagName = value; }
        }

        public Tag()
        {
            this.id = 0;
            this.tagName = string.Empty;
        }

        public Tag(int id, string tagName)
        {
            this.id = id;
            this.tagName = tagName;
        }

        /// <summary>
        /// Returns only the name, which Error.TagsToString relies on; a null name gives null.
        /// </summary>
        public override string ToString()
        {
            return TagName;
        }
    }
}
