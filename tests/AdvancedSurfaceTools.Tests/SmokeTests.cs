using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void AssemblyLoads() => Assert.NotNull(typeof(SmokeTests).Assembly);
    }
}
