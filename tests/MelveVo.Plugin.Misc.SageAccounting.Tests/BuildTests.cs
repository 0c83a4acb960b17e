namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class BuildTests
{
    [Fact]
    public void PluginAssemblyLoads() => Assert.NotNull(typeof(SageApi.SageApiServer).Assembly);
}
