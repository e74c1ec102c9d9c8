/*
 * Declares the outcomes of adding and of deleting a category, each with its own Invalid value.
 */
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    public enum CategoryAddOutcome
    {
        Added,
        Reactivated,
        AlreadyExists,
        MappedToSynonym,
        Invalid
    }

    public enum CategoryDeleteOutcome
    {
        Deactivated,
        NotFound,
        CoreProtected,
        InUse,
        Invalid
    }
}
