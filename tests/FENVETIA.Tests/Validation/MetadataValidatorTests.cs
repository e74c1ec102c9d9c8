using System.IO;
using System.Linq;
using FENVETIA.Core.Validation;
using Xunit;

namespace FENVETIA.Tests.Validation
{
    // The validators read rules.json, tagkeys.json and the other defaults ConfigurationManager
    // writes under <DataRoot>\Config, and the category list from <DataRoot>\fenvetia.db.
    [Collection("DataRoot")]
    public class MetadataValidatorTests : DataRootTest
    {
        [Fact]
        public void GoodMetadata_PassesUnchanged_AndItsTagsAreRead()
        {
            var r = new MetadataValidator().Validate("2025-03-04 • Survey • Site visit", "Quarterly report", "research", "status:done #field topic:\"site survey\"");

            Assert.True(r.IsValid);
            Assert.False(r.HasWarnings);
            Assert.Equal("2025-03-04 • Survey • Site visit", r.NormalizedSession);
            Assert.Equal("Quarterly report", r.NormalizedTitle);
            Assert.Equal("Research", r.CanonicalCategory);
            // "status:done" is mapped to "status:complete" by the default tagsynonyms.json.
            Assert.Equal(new[] { "complete" }, r.TagsJson["status"]);
            Assert.Equal(new[] { "field" }, r.TagsJson["_hashtags"]);
            Assert.Equal(new[] { "site survey" }, r.TagsJson["topic"]);
        }

        [Fact]
        public void SessionWithoutDate_GetsTodaysDatePrefix()
        {
            var r = new MetadataValidator().Validate("Survey • Site visit", "Quarterly report", "Research", "");

            Assert.True(r.IsValid);
            Assert.True(r.WasAutoFixed);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + " • Survey • Site visit", r.NormalizedSession);
            Assert.Contains(r.GetMessagesForField("Session"), m => m.Message == "Session missing date prefix.");
        }

        // An empty title is accepted without a message (TitleNormalizer); a too short one, an
        // empty category and an unknown tag key are reported as warnings.
        [Fact]
        public void FlawedFields_AreReported()
        {
            var v = new MetadataValidator();
            var empty = v.Validate("2025-03-04 • Survey • Site visit", "", "Research", "");
            Assert.Equal("", empty.NormalizedTitle);
            Assert.Empty(empty.GetMessagesForField("Title"));

            var r = v.Validate("2025-03-04 • Survey • Site visit", "ab", "", "colour:red");
            Assert.True(r.IsValid);
            Assert.Contains(r.GetMessagesForField("Title"), m => m.Severity == ValidationSeverity.Warning && m.Message.StartsWith("Title too short"));
            Assert.Contains(r.GetMessagesForField("Category"), m => m.Message == "Category should not be empty.");
            Assert.Contains(r.GetMessagesForField("Summary"), m => m.Message == "Unknown tag key 'colour'.");
        }

        // The tag box validates through TaggedMetadataValidator, which parses with MicroTagParser.
        [Fact]
        public void TagExpression_IsParsed_AndABadPartIsReported()
        {
            var v = new TaggedMetadataValidator();
            var r = v.ValidateTagsOnly("#category:work priority:high=yes draft");

            Assert.Equal(3, r.ValidTagCount);
            Assert.Equal(("category", "work", FENVETIA.Core.Tagging.TagType.Category), (r.ValidatedTags[0].VocabularyName, r.ValidatedTags[0].TagName, r.ValidatedTags[0].TagType));
            Assert.Equal((FENVETIA.Core.Tagging.TagType.Priority, "yes"), (r.ValidatedTags[1].TagType, r.ValidatedTags[1].Value));
            Assert.Equal("general", r.ValidatedTags[2].VocabularyName);
            Assert.True(r.IsValid);

            var bad = v.ValidateTagsOnly("status:x = y");
            Assert.True(bad.HasTagErrors);
            Assert.False(v.ValidateTagsOnly("draft!!").IsValid);
            // With the tag box's strict mode off, the part the pattern matches is taken.
            Assert.False(v.ValidateTagsOnly("draft!!", strict: false).HasTagErrors);
            Assert.False(bad.IsValid);
            Assert.Contains(bad.GetMessagesForField("Tags"), m => m.Message == "Invalid tag format");
        }
    }
}
