/*
 * Combines keyword search with per-clip tag data stored in SQLite. SearchWithTags runs the tier
 * search through SearchService and attaches each hit's active tags. When a filter is given, it
 * drops hits that fail the filter and scores the rest against the parsed tag expression; it then
 * sorts and truncates the hits. SearchByTags and FindSimilarByTags only build parameters and hand
 * them to SearchWithTags, while GetSearchTagSuggestions and GetSearchStatistics query the tag
 * tables directly. Each direct query opens its own connection from the stored path, except
 * GetTagIds, which reuses its caller's open connection. The public search and query methods catch
 * exceptions, log them and return an empty list or an empty statistics object.
 */
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Tagging;
using FENVETIA.Core.Utils;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// 旧タグシステムから新階層タグシステムへの橋渡しサービス
    /// 既存検索機能とタグ機能の統合インターフェースを提供します
    /// </summary>
    public sealed class TagSearchService
    {
        /// <summary>
        /// Holds only a file path. Every connection here is rebuilt as "Data Source=" plus this
        /// value, so no other connection-string option reaches the queries.
        /// </summary>
        private readonly string _dbPath;
        private readonly TagRepository _tagRepository;
        /// <summary>
        /// Validates a tag expression before any search runs, and splits expressions into
        /// vocabulary and tag pairs for scoring and suggestions.
        /// </summary>
        private readonly MicroTagParser _tagParser;

        /// <summary>
        /// TagSearchServiceの初期化
        /// </summary>
        /// <param name="dbPath">データベースパス</param>
        /// <param name="tagRepository">タグリポジトリ</param>
        public TagSearchService(string dbPath, TagRepository tagRepository)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
            _tagRepository = tagRepository ?? throw new ArgumentNullException(nameof(tagRepository));
            _tagParser = new MicroTagParser();
        }

        /// <summary>
        /// 接続文字列を指定してTagSearchServiceを初期化
        /// </summary>
        /// <param name="connectionString">データベース接続文字列</param>
        public TagSearchService(string connectionString)
        {
            // Only the DataSource part of the connection string is kept. For example, "Data
            // Source=clips.db;Mode=ReadOnly" keeps just "clips.db", and the mode is lost when
            // connections are rebuilt from the path.
            _dbPath = new SqliteConnectionStringBuilder(connectionString ?? throw new ArgumentNullException(nameof(connectionString))).DataSource;
            _tagRepository = new TagRepository(_dbPath);
            _tagParser = new MicroTagParser();
        }

        /// <summary>
        /// 新タグシステムに対応した検索実行
        /// </summary>
        /// <param name="parameters">拡張検索パラメータ</param>
        /// <returns>タグ情報付き検索結果</returns>
        public List<TaggedSearchHit> SearchWithTags(EnhancedSearchParams parameters)
        {
            // The whole pipeline sits in one try block, so a null parameters object or a failing
            // stage shows up only as a log line and an empty list.
            try
            {
                var results = new List<TaggedSearchHit>();

                // 検索パラメータが不正な場合は空の結果を返す
                if (!ValidateSearchParams(parameters))
                {
                    // Only a tag expression that the parser rejects leads here; the keyword part
                    // is never checked.
                    Logger.Log("[TagSearchService] Invalid search parameters");
                    return results;
                }

                // 基本的なテキスト検索を実行
                var basicResults = GetTraditionalSearchResults(parameters);
                
                // タグベースの検索フィルタリングを適用
                if (parameters.TagFilter != null)
                {
                    // With a filter, hits that fail its constraints are dropped and the rest get
                    // expression-based relevance. Without one, every hit is kept with the flat
                    // relevance from ConvertToTaggedResults.
                    results = ApplyTagFiltering(basicResults, parameters.TagFilter, parameters);
                }
                else
                {
                    results = ConvertToTaggedResults(basicResults, parameters);
                }

                // ソートと関連度計算を適用
                results = ApplySortingAndRanking(results, parameters);

                // The count is taken before truncation to MaxResults, so it can be larger than the
                // number of hits returned.
                Logger.Log($"[TagSearchService] Found {results.Count} results with tag enhancement");
                // Take clamps the count: a MaxResults above the count returns every hit, and zero
                // or a negative value returns an empty list.
                return results.Take(parameters.MaxResults).ToList();
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error in enhanced search: {ex.Message}");
                return new List<TaggedSearchHit>();
            }
        }

        /// <summary>
        /// タグ中心の高速検索（クイック検索用）
        /// </summary>
        /// <param name="tagExpression">タグ式</param>
        /// <param name="sortMode">ソート方式</param>
        /// <returns>検索結果</returns>
        public List<TaggedSearchHit> SearchByTags(string tagExpression, SearchSortMode sortMode = SearchSortMode.Relevance)
        {
            // Only the tag filter and sort mode are set. Every other field, including MaxResults
            // and the keyword query, keeps the default that EnhancedSearchParams gives it.
            var parameters = new EnhancedSearchParams
            {
                TagFilter = new TagSearchFilter { TagExpression = tagExpression },
                SortMode = sortMode
            };

            return SearchWithTags(parameters);
        }

        /// <summary>
        /// 類似検索（指定したクリップと類似するタグを持つクリップを検索）
        /// </summary>
        /// <param name="clipId">基準クリップID</param>
        /// <param name="maxResults">最大結果数</param>
        /// <returns>類似クリップ一覧</returns>
        public List<TaggedSearchHit> FindSimilarByTags(int clipId, int maxResults = 10)
        {
            try
            {
                // 基準クリップのタグを取得
                var clipTags = GetClipTags(clipId);
                // GetClipTags also returns an empty list when its query fails, so a database error
                // ends here and is logged as a clip with no tags.
                if (!clipTags.Any())
                {
                    Logger.Log($"[TagSearchService] No tags found for clip {clipId}");
                    return new List<TaggedSearchHit>();
                }

                // 類似タグ検索式を構築
                var similarTagExpression = string.Join(" ", clipTags.Select(t => $"{t.VocabularyName}:{t.TagName}"));
                
                // The clip's own tags become a space-separated expression; for example, tags
                // general:cat and color:red give "general:cat color:red". SearchWithTags has
                // already cut the list to MaxResults before the clip itself is removed and
                // maxResults is applied, so fewer than maxResults hits can come back.
                return SearchByTags(similarTagExpression, SearchSortMode.TagRelevance)
                    .Where(r => r.Record.Id != clipId) // 自分自身を除外
                    .Take(maxResults)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error finding similar content: {ex.Message}");
                return new List<TaggedSearchHit>();
            }
        }

        /// <summary>
        /// タグベースの検索候補を取得
        /// </summary>
        /// <param name="partialQuery">部分的なクエリ</param>
        /// <param name="maxSuggestions">最大候補数</param>
        /// <returns>検索候補リスト</returns>
        public List<string> GetSearchTagSuggestions(string partialQuery, int maxSuggestions = 10)
        {
            // Suggestions come from two sources appended in order, then deduplicated and cut to
            // maxSuggestions.
            try
            {
                var suggestions = new List<string>();

                // 既存タグの部分マッチング. A tag outside the general vocabulary keeps its
                // "vocab:" prefix, the form GetTagIds looks up.
                var existingTags = _tagParser.Parse(partialQuery, false, false)
                    .Where(t => t.IsValid)
                    .Select(t => t.VocabularyName != "general" ? $"{t.VocabularyName}:{t.TagName}" : t.TagName)
                    .ToHashSet();

                // よく使われるタグ組み合わせを提案
                var popularCombinations = GetPopularTagCombinations(existingTags, maxSuggestions);
                // GetPopularTagCombinations returns an empty list, so the suggestions that come
                // back are those from GetRelatedTags.
                suggestions.AddRange(popularCombinations);

                // 関連するタグを提案
                if (existingTags.Any())
                {
                    // Related tags get half the budget, rounded down by integer division.
                    // maxSuggestions 10 gives a limit of 5, and maxSuggestions 1 gives 0, which
                    // returns no related tags.
                    var relatedTags = GetRelatedTags(existingTags.ToArray(), maxSuggestions / 2);
                    suggestions.AddRange(relatedTags);
                }

                // Distinct keeps the first occurrence of each string, so entries added earlier
                // stay ahead of later duplicates.
                return suggestions.Distinct().Take(maxSuggestions).ToList();
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error getting search suggestions: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// 検索統計情報を取得
        /// </summary>
        /// <returns>検索統計</returns>
        public SearchStatistics GetSearchStatistics()
        {
            // All three statistics queries share one connection. A failure in any of them discards
            // the partial results and returns a fresh SearchStatistics.
            try
            {
                using var cx = new SqliteConnection($"Data Source={_dbPath}");
                Db.OpenKeyed(cx);

                var stats = new SearchStatistics();

                // タグ付きクリップの総数
                using (var cmd = cx.CreateCommand())
                {
                    // The inner join counts only clips with at least one ClipTags row. Unlike
                    // GetClipTags, it does not check IsActive, so links to inactive entries are
                    // counted too.
                    cmd.CommandText = @"
                    SELECT COUNT(DISTINCT c.Id) 
                    FROM Clips c 
                    INNER JOIN ClipTags ct ON c.Id = ct.ClipId";
                    stats.TotalTaggedClips = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }

                // 人気タグトップ10
                using (var cmd = cx.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT te.TagName, te.VocabularyName, COUNT(*) as Usage
                    FROM TagEntries te
                    INNER JOIN ClipTags ct ON te.Id = ct.TagId
                    GROUP BY te.TagName, te.VocabularyName
                    ORDER BY Usage DESC
                    LIMIT 10";

                    using var reader = cmd.ExecuteReader();
                    
                    while (reader.Read())
                    {
                        // Each entry is display text in the form "vocab:tag (count)", such as
                        // "color:red (12)". The GetString and GetInt32 overloads that take column
                        // names come from the System.Data reader extensions.
                        stats.PopularTags.Add($"{reader.GetString("VocabularyName")}:{reader.GetString("TagName")} ({reader.GetInt32("Usage")})");
                    }
                }

                // 語彙別使用分析
                using (var cmd = cx.CreateCommand())
                {
                    // The LEFT JOINs keep vocabularies that have no entries or no tagged clips.
                    // These report 0, because COUNT(DISTINCT) ignores the NULL ClipId.
                    cmd.CommandText = @"
                    SELECT tv.VocabularyName, COUNT(DISTINCT ct.ClipId) as ClipCount
                    FROM TagVocabularies tv
                    LEFT JOIN TagEntries te ON tv.VocabularyName = te.VocabularyName
                    LEFT JOIN ClipTags ct ON te.Id = ct.TagId
                    GROUP BY tv.VocabularyName
                    ORDER BY ClipCount DESC";

                    using var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        var vocabName = reader.GetString("VocabularyName");
                        var clipCount = reader.GetInt32("ClipCount");
                        // GROUP BY yields one row per vocabulary name, so each key is written
                        // once.
                        stats.VocabularyUsage[vocabName] = clipCount;
                    }
                }

                return stats;
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error getting search statistics: {ex.Message}");
                return new SearchStatistics();
            }
        }

        #region Private Methods

        /// <summary>
        /// Returns false only when a tag expression is present and the parser reports it invalid;
        /// an expression made only of whitespace is still passed to the validator.
        /// </summary>
        private bool ValidateSearchParams(EnhancedSearchParams parameters)
        {
            if (parameters.TagFilter?.TagExpression != null)
            {
                var validationResult = _tagParser.ValidateExpression(parameters.TagFilter.TagExpression);
                if (!validationResult.IsValid)
                {
                    Logger.Log($"[TagSearchService] Invalid tag expression: {string.Join(", ", validationResult.Errors)}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This tag-independent first pass fixes the candidate set: every later stage only filters,
        /// annotates or reorders these hits. A null FormatTag is passed as an empty string, and the
        /// other fields are passed as given.
        /// </summary>
        private List<SearchHit> GetTraditionalSearchResults(EnhancedSearchParams parameters)
        {
            // 既存の検索サービスを利用して基本検索を実行
            return SearchService.FindAcrossTiers(
                _dbPath,
                parameters.FormatTag ?? "",
                parameters.KeywordQuery,
                parameters.FromDate,
                parameters.ToDate,
                parameters.ImportanceLevel,
                parameters.IncludeTxtBodyFallback);
        }

        private List<TaggedSearchHit> ApplyTagFiltering(List<SearchHit> baseResults, TagSearchFilter filter, EnhancedSearchParams parameters)
        {
            var taggedResults = new List<TaggedSearchHit>();

            // An exception partway through stops the loop, and the hits accepted so far are still
            // returned rather than an empty list.
            try
            {
                // タグ式をパースしてフィルタリング条件を準備
                var parsedTags = new List<ParsedTag>();
                // A blank expression leaves parsedTags empty, which makes CalculateTagRelevance
                // return zero relevance for every hit.
                if (!string.IsNullOrWhiteSpace(filter.TagExpression))
                {
                    parsedTags = _tagParser.Parse(filter.TagExpression, false, false);
                }

                foreach (var baseResult in baseResults)
                {
                    // Opens one connection and runs one query per hit, so the cost grows with the
                    // size of the keyword result set.
                    var clipTags = GetClipTags(baseResult.Record.Id);
                    var tagRelevance = CalculateTagRelevance(clipTags, parsedTags, filter);

                    // タグフィルタリング条件をチェック
                    if (ShouldIncludeResult(clipTags, filter, tagRelevance))
                    {
                        // Tags is the same list that CalculateTagRelevance just updated, so the
                        // entries matched by the expression carry WasMatchedInQuery = true.
                        var taggedResult = new TaggedSearchHit
                        {
                            BaseHit = baseResult,
                            Tags = clipTags,
                            TagRelevance = tagRelevance.Item1,
                            TagMatchCount = tagRelevance.Item2,
                            MatchedTagNames = tagRelevance.Item3
                        };

                        taggedResults.Add(taggedResult);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error applying tag filtering: {ex.Message}");
            }

            return taggedResults;
        }

        private List<TaggedSearchHit> ConvertToTaggedResults(List<SearchHit> baseResults, EnhancedSearchParams parameters)
        {
            return baseResults.Select(baseResult =>
            {
                var clipTags = GetClipTags(baseResult.Record.Id);
                // Without a filter, relevance only marks whether a clip is tagged: 0.5 for a clip
                // with any active tag, 0.0 otherwise, and no matches are recorded.
                return new TaggedSearchHit
                {
                    BaseHit = baseResult,
                    Tags = clipTags,
                    TagRelevance = clipTags.Any() ? 0.5 : 0.0, // 基本的なタグ関連度
                    TagMatchCount = 0,
                    MatchedTagNames = Array.Empty<string>()
                };
            }).ToList();
        }

        /// <summary>
        /// Returns the clip's active tags ordered by vocabulary, then name. On a database error it
        /// logs and returns whatever rows were read before the failure, possibly none.
        /// </summary>
        private List<TagInfo> GetClipTags(int clipId)
        {
            var tags = new List<TagInfo>();

            try
            {
                using var cx = new SqliteConnection($"Data Source={_dbPath}");
                Db.OpenKeyed(cx);

                using var cmd = cx.CreateCommand();
                cmd.CommandText = @"
                    SELECT te.TagName, te.VocabularyName, te.TagType
                    FROM TagEntries te
                    INNER JOIN ClipTags ct ON te.Id = ct.TagId
                    WHERE ct.ClipId = @clipId AND te.IsActive = 1
                    ORDER BY te.VocabularyName, te.TagName";

                cmd.Parameters.AddWithValue("@clipId", clipId);

                using var reader = cmd.ExecuteReader();
                
                while (reader.Read())
                {
                    // TagType is stored as an integer and cast directly, so a stored number with
                    // no matching enum member still yields a TagType holding that number.
                    // WasMatchedInQuery starts false and is changed only by CalculateTagRelevance.
                    tags.Add(new TagInfo
                    {
                        TagName = reader.GetString("TagName"),
                        VocabularyName = reader.GetString("VocabularyName"),
                        TagType = (TagType)reader.GetInt32("TagType"),
                        WasMatchedInQuery = false
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error getting clip tags for {clipId}: {ex.Message}");
            }

            return tags;
        }

        /// <summary>
        /// Scores the fraction of expression tags found on the clip, comparing name and vocabulary
        /// while ignoring case. The divisor counts every parsed tag, including invalid ones the
        /// loop skips. For example, four parsed tags, one of them invalid, with two found on the
        /// clip, give 2 / 4 = 0.5.
        /// </summary>
        private (double, int, string[]) CalculateTagRelevance(List<TagInfo> clipTags, List<ParsedTag> filterTags, TagSearchFilter filter)
        {
            // An untagged clip or an empty expression scores zero with no matches.
            // ShouldIncludeResult then rejects that hit whenever an expression was given.
            if (!clipTags.Any() || !filterTags.Any())
            {
                return (0.0, 0, Array.Empty<string>());
            }

            var matchedTags = new List<string>();
            double relevanceScore = 0.0;
            int filterTagCount = filterTags.Count;

            foreach (var filterTag in filterTags.Where(t => t.IsValid))
            {
                // Only the first matching clip tag is taken, and each occurrence in filterTags is
                // counted separately. If the parser returns "cat" twice for a clip tagged cat, the
                // score is 2 / 2 = 1.0 and the match is listed twice.
                var matchingClipTag = clipTags.FirstOrDefault(ct =>
                    ct.TagName.Equals(filterTag.TagName, StringComparison.OrdinalIgnoreCase) &&
                    ct.VocabularyName.Equals(filterTag.VocabularyName, StringComparison.OrdinalIgnoreCase));

                if (matchingClipTag != null)
                {
                    relevanceScore += 1.0;
                    matchedTags.Add($"{matchingClipTag.VocabularyName}:{matchingClipTag.TagName}");
                    // This changes the TagInfo object that is shared with the hit's Tags list,
                    // marking which tags caused the match.
                    matchingClipTag.WasMatchedInQuery = true;
                }
            }

            // 関連度を正規化
            var normalizedRelevance = filterTagCount > 0 ? relevanceScore / filterTagCount : 0.0;
            // Item2 equals the number of successful lookups, so it is always the same as the score
            // before normalising.
            return (normalizedRelevance, matchedTags.Count, matchedTags.ToArray());
        }

        /// <summary>
        /// Applies the filter constraints in a fixed order and stops at the first failure. The
        /// order is: every required tag, no excluded tag, at least one optional tag, every required
        /// vocabulary, every required tag type, then a positive expression relevance.
        /// </summary>
        private bool ShouldIncludeResult(List<TagInfo> clipTags, TagSearchFilter filter, (double, int, string[]) tagRelevance)
        {
            // フィルタ条件が指定されていない場合は全て含める
            if (string.IsNullOrWhiteSpace(filter.TagExpression) && 
                (filter.RequiredTags?.Length ?? 0) == 0 && 
                (filter.OptionalTags?.Length ?? 0) == 0)
            {
                // This shortcut ignores ExcludedTags, RequiredVocabularies and RequiredTagTypes,
                // so a filter holding only those keeps every hit.
                return true;
            }

            // 必須タグのチェック
            if ((filter.RequiredTags?.Length ?? 0) > 0)
            {
                // Each required tag must be matched by some clip tag, so a clip with no tags fails
                // on the first one.
                foreach (var requiredTag in filter.RequiredTags ?? Array.Empty<string>())
                {
                    var hasRequiredTag = clipTags.Any(ct => MatchesTagFilter(ct, requiredTag, filter.MatchExact));
                    if (!hasRequiredTag)
                        return false;
                }
            }

            // 除外タグのチェック
            if ((filter.ExcludedTags?.Length ?? 0) > 0)
            {
                foreach (var excludedTag in filter.ExcludedTags ?? Array.Empty<string>())
                {
                    var hasExcludedTag = clipTags.Any(ct => MatchesTagFilter(ct, excludedTag, filter.MatchExact));
                    if (hasExcludedTag)
                        return false;
                }
            }

            // 任意タグのチェック（少なくとも1つがマッチする必要がある）
            if ((filter.OptionalTags?.Length ?? 0) > 0)
            {
                // Comparing with true turns a null from the ?. operator into false.
                var hasAnyOptionalTag = filter.OptionalTags?.Any(optionalTag => 
                    clipTags.Any(ct => MatchesTagFilter(ct, optionalTag, filter.MatchExact))) == true;
                
                if (!hasAnyOptionalTag)
                    return false;
            }

            // 語彙制約のチェック
            if ((filter.RequiredVocabularies?.Length ?? 0) > 0)
            {
                foreach (var requiredVocab in filter.RequiredVocabularies ?? Array.Empty<string>())
                {
                    var hasVocabularyTag = clipTags.Any(ct => 
                        ct.VocabularyName.Equals(requiredVocab, StringComparison.OrdinalIgnoreCase));
                    if (!hasVocabularyTag)
                        return false;
                }
            }

            // タグタイプ制約のチェック
            if ((filter.RequiredTagTypes?.Length ?? 0) > 0)
            {
                foreach (var requiredType in filter.RequiredTagTypes ?? Array.Empty<TagType>())
                {
                    var hasTagType = clipTags.Any(ct => ct.TagType == requiredType);
                    if (!hasTagType)
                        return false;
                }
            }

            // タグ式が指定されている場合は関連度が0より大きいものだけを含める
            if (!string.IsNullOrWhiteSpace(filter.TagExpression) && tagRelevance.Item1 <= 0.0)
            {
                // Reached only when an expression is present. A hit that meets every list
                // constraint is still dropped if none of the expression's tags appear on it.
                return false;
            }

            return true;
        }

        /// <summary>
        /// A filter string with exactly one colon is read as vocabulary:tag. Any other count, such
        /// as "a:b:c", is compared whole against the tag name alone.
        /// </summary>
        private bool MatchesTagFilter(TagInfo clipTag, string filterTag, bool exactMatch)
        {
            // vocab:tag 形式での指定をサポート
            var parts = filterTag.Split(':');
            if (parts.Length == 2)
            {
                var vocabulary = parts[0];
                var tag = parts[1];
                
                var vocabMatches = clipTag.VocabularyName.Equals(vocabulary, StringComparison.OrdinalIgnoreCase);
                // The vocabulary always matches exactly, ignoring case, while the tag name follows
                // exactMatch: a non-exact "cat" also matches "category".
                var tagMatches = exactMatch 
                    ? clipTag.TagName.Equals(tag, StringComparison.OrdinalIgnoreCase)
                    : clipTag.TagName.Contains(tag, StringComparison.OrdinalIgnoreCase);
                
                return vocabMatches && tagMatches;
            }
            else
            {
                // vocabulary を省略した場合はタグ名のみをチェック
                return exactMatch
                    ? clipTag.TagName.Equals(filterTag, StringComparison.OrdinalIgnoreCase)
                    : clipTag.TagName.Contains(filterTag, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sort modes other than the four named ones, including Relevance, use the composite score.
        /// LINQ ordering is stable, so ties keep the order from the search stage. Usage ranks by
        /// how many active tags a clip has.
        /// </summary>
        private List<TaggedSearchHit> ApplySortingAndRanking(List<TaggedSearchHit> results, EnhancedSearchParams parameters)
        {
            return parameters.SortMode switch
            {
                SearchSortMode.TagRelevance => results.OrderByDescending(r => r.TagRelevance).ToList(),
                SearchSortMode.Date => results.OrderByDescending(r => r.Record.CreatedAt).ToList(),
                SearchSortMode.Usage => results.OrderByDescending(r => r.Tags.Sum(t => 1)).ToList(), // タグ数ベース
                SearchSortMode.Alphabetical => results.OrderBy(r => r.Record.Title).ToList(),
                _ => results.OrderByDescending(r => CalculateCompositeScore(r, parameters.TagWeight)).ToList()
            };
        }

        /// <summary>
        /// Adds three parts: tag relevance scaled by tagWeight, a recency score of at most 0.2, and
        /// 0.05 for a non-blank title.
        /// </summary>
        private double CalculateCompositeScore(TaggedSearchHit result, double tagWeight)
        {
            // 重み付け総合スコア: タグ関連度 + 時間関連度 + その他関連度
            var timeScore = 1.0 / (1.0 + (DateTime.UtcNow - result.Record.CreatedAt).Days / 365.0) * 0.2; // 時間関連度
            // For example, a clip created 365 whole days ago gets 0.2 / (1 + 1) = 0.1 for time,
            // while one created today gets 0.2. With relevance 0.5, tagWeight 1.0 and a title, the
            // older clip totals 0.5 + 0.1 + 0.05 = 0.65. Days counts whole days only, so anything
            // under 24 hours old scores as today.
            var tagScore = result.TagRelevance * tagWeight; // タグ関連度
            var contentScore = (string.IsNullOrWhiteSpace(result.Record.Title) ? 0.0 : 0.5) * 0.1; // コンテンツ関連度

            return tagScore + timeScore + contentScore;
        }

        private List<string> GetPopularTagCombinations(HashSet<string> existingTags, int maxResults)
        {
            return new List<string>();
        }

        /// <summary>
        /// Suggests tags that share clips with the given tags, most shared first. It returns them
        /// in the same bare or "vocab:tag" form that GetTagIds accepts.
        /// </summary>
        private List<string> GetRelatedTags(string[] baseTags, int maxResults)
        {
            // 共起頻度による関連タグの検索
            var suggestions = new List<string>();
            
            try 
            {
                using var cx = new SqliteConnection($"Data Source={_dbPath}");
                Db.OpenKeyed(cx);

                // 基準タグが存在する場合の関連タグを検索
                var baseTagIds = GetTagIds(cx, baseTags);
                // Names that resolve to no active entry are dropped without notice; if none
                // resolve, no query runs and the list stays empty.
                if (!baseTagIds.Any())
                    return suggestions;

                // The IDs are integers read back by GetTagIds and are written into the IN lists as
                // text, while the limit is bound as a parameter. COUNT(*) counts one row per pair
                // of base tag and other tag on the same clip, so a clip carrying two base tags
                // adds 2 to each of its other tags.
                using var cmd = cx.CreateCommand();
                // 基準タグを含むクリップにおいて、最も頻繁に使用される他のタグを検索
                cmd.CommandText = $@"
                    SELECT te.TagName, te.VocabularyName, COUNT(*) as CoOccurrence
                    FROM ClipTags ct1
                    INNER JOIN ClipTags ct2 ON ct1.ClipId = ct2.ClipId
                    INNER JOIN TagEntries te ON ct2.TagId = te.Id
                    WHERE ct1.TagId IN ({string.Join(",", baseTagIds)})
                    AND ct2.TagId NOT IN ({string.Join(",", baseTagIds)})
                    AND te.IsActive = 1
                    GROUP BY te.TagName, te.VocabularyName
                    ORDER BY CoOccurrence DESC
                    LIMIT @limit";

                cmd.Parameters.AddWithValue("@limit", maxResults);

                using var reader = cmd.ExecuteReader();
                
                while (reader.Read())
                {
                    var vocab = reader.GetString("VocabularyName");
                    var tag = reader.GetString("TagName");
                    // Entries in the general vocabulary come back as bare names and all others as
                    // "vocab:tag", which GetTagIds splits the same way.
                    var suggestion = vocab != "general" ? $"{vocab}:{tag}" : tag;
                    suggestions.Add(suggestion);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagSearchService] Error getting related tags: {ex.Message}");
            }

            return suggestions;
        }

        /// <summary>
        /// Resolves names against the caller's already open connection, running one query per name.
        /// </summary>
        private List<int> GetTagIds(SqliteConnection cx, string[] tagNames)
        {
            var tagIds = new List<int>();

            try
            {
                foreach (var tagName in tagNames)
                {
                    var parts = tagName.Split(':');
                    // A name with no colon uses the general vocabulary. With two or more colons
                    // the part count is not 2, so "a:b:c" looks up tag "a" in general.
                    var vocabulary = parts.Length == 2 ? parts[0] : "general";
                    var tag = parts.Length == 2 ? parts[1] : parts[0];

                    using var cmd = cx.CreateCommand();
                    cmd.CommandText = @"
                        SELECT Id FROM TagEntries 
                        WHERE TagName = @name AND VocabularyName = @vocab AND IsActive = 1";

                    cmd.Parameters.AddWithValue("@name", tag);
                    cmd.Parameters.AddWithValue("@vocab", vocabulary);

                    // ExecuteScalar yields the first row's Id, or null when no active entry
                    // exists, so unknown names are skipped.
                    var result = cmd.ExecuteScalar();
                    if (result != null)
                    {
                        tagIds.Add(Convert.ToInt32(result));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the loop, but the IDs gathered before it are still returned.
                Logger.Log($"[TagSearchService] Error getting tag IDs: {ex.Message}");
            }

            return tagIds;
        }

        #endregion
    }

    /// <summary>
    /// 検索統計情報
    /// </summary>
    public sealed class SearchStatistics
    {
        /// <summary>
        /// タグが付いているクリップ総数
        /// </summary>
        public int TotalTaggedClips { get; set; }

        /// <summary>
        /// 人気タグランキング
        /// </summary>
        public List<string> PopularTags { get; set; } = new();

        /// <summary>
        /// 語彙別使用統計
        /// </summary>
        public Dictionary<string, int> VocabularyUsage { get; set; } = new();

        /// <summary>
        /// 最終更新日時
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
}
