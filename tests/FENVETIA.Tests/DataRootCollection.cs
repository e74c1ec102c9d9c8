using FENVETIA.Core.Config;
using FENVETIA.Core.Storage;
using Microsoft.Data.Sqlite;
using Xunit;

namespace FENVETIA.Tests
{
    [CollectionDefinition("DataRoot", DisableParallelization = true)]
    public class DataRootCollection { }

    /// <summary>
    /// A test data folder in a temp directory, with the store database created in it, removed
    /// after each test. Classes built on it belong in the "DataRoot" collection.
    /// </summary>
    public abstract class DataRootTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "fenvetia-test-" + Guid.NewGuid().ToString("N"));

        protected DataRootTest()
        {
            DataRoot.UseTestRoot(Root);
            Db.Init();
        }

        public virtual void Dispose()
        {
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
