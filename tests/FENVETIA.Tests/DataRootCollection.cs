using Xunit;

namespace FENVETIA.Tests
{
    [CollectionDefinition("DataRoot", DisableParallelization = true)]
    public class DataRootCollection { }
}
