/*
 * Turns an incoming ExceptionRecord into a logic Error, collects its categories, systems and
 * layers as tags, and saves it. Identical errors then share one stored row, and each call adds an
 * occurrence.
 */
using System;
using System.ServiceModel;

using Leap.Diagnostics.Data;
using LL = Leap.Diagnostics.Logic;

namespace Leap.Diagnostics.Service
{
    /// <summary>
    /// Service object for logging to the Leap Diagnostics database
    /// </summary>
    public class ExceptionLogger : IExceptionLogger
    {
        public void Record(ExceptionRecord ex)
        {
            Leap.Diagnostics.Logic.Error newError = new Leap.Diagnostics.Logic.Error();

            newError.AppDomain = ex.AppDomain;
            newError.ErrorMessage = ex.ErrorMessage;
            newError.ExceptionXml = ex.ExceptionXml;
            newError.SourceComputer = ex.SourceComputer;
            newError.StackTrace = ex.StackTrace;
            newError.Guid = ex.Guid;

            // Categories, Systems and Layers must each be non-null, since foreach over null
            // throws. Duplicate names do no harm: the hash collapses them and Tag.Save reuses the
            // stored tag.
            foreach (string category in ex.Categories)
            {
                newError.Tags.Add(new LL.Tag(category));
            }

            foreach (string system in ex.Systems)
            {
                newError.Tags.Add(new LL.Tag(system));
            }

            foreach (string layer in ex.Layers)
            {
                newError.Tags.Add(new LL.Tag(layer));
            }

            if (newError.Tags.Count == 0)
            {
                newError.Tags.Add(new LL.Tag("Untagged"));
            }

            newError.ThrownAt = ex.ThrownAt;
            newError.Save();
        }
        
        public void Dispose()
        {
        }
    }
}
