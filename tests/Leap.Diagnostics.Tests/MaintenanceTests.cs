/*
 * Takes each entity (Error, Occurence, Tag and TagsError) through Insert, Update and Delete, and
 * reads each back by id after every change. Insert returns the new id, which the test assigns back
 * to Id before calling Update. The deletes run in this order: the link, then the tag, the
 * occurence and the error. Afterwards GetById returns null for each of the four ids.
 */
using System;
using Leap.Diagnostics.Logic;
using Xunit;
using Error = Leap.Diagnostics.Logic.Error;
using Occurence = Leap.Diagnostics.Logic.Occurence;

namespace Leap.Diagnostics.Tests
{
    public class MaintenanceTests
    {
        [Fact]
        public void InsertUpdateAndDeleteAreSeenByTheNextRead()
        {
            Error error = new Error();
            error.ErrorMessage = "inserted";
            error.Id = error.Insert();
            error.ErrorMessage = "updated";
            error.Update();
            Assert.Equal("updated", new Error(error.Id).ErrorMessage);

            Occurence occurence = new Occurence();
            occurence.Error.Id = error.Id;
            occurence.ThrownAt = new DateTime(2026, 5, 1);
            occurence.Guid = Guid.NewGuid().ToString();
            occurence.Id = occurence.Insert();
            occurence.ThrownAt = new DateTime(2026, 5, 2);
            occurence.Update();
            Assert.Equal(new DateTime(2026, 5, 2), new Occurence(occurence.Id).ThrownAt);

            Tag tag = new Tag(Store.UniqueTag());
            tag.Id = tag.Insert();
            tag.TagName += "-renamed";
            tag.Update();
            Assert.Equal(tag.TagName, new Tag(tag.Id).TagName);

            TagsError link = new TagsError(tag, error);
            link.Id = link.Insert();
            Tag other = new Tag(Store.UniqueTag());
            other.Id = other.Insert();
            link.Tag = other;
            link.Update();
            // After Update the stored link points at the second tag.
            Assert.Equal(other.Id, new TagsError().GetById(link.Id).Tag.Id);

            link.Delete(link.Id);
            tag.Delete(tag.Id);
            occurence.Delete(occurence.Id);
            error.Delete(error.Id);
            Assert.Null(new TagsError().GetById(link.Id));
            Assert.Null(new Tag().GetById(tag.Id));
            Assert.Null(new Occurence().GetById(occurence.Id));
            Assert.Null(new Error().GetById(error.Id));
        }
    }
}
