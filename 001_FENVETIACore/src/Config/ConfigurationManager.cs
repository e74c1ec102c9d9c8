/*
 * A process-wide singleton loads five configuration files from the Config folder under the
 * datastore root: rules, categories, tag keys, tag synonyms and stopwords. On first construction
 * it writes a built-in default for each file that is missing, then loads all five into cached
 * fields. Every getter first calls CheckForConfigChanges, which at most once per five seconds
 * compares each file's write time with the last load stamp and reloads everything if any file is
 * newer. If any loader fails, all five caches are replaced with empty objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Singleton configuration manager that handles all config files.
    /// Loads from &lt;datastore&gt;\Config\ and provides access to validation rules,
    /// categories, tag keys, and other configuration data.
    /// </summary>
    public class ConfigurationManager
    {
        private static ConfigurationManager? _instance;
        /// <summary>
        /// Guards both first construction of the instance and every Reload.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _configDirectory;

        /// <summary>
        /// These stay null until LoadAllConfigurations runs, and the getters substitute a fresh
        /// empty object while they are null.
        /// </summary>
        private ValidationRules? _rules;
        private List<string>? _categories;
        private TagKeysConfig? _tagKeys;
        private Dictionary<string, string>? _tagSynonyms;
        private HashSet<string>? _stopwords;

        /// <summary>
        /// A file counts as changed only when its write time is later than this stamp, so MinValue
        /// makes every existing file look changed until the first load.
        /// </summary>
        private DateTime _lastLoadTime = DateTime.MinValue;

        public static ConfigurationManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists, and the inner check
                // stops two threads that both saw null from each building one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ConfigurationManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private ConfigurationManager()
        {
            // Touch AppPaths before the datastore root is resolved.
            _ = AppPaths.AppData;
            _configDirectory = Path.Combine(DataRoot.Path, "Config");
            // The order matters: the folder must exist before defaults are written, and defaults
            // must exist before loading, or ReadAllText would throw and every cache would reset to
            // empty.
            EnsureConfigDirectoryExists();
            EnsureDefaultConfigsExist();
            LoadAllConfigurations();
        }

        /// <summary>
        /// Get validation rules configuration
        /// </summary>
        public ValidationRules GetRules()
        {
            // Edits made on disk while the app runs are picked up here on a later read, not by a
            // file watcher.
            CheckForConfigChanges();
            // The cached object itself is returned, so a caller that mutates it changes what every
            // other caller sees.
            return _rules ?? new ValidationRules();
        }

        /// <summary>
        /// Get list of valid categories
        /// </summary>
        public List<string> GetCategories()
        {
            CheckForConfigChanges();
            return _categories ?? new List<string>();
        }

        /// <summary>
        /// Get tag keys configuration
        /// </summary>
        public TagKeysConfig GetTagKeys()
        {
            CheckForConfigChanges();
            return _tagKeys ?? new TagKeysConfig();
        }

        /// <summary>
        /// Get tag synonyms mapping
        /// </summary>
        public Dictionary<string, string> GetTagSynonyms()
        {
            CheckForConfigChanges();
            return _tagSynonyms ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Get stopwords set
        /// </summary>
        public HashSet<string> GetStopwords()
        {
            CheckForConfigChanges();
            return _stopwords ?? new HashSet<string>();
        }

        /// <summary>
        /// Force reload all configurations
        /// </summary>
        public void Reload()
        {
            // CheckForConfigChanges calls this too, so a reload triggered by a read shares the
            // lock used for construction.
            lock (_lock)
            {
                LoadAllConfigurations();
                Logger.Log("ConfigurationManager: Configurations reloaded");
            }
        }

        private void EnsureConfigDirectoryExists()
        {
            if (!Directory.Exists(_configDirectory))
            {
                Directory.CreateDirectory(_configDirectory);
                Logger.Log($"ConfigurationManager: Created config directory at {_configDirectory}");
            }
        }

        private void EnsureDefaultConfigsExist()
        {
            CreateDefaultIfMissing("rules.json", GetDefaultRulesJson());
            CreateDefaultIfMissing("categories.json", GetDefaultCategoriesJson());
            CreateDefaultIfMissing("tagkeys.json", GetDefaultTagKeysJson());
            CreateDefaultIfMissing("tagsynonyms.json", GetDefaultTagSynonymsJson());
            CreateDefaultIfMissing("stopwords.txt", GetDefaultStopwords());
        }

        private void CreateDefaultIfMissing(string filename, string defaultContent)
        {
            string path = Path.Combine(_configDirectory, filename);
            if (!File.Exists(path))
            {
                // Existing files are never overwritten, so user edits survive, and this runs only
                // from the constructor, so a file deleted later stays missing until the next
                // process start.
                File.WriteAllText(path, defaultContent);
                Logger.Log($"ConfigurationManager: Created default {filename}");
            }
        }

        private void LoadAllConfigurations()
        {
            try
            {
                // An exception from any one loader skips the rest and the catch resets all five,
                // so a malformed tagkeys.json also leaves the categories empty.
                _rules = LoadRules();
                _categories = LoadCategories();
                _tagKeys = LoadTagKeys();
                _tagSynonyms = LoadTagSynonyms();
                _stopwords = LoadStopwords();
                // This stamp is only set on success, and CheckForConfigChanges sets it again
                // afterwards either way.
                _lastLoadTime = DateTime.Now;
                Logger.Log("ConfigurationManager: All configurations loaded successfully");
            }
            catch (Exception ex)
            {
                Logger.Log($"ConfigurationManager: Error loading configurations - {ex.Message}");
                // Initialize with empty/default values on error
                _rules = new ValidationRules();
                _categories = new List<string>();
                _tagKeys = new TagKeysConfig();
                _tagSynonyms = new Dictionary<string, string>();
                _stopwords = new HashSet<string>();
            }
        }

        private ValidationRules LoadRules()
        {
            var path = Path.Combine(_configDirectory, "rules.json");
            var json = File.ReadAllText(path);
            // Deserialize returns null when the file holds the JSON literal null, which falls back
            // to defaults rather than leaving the field null.
            return JsonSerializer.Deserialize<ValidationRules>(json) ?? new ValidationRules();
        }

        private List<string> LoadCategories()
        {
            var path = Path.Combine(_configDirectory, "categories.json");
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }

        private TagKeysConfig LoadTagKeys()
        {
            var path = Path.Combine(_configDirectory, "tagkeys.json");
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<TagKeysConfig>(json) ?? new TagKeysConfig();
        }

        private Dictionary<string, string> LoadTagSynonyms()
        {
            var path = Path.Combine(_configDirectory, "tagsynonyms.json");
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }

        private HashSet<string> LoadStopwords()
        {
            var path = Path.Combine(_configDirectory, "stopwords.txt");
            // Blank lines are dropped and each word is trimmed and lowercased, and the set is also
            // case-insensitive, so "The" and "the" become a single entry.
            var lines = File.ReadAllLines(path)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim().ToLowerInvariant());
            return new HashSet<string>(lines, StringComparer.OrdinalIgnoreCase);
        }

        private void CheckForConfigChanges()
        {
            // At most every 5 seconds, reload if any config file changed since the last check
            if ((DateTime.Now - _lastLoadTime).TotalSeconds > 5)
            {
                var rulesChanged = CheckFileModified("rules.json");
                var categoriesChanged = CheckFileModified("categories.json");
                var tagkeysChanged = CheckFileModified("tagkeys.json");
                var tagsynonymsChanged = CheckFileModified("tagsynonyms.json");
                var stopwordsChanged = CheckFileModified("stopwords.txt");
                
                // A change to any one file reloads all five, not just the changed one.
                if (rulesChanged || categoriesChanged || tagkeysChanged || tagsynonymsChanged || stopwordsChanged)
                {
                    Reload();
                }
                // The stamp moves forward whether or not a reload ran, so the next disk check
                // waits at least another five seconds.
                _lastLoadTime = DateTime.Now;
            }
        }

        private bool CheckFileModified(string filename)
        {
            string path = Path.Combine(_configDirectory, filename);
            // A deleted file is reported as unchanged, so the values already cached stay in use.
            if (!File.Exists(path)) return false;
            // Both sides are local time, since the stamp comes from DateTime.Now and
            // GetLastWriteTime returns local time.
            return File.GetLastWriteTime(path) > _lastLoadTime;
        }

        // Default configuration templates
        private string GetDefaultRulesJson()
        {
            // Doubled quotes escape quotes inside the verbatim string, and the doubled backslashes
            // in the pattern turn into single regex backslashes once the JSON is parsed.
            return @"{
  ""configVersion"": ""1.0.0"",
  ""session"": {
    ""requireDatePrefix"": true,
    ""dateFormat"": ""yyyy-MM-dd"",
    ""separator"": "" • "",
    ""autoFix"": true,
    ""minLength"": 12,
    ""maxLength"": 120,
    ""pattern"": ""^\\d{4}-\\d{2}-\\d{2}\\s•\\s.+\\s•\\s.+$""
  },
  ""title"": {
    ""minLength"": 3,
    ""maxLength"": 60,
    ""trimWhitespace"": true,
    ""trimStopwordsTail"": true
  },
  ""category"": {
    ""strict"": false,
    ""suggestThreshold"": 2,
    ""allowEmpty"": false
  },
  ""summary"": {
    ""enforceTags"": false,
    ""allowHashtags"": true,
    ""unknownKeyPolicy"": ""warn"",
    ""maxLength"": 500
  },
  ""validation"": {
    ""mode"": ""advisory"",
    ""blockOnError"": false,
    ""autoFixEnabled"": true
  }
}";
        }

        private string GetDefaultCategoriesJson()
        {
            // A flat JSON array of category names, deserialized by LoadCategories into a
            // List<string>.
            return @"[
  ""Admin"",
  ""Background"",
  ""Benchmarks"",
  ""Datasets"",
  ""Design"",
  ""Documentation"",
  ""Meetings"",
  ""Methods"",
  ""Reference"",
  ""Research"",
  ""Standards"",
  ""Testing"",
  ""Training"",
  ""Troubleshooting"",
  ""Vendors""
]";
        }

        private string GetDefaultTagKeysJson()
        {
            // Aliases map other key spellings onto an allowed key, for example "language" to
            // "lang".
            return @"{
  ""allowed"": [
    ""action"",
    ""assay"",
    ""contact"",
    ""dataset"",
    ""lang"",
    ""metric"",
    ""model"",
    ""phase"",
    ""priority"",
    ""risk"",
    ""speaker"",
    ""species"",
    ""stage"",
    ""status"",
    ""team"",
    ""topic"",
    ""vendor"",
    ""version"",
    ""workstream"",
    ""zone""
  ],
  ""aliases"": {
    ""language"": ""lang"",
    ""company"": ""vendor"",
    ""task"": ""action"",
    ""step"": ""phase"",
    ""severity"": ""priority""
  }
}";
        }

        private string GetDefaultTagSynonymsJson()
        {
            // Keys and values are whole key:value tags, for example "priority:hi" maps to
            // "priority:high", and the dictionary built from them uses the default case-sensitive
            // comparer.
            return @"{
  ""vendor:acmecorp"": ""vendor:acme"",
  ""vendor:globex-inc"": ""vendor:globex"",
  ""phase:bg"": ""phase:background"",
  ""phase:impl"": ""phase:implementation"",
  ""priority:hi"": ""priority:high"",
  ""priority:lo"": ""priority:low"",
  ""status:wip"": ""status:in-progress"",
  ""status:done"": ""status:complete""
}";
        }

        private string GetDefaultStopwords()
        {
            // One word per line, matching how LoadStopwords reads the file line by line.
            return @"the
a
an
and
or
but
in
on
at
to
for
of
with
from
by";
        }
    }
}
