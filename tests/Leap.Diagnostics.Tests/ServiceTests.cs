/*
 * Runs ExceptionWriter.Record and reads the results back through Occurence.GetByGuid. The stored
 * error holds the message, machine, stack and XML, plus tags built from the categories, the layer,
 * the system and the caller's tags. Recording the same exception twice gives one error with two
 * occurences. A record with no tags is tagged "Untagged". The theory runs Record in a separate
 * AppDomain whose client endpoint is unreachable or missing, and checks that Record still returns
 * a Guid and writes a failure note to the event log.
 */
using System;
using System.IO;
using System.Linq;
using Leap.Diagnostics.Logic;
using Xunit;

namespace Leap.Diagnostics.Tests
{
    /// <summary>Runs ExceptionWriter.Record in an AppDomain of its own, with a configuration file of its own.</summary>
    public class IsolatedRecorder : MarshalByRefObject
    {
        /// <summary>
        /// Called through a proxy because the class derives from MarshalByRefObject, so Record runs
        /// with the other domain's configuration file.
        /// </summary>
        public string Record(string message)
        {
            return ExceptionWriter.Record(new ApplicationException(message));
        }
    }

    [Collection("ExceptionWriter")]
    public class ServiceTests
    {
        [Fact]
        public void RecordStoresTheOccurenceWithItsErrorAndTags()
        {
            string tag = Store.UniqueTag();
            Exception ex = Thrower.Catch("recorded failure");

            // The explicit message is stored as the error's message in place of the exception's
            // own message.
            string guid = ExceptionWriter.Record(ex, "recorded message", new[] { tag });

            Occurence occurence = Occurence.GetByGuid(new Guid(guid));
            Error error = occurence.Error;
            Assert.Equal("recorded message", error.ErrorMessage);
            Assert.Equal(Environment.MachineName, error.SourceComputer);
            Assert.True(error.StackTrace.IndexOf("[inner recorded failure]") < error.StackTrace.IndexOf("[recorded failure]"));
            Assert.Contains("CategorizedException", error.ExceptionXml);
            // The tags are sorted ordinally so their stored order does not matter. The list merges
            // the three categories, the layer, the system and the caller's tag.
            Assert.Equal(new[] { "ClassCategory", "ExceptionCategory", "MethodCategory", "TestLayer", "TestSystem", tag },
                error.Tags.Select(t => t.TagName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void TheSameExceptionTwiceIsOneErrorWithTwoOccurences()
        {
            string tag = Store.UniqueTag();
            Exception ex = Thrower.Catch("repeated failure " + tag);

            // Passes the tag and its upper-case form in the same call, and does so for both
            // records.
            Occurence first = Occurence.GetByGuid(new Guid(ExceptionWriter.Record(ex, new[] { tag, tag.ToUpper() })));
            Occurence second = Occurence.GetByGuid(new Guid(ExceptionWriter.Record(ex, new[] { tag, tag.ToUpper() })));

            Assert.Equal(first.ErrorId, second.ErrorId);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(2, first.Error.TotalOccurences);
            // After two records with the same tags, exactly one tag has this name, both on the
            // error and among all tags.
            Assert.Single(first.Error.Tags, t => t.TagName == tag);
            Assert.Single(Tag.GetAll(), t => t.TagName == tag);
        }

        [Fact]
        public void ARecordWithoutTagsIsTaggedUntagged()
        {
            string guid = ExceptionWriter.Record("untagged", "machine", "stack", new string[0], new string[0], new string[0],
                new Exception("untagged " + Guid.NewGuid()));

            Assert.Equal(new[] { "Untagged" }, Occurence.GetByGuid(new Guid(guid)).Error.Tags.Select(t => t.TagName));
        }

        [Theory]
        [InlineData("<client><endpoint name=\"ExceptionLogger\" address=\"http://127.0.0.1:1/ExceptionLogger\" binding=\"basicHttpBinding\" contract=\"Leap.Diagnostics.IExceptionLogger\" /></client>")]
        [InlineData("<client />")]
        public void RecordFailsSafeAndWritesTheEventLog(string client)
        {
            // A unique temporary folder for the event log, with a configuration file named next to
            // it.
            string folder = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            string config = folder + ".config";
            File.WriteAllText(config, "<configuration><system.serviceModel>" + client + "</system.serviceModel></configuration>");
            // On Mono, "local:" followed by a folder makes the event log write files under that
            // folder, so the test can search their contents.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            // The new domain reads this configuration file, so Record sees either the client
            // endpoint at port 1 or no endpoint at all.
            AppDomain domain = AppDomain.CreateDomain("unreachable", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                IsolatedRecorder recorder = (IsolatedRecorder)domain.CreateInstanceAndUnwrap(typeof(IsolatedRecorder).Assembly.FullName, typeof(IsolatedRecorder).FullName);

                string guid = recorder.Record("not logged");

                // Record still returns a well-formed Guid even though the record was never stored.
                Assert.True(Guid.TryParse(guid, out _));
                Assert.Contains(Directory.GetFiles(folder, "*", SearchOption.AllDirectories),
                    f => File.ReadAllText(f).Contains("Logging failed for exception " + guid));
            }
            finally
            {
                // Unloads the domain before deleting the configuration file and the log folder.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                File.Delete(config);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
