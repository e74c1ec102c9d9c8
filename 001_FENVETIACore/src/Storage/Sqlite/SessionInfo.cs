using System.Collections.Generic;

namespace FENVETIA.Core.Storage.Sqlite
{
    /// <summary>One session in one format, as RecallEngineSqlite.GetAllSessionsWithStats lists it.</summary>
    public sealed class SessionInfo
    {
        public string SessionName { get; set; } = "";
        public string Format { get; set; } = "";
        public int PageCount { get; set; }
        public int ItemCount { get; set; }
        public List<long> ClipIds { get; } = new List<long>();
    }
}
