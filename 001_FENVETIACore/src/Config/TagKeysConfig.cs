using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// tagkeys.json: the tag keys a summary may use, and aliases mapping other keys onto them.
    /// </summary>
    public class TagKeysConfig
    {
        [JsonPropertyName("allowed")] public List<string> Allowed { get; set; } = new();
        [JsonPropertyName("aliases")] public Dictionary<string, string> Aliases { get; set; } = new();
    }
}
