/*
 * Data contract for one stored error, holding a numeric id, the source computer, the serialized
 * exception text, app domain, stack trace, message and hash. Each value is exposed as a get/set
 * property over a private field.
 */
using System;
using System.Runtime.Serialization;

namespace Leap.Diagnostics.Model
{
    /// <summary>
    /// When a DataContractSerializer writes or reads this type, it includes only the properties
    /// marked DataMember, not the backing fields.
    /// </summary>
    [DataContract]
    public class Error
    {
        private int id;
        private string sourceComputer;
        private string exceptionXml;
        private string appDomain;
        private string stackTrace;
        private string errorMessage;
        private string hash;

        [DataMember]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public string SourceComputer
        {
            get { return sourceComputer; }
            set { sourceComputer = value; }
        }

        [DataMember]
        public string ExceptionXml
        {
            get { return exceptionXml; }
            set { exceptionXml = value; }
        }

        [DataMember]
        public string AppDomain
        {
            get { return appDomain; }
            set { appDomain = value; }
        }

        [DataMember]
        public string StackTrace
        {
            get { return stackTrace; }
            set { stackTrace = value; }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        [DataMember]
        public string Hash
        {
            get { return hash; }
            set { hash = value; }
        }

        /// <summary>
        /// Every string starts as empty rather than null, and the id starts at 0, so a new Error
        /// can be read without null checks.
        /// </summary>
        public Error() 
        {
            id = 0;
            sourceComputer = string.Empty;
            exceptionXml = string.Empty;
            appDomain = string.Empty;
            stackTrace = string.Empty;
            errorMessage = string.Empty;
            hash = string.Empty;
        }

        /// <summary>
        /// Assigns each argument as given. Unlike the default constructor, it keeps nulls.
        /// </summary>
        public Error(int id, string sourceComputer, string exceptionXml, string appDomain, string stackTrace, string errorMessage, string hash)
        {
            this.id = id;
            this.sourceComputer = sourceComputer;
            this.exceptionXml = exceptionXml;
            this.appDomain = appDomain;
            this.stackTrace = stackTrace;
            this.errorMessage = errorMessage;
            this.hash = hash;
        }
    }
}
