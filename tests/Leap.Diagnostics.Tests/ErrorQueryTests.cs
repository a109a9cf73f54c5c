/*
 * Exercises the search and lookup methods for errors against stored data. Each test saves errors
 * through Store.SaveError, mostly under a fresh unique tag so that only its own rows match, then
 * reads them back through Error.Search, Occurence.Search and the lookups by id. The assertions fix
 * the search rules: every requested tag must be present, both date bounds are included, results
 * come newest first, and the total row count ignores Limit. A last test checks that ids below one
 * are rejected with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorSearch = Leap.Diagnostics.Model.ErrorSearch;
using Leap.Diagnostics.Logic;
using Xunit;

namespace Leap.Diagnostics.Tests
{
    public class ErrorQueryTests
    {
        [Fact]
        public void SearchFindsTheStoredErrorWithItsTagsAndOccurences()
        {
            string tag = Store.UniqueTag();
            Error saved = Store.SaveError(new DateTime(2026, 3, 1, 10, 0, 0), tag, "shared");

            int totalRows;
            // The out parameter receives the number of all matching rows, not just the number
            // returned.
            List<Error> found = Error.Search(new ErrorSearch { Tags = new List<string> { tag } }, out totalRows);

            Assert.Equal(1, totalRows);
            Error error = Assert.Single(found);
            Assert.Equal(saved.Id, error.Id);
            Assert.Equal(saved.Hash, error.Hash);
            Assert.Equal("stored message", error.ErrorMessage);
            Assert.Equal("stored stack", error.StackTrace);
            // Each tag name is followed by a semicolon, so two tags give "tag;shared;". The order
            // here is the order the names were passed to SaveError.
            Assert.Equal(tag + ";shared;", error.TagsToString());
            Assert.Equal(tag + ";shared;", saved.TagsToString());
            // One SaveError call creates one occurence, so the count is 1, and LastOccurence is
            // the occurence that carries the saved error's Guid.
            Assert.Equal(1, error.TotalOccurences);
            Assert.Equal(saved.Guid, error.LastOccurence.Guid);
            Assert.Equal(saved.Hash, new Error().GetById(saved.Id).Hash);
            Assert.Equal(saved.ExceptionXml, new Error(saved.Id).ExceptionXml);

            List<Occurence> occurences = Occurence.Search(new ErrorSearch { ErrorId = saved.Id });
            // Both lookups return a dictionary keyed by error id, and the single occurence maps
            // back to the single saved error.
            Assert.Equal(new[] { saved.Id }, Error.GetByOccurences(occurences).Keys);
            Assert.Equal(new[] { saved.Id }, Error.GetByOccurenceIds(occurences.Select(o => o.Id)).Keys);
        }

        [Fact]
        public void SearchByTagsNeedsEveryTag()
        {
            string first = Store.UniqueTag(), second = Store.UniqueTag();
            Error both = Store.SaveError(DateTime.Now, first, second);
            Error one = Store.SaveError(DateTime.Now, first);

            // Asking for both tags matches only the error that carries both, so extra tags narrow
            // the search.
            Assert.Equal(new[] { both.Id }, Error.Search(new ErrorSearch { Tags = new List<string> { first, second } }).Select(e => e.Id));
            // With one tag both errors match. `one` comes first because it was saved later and
            // results run newest first.
            Assert.Equal(new[] { one.Id, both.Id }, Error.Search(new ErrorSearch { Tags = new List<string> { first } }).Select(e => e.Id));
        }

        [Fact]
        public void SearchByDateRangeAndLimitCountsEveryMatch()
        {
            string tag = Store.UniqueTag();
            Error early = Store.SaveError(new DateTime(2025, 1, 1), tag);
            Error middle = Store.SaveError(new DateTime(2025, 6, 1), tag);
            Store.SaveError(new DateTime(2025, 12, 1), tag);

            // ToDate equals middle's date exactly and middle is still returned, so the upper bound
            // is inclusive. The December error falls outside the range.
            ErrorSearch search = new ErrorSearch { Tags = new List<string> { tag }, FromDate = new DateTime(2025, 1, 1), ToDate = new DateTime(2025, 6, 1) };
            Assert.Equal(new[] { middle.Id, early.Id }, Error.Search(search).Select(e => e.Id));

            // Limit 1 keeps only the newest match, middle, while totalRows still reports both
            // matches in the range.
            search.Limit = 1;
            int totalRows;
            Assert.Equal(new[] { middle.Id }, Error.Search(search, out totalRows).Select(e => e.Id));
            Assert.Equal(2, totalRows);
        }

        [Fact]
        public void TotalOccurencesAndLastOccurenceFollowEachRecord()
        {
            Error error = Store.SaveError(new DateTime(2025, 2, 1), Store.UniqueTag());
            // A second occurence of the same error is inserted directly, dated two days after the
            // first.
            Occurence later = new Occurence();
            later.Error.Id = error.Id;
            later.ThrownAt = new DateTime(2025, 2, 3);
            later.Guid = Guid.NewGuid().ToString();
            later.Insert();

            // The reloaded error counts both occurences, and LastOccurence is the later-dated one
            // rather than the first one saved.
            Error stored = new Error(error.Id);
            Assert.Equal(2, stored.TotalOccurences);
            Assert.Equal(later.Guid, stored.LastOccurence.Guid);
            Assert.Equal(new DateTime(2025, 2, 3), stored.LastOccurence.ThrownAt);
        }

        [Fact]
        public void GetByIdRejectsIdsBelowOne()
        {
            // For Error the whole message is checked, including the method name. For the other
            // entities only the shared suffix is checked.
            Assert.Equal("Leap.Diagnostics.Logic.Error.GetById: Int must be greater than 0.", Assert.Throws<Exception>(() => new Error().GetById(0)).Message);
            Assert.Contains("Int must be greater than 0.", Assert.Throws<Exception>(() => new Occurence().GetById(0)).Message);
            Assert.Contains("Int must be greater than 0.", Assert.Throws<Exception>(() => new Tag().GetById(0)).Message);
            Assert.Contains("Int must be greater than 0.", Assert.Throws<Exception>(() => new TagsError().GetById(0)).Message);
        }
    }
}
