/*
 * Holds the result of a tag validation. Errors defaults to an empty array, and ErrorCount is set
 * separately from it.
 */
using System;
using FENVETIA.Core.Tagging;

namespace FENVETIA.Core.Shortcuts.PersonalAssist
{
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string[] Errors { get; set; } = Array.Empty<string>();
        public int TagCount { get; set; }
        public int ErrorCount { get; set; }
    }
}
