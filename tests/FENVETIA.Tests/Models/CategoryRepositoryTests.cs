/*
 * Exercises CategoryRepository on the test database. It covers adding a category, finding
 * duplicates regardless of case and spaces, resolving seeded synonyms, suggesting a label for a
 * typo, and which categories may be deactivated and later reactivated.
 */
using System.IO;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using Xunit;

namespace FENVETIA.Tests.Models
{
    [Collection("DataRoot")]
    public class CategoryRepositoryTests : DataRootTest
    {
        private readonly CategoryRepository _repo;

        public CategoryRepositoryTests() => _repo = new CategoryRepository(Db.StoreDbPath);

        [Fact]
        public void AddedCategory_IsListed_SynonymsResolve_AndATypoGetsASuggestion()
        {
            var added = _repo.AddCategory("Field Notes");
            Assert.Equal(CategoryAddOutcome.Added, added.Outcome);
            Assert.Contains("Field Notes", _repo.GetActiveLabels());
            // Surrounding spaces and lower case still match the existing label.
            Assert.Equal(CategoryAddOutcome.AlreadyExists, _repo.AddCategory(" field notes ").Outcome);

            // "films" is a seeded synonym of Video: it resolves there and is not added again.
            Assert.Equal("Video", _repo.ResolveCanonical("Films"));
            var syn = _repo.AddCategory("films");
            Assert.Equal((CategoryAddOutcome.MappedToSynonym, "Video"), (syn.Outcome, syn.CanonicalLabel));

            // A pair of swapped letters is close enough for a suggestion, while a string sharing
            // nothing with any label gets none.
            Assert.Equal("Field Notes", _repo.SuggestSimilar("Feild Notes")[0]);
            Assert.Empty(_repo.SuggestSimilar("zzzzzz"));
        }

        [Fact]
        public void OnlyAnUnusedLocalCategory_CanBeRemoved()
        {
            _repo.AddCategory("Field Notes");
            // Research is refused as a core category; the locally added category is found by its
            // lower-case name.
            Assert.Equal(CategoryDeleteOutcome.CoreProtected, _repo.DeactivateCategory("Research").Outcome);
            Assert.Equal(CategoryDeleteOutcome.Deactivated, _repo.DeactivateCategory("field notes").Outcome);
            Assert.DoesNotContain("Field Notes", _repo.GetActiveLabels());
            // Adding a deactivated label again brings it back rather than creating a new one.
            Assert.Equal(CategoryAddOutcome.Reactivated, _repo.AddCategory("Field Notes").Outcome);
        }
    }
}
