/*
 * Immutable record holding a success flag, an applied count and optional error text.
 */
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.Storage.Sqlite
{
    /// <summary>
    /// Error stays null unless the caller supplies it.
    /// </summary>
    public sealed record MigrationResult(bool Success, int AppliedCount, string Error = null);
}
