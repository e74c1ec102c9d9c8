namespace FENVETIA.UI
{
    /// <summary>What the player's single click dispatched.</summary>
    public enum SearchPreviewAction
    {
        /// <summary>
        /// None comes first, so a default-valued action means nothing was dispatched.
        /// </summary>
        None,
        AssignToGrid,
        RecallFirstCCC
    }
}
