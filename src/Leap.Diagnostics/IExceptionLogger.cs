using System;
using System.ServiceModel;

namespace Leap.Diagnostics
{
    /// <summary>
    /// Interface for classes that record exceptions.
    /// </summary>
    [ServiceContract]
    public interface IExceptionLogger : IDisposable
    {
        /// <summary>
        /// Records an exception
        /// </summary>
        /// <param name="ex"></param>
        [OperationContract]
        void Record(ExceptionRecord ex);
    }

    /// <summary>
    /// Interface for exception logger factories
    /// </summary>
    public interface IExceptionLoggerFactory
    {
        /// <summary> 
        /// Yields a new IExceptionLogger
        /// </summary>
        /// <returns></returns>
        IExceptionLogger Create();
    }
}
