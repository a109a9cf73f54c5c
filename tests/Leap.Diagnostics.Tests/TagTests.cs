/*
 * Checks tag storage and the TagsError links between tags and errors. It finds tags by name and by
 * id, finds links by tag, by error and by both, and builds links from unsaved objects. Tag.Save
 * finds an existing tag even when the name differs in case, and TagsError.Save reuses an existing
 * link. GetByErrorIdAndTagId throws NotSupportedException when the same tag is linked to an error
 * twice.
 */
using System;
using System.Linq;
using Leap.Diagnostics.Logic;
using Xunit;
using Error = Leap.Diagnostics.Logic.Error;

namespace Leap.Diagnostics.Tests
{
    public class TagTests
    {
        [Fact]
        public void TagsAndTheirLinksToErrorsAreFound()
        {
            string name = Store.UniqueTag();
            Error error = Store.SaveError(DateTime.Now, name);

            Tag tag = Tag.GetAll().Single(t => t.TagName == name);
            Assert.Equal(name, new Tag(tag.Id).TagName);
            Assert.Equal(name, new Tag().GetById(tag.Id).TagName);

            TagsError link = Assert.Single(new TagsError().GetByTagId(tag.Id));
            Assert.Equal(error.Id, link.Error.Id);
            Assert.Equal(link.Id, Assert.Single(new TagsError().GetByErrorId(error.Id)).Id);
            Assert.Equal(link.Id, TagsError.GetByErrorIdAndTagId(error.Id, tag.Id).Id);
            Assert.Equal(tag.Id, new TagsError().GetById(link.Id).Tag.Id);
            Assert.Equal(name, new TagsError(link.Id).Tag.TagName);
            link.Error.ErrorMessage = "changed message";
            Assert.Equal("changed message", link.Error.ErrorMessage);

            // The constructor keeps both arguments as given, without saving either one.
            TagsError unsaved = new TagsError(new Tag("unsaved tag"), new Error { ErrorMessage = "unsaved message" });
            Assert.Equal("unsaved tag", unsaved.Tag.TagName);
            Assert.Equal("unsaved message", unsaved.Error.ErrorMessage);
        }

        [Fact]
        public void SaveFindsWhatIsStoredBeforeInserting()
        {
            string name = Store.UniqueTag();
            Error error = Store.SaveError(DateTime.Now, name);
            int tagId = new TagsError().GetByErrorId(error.Id).Single().Tag.Id;

            // An upper-case copy of an existing name. Save finds the stored tag and takes its id
            // instead of inserting a new one.
            Tag again = new Tag(name.ToUpper());
            again.Save();
            TagsError link = new TagsError(again, new Error(error.Id));
            // SaveError already created this link, so Save leaves a single link for the error.
            link.Save();

            Assert.Equal(tagId, again.Id);
            Assert.Single(Tag.GetAll(), t => t.TagName == name);
            Assert.Equal(link.Id, Assert.Single(new TagsError().GetByErrorId(error.Id)).Id);
        }

        [Fact]
        public void GetByErrorIdAndTagIdRejectsATagLinkedTwice()
        {
            string name = Store.UniqueTag();
            Error error = Store.SaveError(DateTime.Now, name);
            Tag tag = Tag.GetAll().Single(t => t.TagName == name);
            // Insert, unlike Save, adds a second link row for the same tag and error.
            new TagsError(tag, new Error(error.Id)).Insert();

            Assert.Throws<NotSupportedException>(() => TagsError.GetByErrorIdAndTagId(error.Id, tag.Id));
        }
    }
}
