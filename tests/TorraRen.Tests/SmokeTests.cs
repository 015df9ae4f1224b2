using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

public class SmokeTests
{
    [Fact]
    public void DataRootIsTheTempFolder() => Assert.StartsWith(TestData.Home, AppPaths.Root);
}
