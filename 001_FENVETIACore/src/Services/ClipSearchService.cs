/*
 * Declares three enums in the search namespace: an advisor colour from Green to Red, five sort
 * modes and six suggestion types.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Tagging;

namespace FENVETIA.Core.Services
{
    public enum AdvisorColour
    {
        Green,
        Yellow,
        Red
    }

    public enum SearchSortMode
    {
        Relevance,
        Date,
        TagRelevance,
        Usage,
        Alphabetical
    }

    public enum SuggestionType
    {
        Tag,
        Vocabulary,
        Template,
        Recent,
        Popular,
        Contextual
    }
}
