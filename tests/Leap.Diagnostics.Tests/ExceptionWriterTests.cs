/*
 * Defines a thrower whose exception, class and method each carry a Category attribute, and marks
 * the assembly with Layer and SystemAttribute. The tests check that
 * ExceptionWriter.ToExceptionRecord gathers all of these attributes into an ExceptionRecord. The
 * record's stack trace lists the inner exception before the outer one. Its ExceptionXml
 * deserializes with NetDataContractSerializer back into the same exception type. A second test
 * shows that the explicit overload appends tags after the categories it is given.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Leap.Diagnostics;
using Xunit;

#pragma warning disable 612
[assembly: Layer("TestLayer")]
[assembly: SystemAttribute("TestSystem")]
#pragma warning restore 612

namespace Leap.Diagnostics.Tests
{
    /// <summary>
    /// The Serializable attribute and the serialization constructor let NetDataContractSerializer
    /// write this exception and read it back in the first test.
    /// </summary>
    [Serializable]
    [Category("ExceptionCategory")]
    public class CategorizedException : Exception
    {
        public CategorizedException(string message, Exception inner) : base(message, inner) { }
        protected CategorizedException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Category("ClassCategory")]
    public static class Thrower
    {
        [Category("MethodCategory")]
        public static void Throw(string message)
        {
            try
            {
                throw new InvalidOperationException("inner " + message);
            }
            catch (Exception inner)
            {
                // Wrapping the first exception gives a two-level chain, which appears in the stack
                // trace as "[inner outer failure]" and "[outer failure]".
                throw new CategorizedException(message, inner);
            }
        }

        /// <summary>
        /// Throws and catches within one call so the exception has a real stack trace that contains
        /// Thrower.Throw. The final return of null is reached only if Throw returns without
        /// throwing.
        /// </summary>
        public static Exception Catch(string message)
        {
            try
            {
                Throw(message);
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }
    }

    public class ExceptionWriterTests
    {
        [Fact]
        public void ToExceptionRecordCollectsAttributesStackAndXml()
        {
            Exception ex = Thrower.Catch("outer failure");

            ExceptionRecord record = ExceptionWriter.ToExceptionRecord(ex);

            Assert.Equal("outer failure", record.ErrorMessage);
            Assert.Equal(Environment.MachineName, record.SourceComputer);
            Assert.True(Guid.TryParse(record.Guid, out _));
            Assert.Contains("ClassCategory", record.Categories);
            Assert.Contains("MethodCategory", record.Categories);
            Assert.Contains("ExceptionCategory", record.Categories);
            Assert.Equal(new[] { "TestLayer" }, record.Layers);
            Assert.Equal(new[] { "TestSystem" }, record.Systems);
            // The inner exception's text appears before the outer exception's text in the combined
            // trace.
            Assert.True(record.StackTrace.IndexOf("[inner outer failure]") < record.StackTrace.IndexOf("[outer failure]"));
            Assert.Contains("Thrower.Throw", record.StackTrace);

            // Reading the XML back gives a CategorizedException with the original message.
            object read = new NetDataContractSerializer().ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(record.ExceptionXml)));
            Assert.IsType<CategorizedException>(read);
            Assert.Equal("outer failure", ((Exception)read).Message);
        }

        [Fact]
        public void ExplicitToExceptionRecordAppendsTagsToCategories()
        {
            ExceptionRecord record = ExceptionWriter.ToExceptionRecord("message", "machine", "stack",
                new[] { "category" }, new[] { "layer" }, new[] { "system" }, new Exception("x"), new[] { "tag1", "tag2" });

            // Tags are appended after the given categories and keep their order.
            Assert.Equal(new[] { "category", "tag1", "tag2" }, record.Categories);
            Assert.Equal("machine", record.SourceComputer);
            Assert.Equal("stack", record.StackTrace);
            Assert.Equal(new[] { "layer" }, record.Layers);
            Assert.Equal(new[] { "system" }, record.Systems);
        }
    }
}
