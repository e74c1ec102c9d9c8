using System.Text.Json.Serialization;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// rules.json under &lt;datastore&gt;\Config. The file is camelCase and is read without
    /// serializer options, so each property names its key. A fresh instance holds the same values
    /// as the default file ConfigurationManager writes.
    /// </summary>
    public class ValidationRules
    {
        [JsonPropertyName("configVersion")] public string ConfigVersion { get; set; } = "1.0.0";
        /// <summary>
        /// A section absent from rules.json keeps these initialised defaults, because
        /// System.Text.Json only assigns properties that appear in the file.
        /// </summary>
        [JsonPropertyName("session")] public SessionRules Session { get; set; } = new();
        [JsonPropertyName("title")] public TitleRules Title { get; set; } = new();
        [JsonPropertyName("category")] public CategoryRules Category { get; set; } = new();
        [JsonPropertyName("summary")] public SummaryRules Summary { get; set; } = new();
        [JsonPropertyName("validation")] public ValidationModeRules Validation { get; set; } = new();

        public class SessionRules
        {
            [JsonPropertyName("requireDatePrefix")] public bool RequireDatePrefix { get; set; } = true;
            /// <summary>
            /// The separator includes the spaces on both sides of the bullet.
            /// </summary>
            [JsonPropertyName("separator")] public string Separator { get; set; } = " • ";
            [JsonPropertyName("autoFix")] public bool AutoFix { get; set; } = true;
            /// <summary>
            /// Nothing here checks that MinLength is at most MaxLength; any relation between the
            /// two comes from whatever reads them.
            /// </summary>
            [JsonPropertyName("minLength")] public int MinLength { get; set; } = 12;
            [JsonPropertyName("maxLength")] public int MaxLength { get; set; } = 120;
        }

        public class TitleRules
        {
            [JsonPropertyName("minLength")] public int MinLength { get; set; } = 3;
            [JsonPropertyName("maxLength")] public int MaxLength { get; set; } = 60;
            [JsonPropertyName("trimWhitespace")] public bool TrimWhitespace { get; set; } = true;
            [JsonPropertyName("trimStopwordsTail")] public bool TrimStopwordsTail { get; set; } = true;
        }

        public class CategoryRules
        {
            /// <summary>
            /// Strict and AllowEmpty default to false, as does BlockOnError below.
            /// </summary>
            [JsonPropertyName("strict")] public bool Strict { get; set; }
            [JsonPropertyName("suggestThreshold")] public int SuggestThreshold { get; set; } = 2;
            [JsonPropertyName("allowEmpty")] public bool AllowEmpty { get; set; }
        }

        public class SummaryRules
        {
            [JsonPropertyName("allowHashtags")] public bool AllowHashtags { get; set; } = true;
            /// <summary>"block" drops an unknown key with an error, "warn" keeps it with a warning.</summary>
            [JsonPropertyName("unknownKeyPolicy")] public string UnknownKeyPolicy { get; set; } = "warn";
            [JsonPropertyName("maxLength")] public int MaxLength { get; set; } = 500;
        }

        public class ValidationModeRules
        {
            /// <summary>
            /// Mode is a free string, not an enum; an unrecognised value still loads without error.
            /// </summary>
            [JsonPropertyName("mode")] public string Mode { get; set; } = "advisory";
            [JsonPropertyName("blockOnError")] public bool BlockOnError { get; set; }
        }
    }
}
