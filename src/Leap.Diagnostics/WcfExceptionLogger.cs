using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace Leap.Diagnostics
{
    /// <summary>
    /// WCF-based exception loggers.  This object creates a proxy for an exception logging service, 
    /// and logs exceptions using that service.
    /// </summary>
    public class WcfExceptionLogger : AbstractExceptionLogger
    {
        /// <summary>
        /// Null until Create succeeds. If Create fails it stays null, and Record writes to the
        /// event log instead.
        /// </summary>
        private IExceptionLogger m_instance = null;

        /// <summary>
        /// Called when a logging session starts.  This is used to create a channel with an exception logging
        /// WCF service.  The service must be available at the time this is called.
        /// </summary>
        public override void Create()
        {
            try
            {
                // "ExceptionLogger" is the endpoint configuration name read from the application
                // config. A missing or invalid entry throws here and lands in the catch.
                ChannelFactory<IExceptionLogger> proxyGenerator = new ChannelFactory<IExceptionLogger>("ExceptionLogger");
                m_instance = proxyGenerator.CreateChannel();
            }
            catch (Exception e)
            {
                // Writing the event log can itself fail, for example when the source cannot be
                // registered. The empty catch keeps Create from throwing.
                try
                {
                    System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
                    eventLog.Source = "Leap Diagnostics";
                    eventLog.WriteEntry("Could not create proxy for WCF exception logging" + "\n\n\n\n" +
                        e.Message + "\n\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
                catch { }
            }
        }
        /// <summary>
        /// Logs an exception using the WCF service we created at the start of the logging session
        /// </summary>
        /// <param name="ex"></param> 
        public override void Record(ExceptionRecord ex)
        {
            // Record never throws. Every failure goes to the event log, and event-log failures are
            // swallowed.
            try
            {
                if (m_instance != null)
                {
                    // The channel is not recreated here, so once it faults, later calls also end
                    // in the catch below.
                    m_instance.Record(ex);
                }
                else
                {
                    try
                    {

                        System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
                        eventLog.Source = "Leap Diagnostics";
                        // If ex.Guid is null, ToString throws inside this try and no entry is
                        // written.
                        eventLog.WriteEntry("Logging failed for exception " + ex.Guid.ToString() + "\n\n\n\n" +
                            ex.ErrorMessage + "\n\n" + ex.StackTrace, System.Diagnostics.EventLogEntryType.Warning);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                try
                {
                    System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
                    eventLog.Source = "Leap Diagnostics";
                    eventLog.WriteEntry("Logging failed for exception " + ex.Guid.ToString() + "\n\n\n\n" +
                        ex.ErrorMessage + "\n\n" + ex.StackTrace + "\n\n\n\n" +
                        "Logging error:\n\n\n\n" + e.Message + "\n\n" + e.StackTrace,
                        System.Diagnostics.EventLogEntryType.Error);
                    // A second, shorter warning records only the cause of the logging failure.
                    eventLog.WriteEntry("Logging failed due to:  " + e.Message + "\n\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Warning);
                }
                catch { }
            }
        }
        /// <summary>
        /// Called when a logging session ends.  Destroys our channel with the exception logging
        /// service.
        /// </summary>
        public override void Destroy()
        {
            // Channels returned by CreateChannel implement IChannel, which makes this cast valid.
            // Close throws on a faulted channel, and that exception is swallowed.
            try
            {
                if (m_instance != null)
                {
                    ((IChannel)m_instance).Close();
                }
            }
            catch { } // If something goes wrong, it doesn't matter
        }

    }

    /// <summary>
    /// A factory class for generating new IExceptionLoggers that use the WCF service located by
    /// the WCF exception logger.
    /// </summary>
    public class WcfExceptionLoggerFactory : IExceptionLoggerFactory
    {
        /// <summary>
        /// Yields a new WcfExceptionLogger
        /// </summary>
        /// <returns></returns>
        public IExceptionLogger Create()
        {
            // Each call gives a fresh logger with no channel. The channel exists only after that
            // logger's Create is called.
            return new WcfExceptionLogger();
        }
    }
}
