namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Outcome of the unsaved-changes prompt shown before destructive actions
    /// (New / Load). Dialog-Fenster geben statt eines bool drei Optionen,
    /// sonst kann man eine ungespeicherte Session nur durch Speichern
    /// behalten oder verlieren - Abbrechen darf aber gar nichts kosten.
    /// </summary>
    public enum UnsavedChangesChoice
    {
        /// <summary>
        /// Member order fixes the values 0-2, so reordering changes the meaning of any stored or
        /// cast value.
        /// </summary>
        Save,    // "Save" - save the project first, then continue
        Discard, // "Don't save" - continue without saving
        Cancel   // "Cancel" - abort the whole action
    }
}
