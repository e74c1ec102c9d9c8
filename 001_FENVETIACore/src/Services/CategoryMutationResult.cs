using FENVETIA.Core.Storage;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Result of a category add. <see cref="CanonicalLabel"/> is the
    /// canonical label of the category.
    /// </summary>
    public sealed class CategoryAddResult
    {
        public CategoryAddOutcome Outcome { get; init; }
        public string CanonicalLabel { get; init; } = "";
        public string Message { get; init; } = "";
        /// <summary>
        /// Both Added and Reactivated count as success. Every other outcome leaves Ok false.
        /// </summary>
        public bool Ok => Outcome == CategoryAddOutcome.Added
                       || Outcome == CategoryAddOutcome.Reactivated;
    }

    public sealed class CategoryDeleteResult
    {
        public CategoryDeleteOutcome Outcome { get; init; }
        public string Message { get; init; } = "";
        /// <summary>
        /// Deactivated is the only outcome that counts as success.
        /// </summary>
        public bool Ok => Outcome == CategoryDeleteOutcome.Deactivated;
    }
}
