/*
 * A fresh game finishes loading with the screen hidden and the tutorial at Speedup.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void NewGameLoadsToRunningAndTheTutorialBegins()
    {
        var output = new GameRun().Loaded("get Ingame.CoreModel.FTUEManager.CurrentStep", "get Loading.ShowLoadingScreen");
        Assert.Equal(new[] { "Speedup", "False" }, output);
    }
}
