using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Web.Security;
using System.Text.RegularExpressions;

namespace Leap.Diagnostics
{
    /// <summary>
    /// HTTP module that records each unhandled request error unless its message matches an ignore
    /// pattern.
    /// </summary>
    public class ErrorModule : IHttpModule
    {
        /// <summary>
        /// Patterns are anchored with ^ and tested against the message only. For example, "The file
        /// '/Profiles/a/b.aspx' does not exist" is skipped.
        /// </summary>
        private static string[] expressionsToIgnore = {
            @"^This is an invalid webresource request",
            @"^The file '/Profiles/([\w\.\-/]{1,})' does not exist"
        };

        #region IHttpModule Members

        public void Init(HttpApplication context)
        {
            // Register to the "Error" event
            context.Error += new EventHandler(context_Error);
        }

        public void Dispose()
        {
            // Nothing to do
        }

        #endregion

        /// <summary>
        /// Handler that records the error
        /// </summary>
        /// <param name="sender">The sender is the HttpApplication (Global.asax)</param>
        private void context_Error(object sender, EventArgs e)
        {
            HttpApplication app = sender as HttpApplication;

            // For "/page.aspx?id=5" the tags are "Websites", "/page.aspx" and "/page.aspx?id=5".
            var tags = new[] { "Websites", HttpContext.Current.Request.Url.AbsolutePath, HttpContext.Current.Request.Url.PathAndQuery };

            string exceptionContent = app.Server.GetLastError().Message;

            // Before Recording error, check if it is something we don't care about.
            foreach (var expr in expressionsToIgnore)
            {
                if (Regex.IsMatch(exceptionContent, expr))
                {
                    return;
                }
            }

            // Record the error
            ExceptionWriter.Record(app.Server.GetLastError(), tags);
        }
    }
}
