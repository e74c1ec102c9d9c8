/*
 * Holds one global mutable switch for expand/collapse work, off by default.
 */
namespace FENVETIA.UI.Config
{
    public static class UiBehaviorFlags
    {
        public static bool DoWorkOnExpandOrCollapse = false;
    }
}
