namespace FENVETIA.UI.Helpers
{
    /// <summary>
    /// Outcome of the pre-delete dialog. Replaces an old Yes/No prompt with
    /// a richer choice: delete just the selected stage(s), or discard the whole
    /// current page. The "last page" case disables WholePage upstream so the
    /// protected-empty-page invariant is preserved.
    /// </summary>
    public enum DeleteScope
    {
        /// <summary>
        /// Cancel comes first, so an unset or default DeleteScope deletes nothing.
        /// </summary>
        Cancel,
        Selected,
        WholePage
    }
}
