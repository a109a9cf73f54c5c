/*
 * Checks that ExceptionWriter.Record sends its record to a logger created by the factory passed to
 * InitializeExceptionLoggerFactory, and disposes that logger afterwards. The factory is shared
 * state inside ExceptionWriter. For that reason the test restores the WCF factory in finally and
 * belongs to the "ExceptionWriter" collection together with ServiceTests.
 */
using System;
using Leap.Diagnostics;
using Xunit;

namespace Leap.Diagnostics.Tests
{
    [Collection("ExceptionWriter")]
    public class LoggerFactoryTests
    {
        private class RecordingLogger : IExceptionLogger
        {
            public ExceptionRecord Recorded;
            public bool Disposed;

            public void Record(ExceptionRecord ex)
            {
                // Fails if Record is called after Dispose, so the test also proves that disposal
                // comes after recording.
                Assert.False(Disposed);
                Recorded = ex;
            }

            public void Dispose()
            {
                Disposed = true;
            }
        }

        private class RecordingFactory : IExceptionLoggerFactory
        {
            public RecordingLogger Logger;

            public IExceptionLogger Create()
            {
                // Keeps the last logger created so the test can inspect what it recorded.
                Logger = new RecordingLogger();
                return Logger;
            }
        }

        [Fact]
        public void RecordGoesToTheInitializedFactorysLoggerAndDisposesIt()
        {
            RecordingFactory factory = new RecordingFactory();
            ExceptionWriter.InitializeExceptionLoggerFactory(factory);
            try
            {
                string guid = ExceptionWriter.Record(new ApplicationException("to the factory"), new[] { "tag" });

                Assert.Equal(guid, factory.Logger.Recorded.Guid);
                Assert.Equal("to the factory", factory.Logger.Recorded.ErrorMessage);
                Assert.Contains("tag", factory.Logger.Recorded.Categories);
                Assert.True(factory.Logger.Disposed);
            }
            finally
            {
                // Puts back the WCF factory so that later tests in the collection log through the
                // service again.
                ExceptionWriter.InitializeExceptionLoggerFactory(new WcfExceptionLoggerFactory());
            }
        }
    }
}
