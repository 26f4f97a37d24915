using System.Linq;
using Xunit;

namespace ObservableLinq.Tests
{
    public class BuildTests
    {
        [Fact]
        public void LibraryLoads()
        {
            Assert.Equal("ObservableLinq", typeof(C1.LiveLinq.Indexing.IndexingException).Assembly.GetName().Name);
        }
    }
}
