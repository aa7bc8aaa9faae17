using Xunit;

namespace CustomSong.Tests;

public class StartTests
{
    [Fact]
    public void GameLoadsAndUnloadsThePlugin()
    {
        (int exit, string output) = GameProcess.Run(GameProcess.NewFolder(), "quit");

        Assert.Equal(0, exit);
        Assert.Contains("Loading [Custom Song 1.1.5]", output);
        Assert.Contains("Unloaded: True", output);
    }
}
