/*
 * Declares tag types numbered 0 to 6 by position, with Custom fixed at 99.
 */
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.Tagging
{
    public enum TagType
    {
        General,
        Category,
        Project,
        Status,
        Priority,
        Format,
        Source,
        Custom = 99
    }
}
