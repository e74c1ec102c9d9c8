/*
 * Carries a tagged validation result as event data, set once in the constructor and read-only
 * afterward.
 */
using FENVETIA.Core.Validation;
using System;

namespace FENVETIA.UI.Controls
{
    public class TagValidationEventArgs : EventArgs
    {
        public TaggedValidationResult ValidationResult { get; }

        public TagValidationEventArgs(TaggedValidationResult result)
        {
            ValidationResult = result;
        }
    }
}
