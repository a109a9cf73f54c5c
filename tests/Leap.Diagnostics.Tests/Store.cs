/*
 * Test helpers. UniqueTag makes a tag name that no other test uses. SaveError fills an Error with
 * a fixed message and stack, a fresh Guid, fresh XML and the given tags, then stores everything in
 * one Save call. Tests compare against these fixed values, such as "stored message".
 */
using System;
using Leap.Diagnostics.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Leap.Diagnostics.Tests
{
    /// <summary>Puts errors into the running SQL Server stand-in the way the service does.</summary>
    public static class Store
    {
        public static string UniqueTag()
        {
            return "tag-" + Guid.NewGuid().ToString("N");
        }

        public static Error SaveError(DateTime thrownAt, params string[] tagNames)
        {
            Error error = new Error();
            error.SourceComputer = "test-machine";
            // A fresh Guid inside the XML makes each saved error's XML different from every other.
            error.ExceptionXml = "<Exception>" + Guid.NewGuid() + "</Exception>";
            error.ErrorMessage = "stored message";
            error.StackTrace = "stored stack";
            error.Guid = Guid.NewGuid().ToString();
            error.ThrownAt = thrownAt;
            foreach (string tagName in tagNames)
            {
                error.Tags.Add(new Tag(tagName));
            }
            error.Save();
            return error;
        }
    }
}
