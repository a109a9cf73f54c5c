using System.Collections.Generic;
using System.Net;
using Leap.Diagnostics.Logic;
using Xunit;
using ErrorSearch = Leap.Diagnostics.Model.ErrorSearch;

namespace Leap.Diagnostics.Tests
{
    /// <summary>Requests pages of the example site (examples/Website) that start.sh runs behind nginx.</summary>
    public class WebsiteTests
    {
        private static int Occurences(params string[] tags)
        {
            int totalRows;
            // Limit 0 is passed and only the out count is used.
            Occurence.Search(new ErrorSearch { Tags = new List<string>(tags), Limit = 0 }, out totalRows);
            return totalRows;
        }

        /// <summary>
        /// GetResponse throws WebException for error statuses such as 404, so in that case the
        /// status is read from the response carried by the exception.
        /// </summary>
        private static HttpStatusCode Get(string pathAndQuery)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create("http://127.0.0.1:8080" + pathAndQuery).GetResponse())
                {
                    return response.StatusCode;
                }
            }
            catch (WebException e)
            {
                return ((HttpWebResponse)e.Response).StatusCode;
            }
        }

        [Fact]
        public void AFailedRequestIsRecordedWithItsPathAndQuery()
        {
            string[] tags = { "Websites", "/missing.aspx", "/missing.aspx?id=1" };
            int before = Occurences(tags);

            Assert.Equal(HttpStatusCode.NotFound, Get("/missing.aspx?id=1"));

            // Exactly one new occurence carries all three tags after the request.
            Assert.Equal(before + 1, Occurences(tags));
            Assert.Contains("/missing.aspx", Error.Search(new ErrorSearch { Tags = new List<string>(tags) })[0].ErrorMessage);
        }

        [Fact]
        public void AMissingProfileIsIgnored()
        {
            // With no tags the count covers every occurence, so any record at all would change it.
            int before = Occurences();

            Assert.Equal(HttpStatusCode.NotFound, Get("/Profiles/nobody.aspx"));

            Assert.Equal(before, Occurences());
        }
    }
}
