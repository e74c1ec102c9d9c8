/*
 * Holds a tag-autocomplete suggestion and the request context used to find it; WithRelevance and
 * WithContextHint each return a new suggestion that copies all nine properties but one, so the
 * source instance is left unchanged.
 */
namespace FENVETIA.Core.Services
{
    using FENVETIA.Core.Tagging;

    /// <summary>
    /// Immutable tag-autocomplete suggestion. ContextHint is request-specific, so computed
    /// relevance and provenance are copied onto a new instance instead of being mutated.
    /// </summary>
    public sealed class TagSuggestion
    {
        public string DisplayText { get; set; } = "";
        public string CompletionText { get; set; } = "";
        /// <summary>
        /// Unlike the text properties above it, Description has no initializer, so it stays null
        /// until set.
        /// </summary>
        public string Description { get; set; }
        public TagType TagType { get; set; }
        public string VocabularyName { get; set; } = "";
        public int UsageCount { get; set; }
        public double Relevance { get; set; }
        public SuggestionType Type { get; set; }
        public string ContextHint { get; set; }

        /// <summary>
        /// Copies every property except Relevance, which takes the argument: a suggestion at 0.2
        /// asked for 0.9 gives a new one at 0.9, while the source still reads 0.2.
        /// </summary>
        public TagSuggestion WithRelevance(double relevance) => new()
        {
            DisplayText = DisplayText,
            CompletionText = CompletionText,
            Description = Description,
            TagType = TagType,
            VocabularyName = VocabularyName,
            UsageCount = UsageCount,
            Relevance = relevance,
            Type = Type,
            ContextHint = ContextHint,
        };

        /// <summary>
        /// Works like WithRelevance but replaces only ContextHint, keeping the computed Relevance.
        /// </summary>
        public TagSuggestion WithContextHint(string contextHint) => new()
        {
            DisplayText = DisplayText,
            CompletionText = CompletionText,
            Description = Description,
            TagType = TagType,
            VocabularyName = VocabularyName,
            UsageCount = UsageCount,
            Relevance = Relevance,
            Type = Type,
            ContextHint = contextHint,
        };
    }

    public sealed class CompletionContext
    {
        /// <summary>
        /// Raw characters the user is typing immediately right now (the live autocomplete query).
        /// </summary>
        public string CurrentInput { get; set; } = "";

        public string ContentTitle { get; set; }
        public string ContentSummary { get; set; }
        public string SessionName { get; set; }
        /// <summary>
        /// ExistingTags has no initializer, so it is null unless the caller sets it.
        /// </summary>
        public string[] ExistingTags { get; set; }
        public string FormatType { get; set; }
        public System.DateTime? ContentDate { get; set; }
    }
}
