using System;
using System.Runtime.Serialization;

namespace Leap.Diagnostics
{
    /// <summary>
    /// Data contract sent to the logging service. Member names become the wire names, so renaming a
    /// field changes what the other side reads.
    /// </summary>
    [DataContract]
    public class ExceptionRecord
    {
        [DataMember]
        public string Guid;
        /// <summary>
        /// The date and time the exception was thrown
        /// </summary>
        [DataMember]
        public System.DateTime ThrownAt;
        /// <summary>
        /// The computer who generated the log
        /// </summary>
        [DataMember]
        public string SourceComputer;
        /// <summary>
        /// Full dump of the exception, as XML
        /// </summary>
        [DataMember]
        public string ExceptionXml;
        /// <summary>
        /// The AppDomain that the exception came from
        /// </summary>
        [DataMember]
        public string AppDomain;
        /// <summary>
        /// The layers where the exception was logged
        /// </summary>
        [DataMember]
        public string[] Layers;
        /// <summary>
        /// The systems where the exception was logged
        /// </summary>
        [DataMember]
        public string[] Systems;
        /// <summary>
        /// The categories for the exception
        /// </summary>
        [DataMember]
        public string[] Categories;
        /// <summary>
        /// The stack trace of the exception
        /// </summary>
        [DataMember]
        public string StackTrace;
        /// <summary>
        /// The user-friendly error message associated with the exception
        /// </summary>
        [DataMember]
        public string ErrorMessage;
        
        public ExceptionRecord()
	    {
	    }
        /// <summary>
        /// AppDomain is not a parameter here and stays null unless it is assigned separately.
        /// Layers, Systems and Categories must be non-null, because the service iterates all three;
        /// empty arrays are allowed.
        /// </summary>
        public ExceptionRecord(
            System.DateTime thrownAt, string errorMessage, string stackTrace, string[] layers, 
            string[] systems, string exceptionXml, string machineName, string[] categories,
            string guid)
        {
            this.ThrownAt = thrownAt;
            this.ErrorMessage = errorMessage;
            this.StackTrace = stackTrace;
            this.ExceptionXml = exceptionXml;
            this.Layers = layers;
            this.Systems = systems;
            this.SourceComputer = machineName;
            this.Categories = categories;
            this.Guid = guid;
        }
    }
}
