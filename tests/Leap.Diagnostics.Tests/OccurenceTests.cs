/*
 * Checks the ways of reading occurences: by Guid, by error id, by id and through Occurence.Search,
 * each joined to its Error. Search lists occurences with the newest ThrownAt first and reports
 * totalRows for all matches. Pop hands out queued occurences oldest first, each one once, and then
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorSearch = Leap.Diagnostics.Model.ErrorSearch;
using Leap.Diagnostics.Logic;
using Xunit;

namespace Leap.Diagnostics.Tests
{
    public class OccurenceTests
    {
        [Fact]
        public void OccurencesAreFoundAndJoinedToTheirError()
        {
            string tag = Store.UniqueTag();
            Error saved = Store.SaveError(new DateTime(2026, 4, 1), tag);

            // SaveError stores the error's Guid on its occurence, so looking up that Guid finds
            // the occurence.
            Occurence byGuid = Occurence.GetByGuid(new Guid(saved.Guid));
            Assert.Equal(saved.Id, byGuid.ErrorId);
            Assert.Equal("stored message", byGuid.Error.ErrorMessage);
            Assert.Equal(new DateTime(2026, 4, 1), byGuid.ThrownAt);
            // The joined Error is an ordinary object that can be changed. The test does not save
            // this change.
            byGuid.Error.ErrorMessage = "changed message";
            Assert.Equal("changed message", byGuid.Error.ErrorMessage);

            Assert.Equal(new[] { byGuid.Id }, Occurence.Search(new ErrorSearch { Tags = new List<string> { tag } }).Select(o => o.Id));
            Assert.Equal(new[] { byGuid.Id }, new Occurence().GetByErrorId(saved.Id).Select(o => o.Id));
            Assert.Equal(saved.Guid, new Occurence().GetById(byGuid.Id).Guid);
            Assert.Equal(saved.Id, new Occurence(byGuid.Id).Error.Id);
        }

        [Fact]
        public void SearchListsOccurencesNewestFirst()
        {
            string tag = Store.UniqueTag();
            Error error = Store.SaveError(new DateTime(2025, 1, 1), tag);
            Error second = Store.SaveError(new DateTime(2025, 3, 1), tag);

            int totalRows;
            List<Occurence> found = Occurence.Search(new ErrorSearch { Tags = new List<string> { tag } }, out totalRows);

            // second was thrown later, so it is listed first.
            Assert.Equal(new[] { second.Guid, error.Guid }, found.Select(o => o.Guid));
            Assert.Equal(2, totalRows);
            // Searching by ErrorId narrows the result to that error's single occurence, even
            // though both errors share the tag.
            Assert.Equal(new[] { error.Guid }, Occurence.Search(new ErrorSearch { ErrorId = error.Id }).Select(o => o.Guid));
        }

        [Fact]
        public void PopGivesEachOccurenceOnceOldestFirst()
        {
            // Drains anything earlier tests left queued, so the two new occurences are the only
            // entries.
            while (Occurence.Pop() != null)
            {
            }
            Error first = Store.SaveError(DateTime.Now, Store.UniqueTag());
            Error second = Store.SaveError(DateTime.Now, Store.UniqueTag());

            // first was saved before second, so it is popped first.
            Assert.Equal(first.Guid, Occurence.Pop().Guid);
            Assert.Equal(second.Guid, Occurence.Pop().Guid);
            Assert.Null(Occurence.Pop());
        }
    }
}
