namespace CoreControl.Tests;

public class HyperVServiceTests
{
    [Fact]
    public async Task WithoutTheHyperVModuleEveryCallSaysItIsNotInstalled()
    {
        Assert.Equal("Error: Hyper-V is not installed/enabled on this machine. Enable the 'Hyper-V' Windows feature first.",
            await new HyperVService().ListVmsAsync());
    }
}
