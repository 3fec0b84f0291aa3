/*
 * Runs the game through scripted sessions and checks what persists between them. Each GameRun
 * keeps one DataPath, so a later Loaded call on the same run starts from the files an earlier one
 * left. Tests compare output lines within a session, across sessions, and across runs that were
 * given copied files. Scripts mix get, call, wait, pause, away and quit commands, and numbers come
 * back as strings that GameRun.Number parses.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Loading, saving (local and server), the account, sign-in and hard reset, each through the start.</summary>
public class StorageTests
{
    /// <summary>
    /// Buying factory 0's construction raises its wood level from 1 to 2, as the level checks after
    /// it expect.
    /// </summary>
    const string BUY_WOOD = "call Ingame.CoreGameViewContext.FactoryContexts.0.ConstructionContext.OnBuy";
    const string WOOD_LEVEL = "get Ingame.CoreGameViewContext.FactoryContexts.0.Model.Level";
    /// <summary>
    /// Play time in seconds since the first start; it also counts offline time, so it shows how
    /// much absence a load credited.
    /// </summary>
    const string PLAYTIME = "get Ingame.CoreModel.Score.SecondsAfterFirstStart";


    /// <summary>
    /// An empty result from LoadedAsRegistered is the pass condition, so any output from
    /// registration fails the calling test before its own steps run.
    /// </summary>
    static GameRun registered()
    {
        var run = new GameRun();
        Assert.Empty(run.LoadedAsRegistered());
        return run;
    }

    [Fact]
    public void LocalSaveLoadsWithItsOfflineTime()
    {
        var run = new GameRun();
        // Waiting 181 seconds puts play time past 180, the lower bound the playtime check later
        // adds to the hour.
        run.Loaded(BUY_WOOD, "wait 181");
        var file = Path.Combine(run.DataPath, "savegame.dat");
        var save = JObject.Parse(File.ReadAllText(file));
        // Moving LastModified back 3600 * 1000 milliseconds makes the save look an hour old, so
        // the next load adds about 3600 seconds offline: with 181 played, playtime must land
        // between 3780 and 3800.
        save["LastModified"] = (long.Parse((string)save["LastModified"]) - 3600 * 1000).ToString();
        File.WriteAllText(file, save.ToString());

        var output = run.Loaded(WOOD_LEVEL, PLAYTIME, "get Loading.ShowLoadingScreen");
        Assert.Equal("2", output[0]);
        Assert.InRange(GameRun.Number(output[1]), 3600 + 180, 3600 + 200);
        Assert.Equal("False", output[2]);
    }

    [Fact]
    public void CorruptLocalSaveShowsTheErrorScreenWithSupport()
    {
        var run = new GameRun();
        Directory.CreateDirectory(run.DataPath);
        // CoreGame holds a plain string instead of game data, so the load fails and the error
        // screen is expected.
        File.WriteAllText(Path.Combine(run.DataPath, "savegame.dat"), "{\"LastModified\":\"1\",\"CoreGame\":\"no save\"}");

        // The first line is the load outcome, prefixed "loaded: ", and the following lines come
        // from the script's commands in order.
        var lines = run.Play("get Loading.ShowErrorScreen", "call Loading.OnContactSupport", "call Loading.OnSavegameErrorClicked", "get Loading.ShowErrorScreen");
        Assert.Empty(run.ScriptErrors);
        Assert.StartsWith("loaded: Error while loading game: ", lines[0]);
        Assert.Equal("True", lines[1]);
        Assert.StartsWith("OpenURL: ", lines[2]);
        // The support link carries the load error as a URL-encoded message parameter.
        Assert.Contains("message=Error%20while%20loading%20game", lines[2]);
        // On the phone the error button quits, so the player can start again.
        Assert.Equal(new[] { "Application.Quit" }, lines.GetRange(3, lines.Count - 3));
    }

    [Fact]
    public void PauseAndQuitSaveAndResumeCatchesUpOffline()
    {
        var run = new GameRun();
        run.Loaded(BUY_WOOD, "pause");

        // Index 1 is play time before "away 600" and index 2 after it, so their difference must be
        // 600 to 601 seconds; index 3 is OfflineMode once back, and index 4 is money read 0.2
        // seconds after selling.
        var output = run.Loaded(WOOD_LEVEL, PLAYTIME, "away 600", PLAYTIME, "get Ingame.CoreModel.OfflineMode", "wait 1",
            "call Ingame.CoreGameViewContext.FactoryContexts.0.StorageContext.Sell", "wait 0.2", "get Ingame.CoreModel.Money", "quit");
        Assert.Equal("2", output[0]);
        Assert.InRange(GameRun.Number(output[2]) - GameRun.Number(output[1]), 600, 601);
        Assert.Equal("False", output[3]);
        // The quit saves too.
        Assert.Equal(output[4], run.Loaded("get Ingame.CoreModel.Money")[0]);
    }

    [Fact]
    public void GuestRegistersAfterTheTutorialsFirstPartAndUsesTheServer()
    {
        var run = new GameRun();
        // Guest state is read first, then GameRun.Registered's commands run, then the account
        // fields, so index 2 is IsGuest after registering, 3 the platform user id and 4 the stored
        // one.
        var output = run.Loaded(new[] { "get Storage.BaseStorage.IsGuest", "get Storage.BaseStorage.PremiumData" }.Concat(GameRun.Registered).Concat(new[] {
            "get Storage.BaseStorage.IsGuest", "get Platform.PlatformManager.UserId", "get Storage.BaseStorage.MetaData.Platform.UserId",
            "get Storage.BaseStorage.PremiumData.PremiumCurrency", "get Loading.SaveContext.SaveMessage" }).ToArray());
        Assert.Equal(new[] { "True", "null", "False" }, output.GetRange(0, 3));
        Assert.NotEqual("0", output[3]);
        Assert.Equal(output[3], output[4]);
        Assert.True(GameRun.Number(output[5]) > 0);
        Assert.Equal("ReadyForSave", output[6]);

        // A fresh session on the same data loads as the account rather than a guest, with the
        // platform user id as its UserId.
        Assert.Equal(new[] { "False", output[3] }, run.Loaded("get Storage.BaseStorage.IsGuest", "get Storage.BaseStorage.UserId"));
    }

    [Fact]
    public void SavePopupSavesToTheServerAndAnOlderAndASecondDeviceRestoreIt()
    {
        // The older copy holds this device's files from before the server save, and its later load
        // is expected to reach at least the saved play time.
        var device = registered();
        var older = new GameRun();
        Directory.CreateDirectory(older.DataPath);
        foreach (var file in Directory.GetFiles(device.DataPath)) File.Copy(file, Path.Combine(older.DataPath, Path.GetFileName(file)));
        // A second device signs in with the account's Google player and nothing else.
        var second = new GameRun();
        Directory.CreateDirectory(second.DataPath);
        File.Copy(Path.Combine(device.DataPath, "playgames-player.txt"), Path.Combine(second.DataPath, "playgames-player.txt"));

        const string ACCOUNT = "get Storage.BaseStorage.UserId";
        // Indices 0 and 1 are the popup's messages before and after confirming; 2 to 5 are play
        // time, account, wood level and money, and the second device must match 3 to 5.
        var output = device.Loaded("wait 100", "call Ingame.MetaContext.OnSaveClicked", "call Loading.SaveContext.OnOpenedPopup",
            "get Loading.SaveContext.SaveMessage", "call Loading.SaveContext.OnConfirmSave", "wait 1", "get Loading.SaveContext.SaveMessage",
            "call Ingame.MetaContext.OnSaveClosed", PLAYTIME, ACCOUNT, WOOD_LEVEL, "get Ingame.CoreModel.Money");
        Assert.Equal(new[] { "ReadyForSave", "SavedSuccessfully" }, output.GetRange(0, 2));
        Assert.True(GameRun.Number(output[2]) > 100);

        Assert.True(GameRun.Number(older.Loaded(PLAYTIME)[0]) >= GameRun.Number(output[2]));
        // The second device loads the account's server game: its money and factory levels.
        Assert.Equal(output.GetRange(3, 3), second.Loaded(ACCOUNT, WOOD_LEVEL, "get Ingame.CoreModel.Money"));
    }

    [Fact]
    public void GoogleSignOutAndInKeepsTheAccountAndOpensAchievementsAndLeaderboards()
    {
        // Signed out, achievements report "(not signed in)" instead of opening; the seven checked
        // lines precede the two user ids compared below.
        var output = registered().Loaded("get Loading.SaveContext.AuthMethods.0.AuthName", "get Loading.SaveContext.IsSignedIn",
            "call Loading.SaveContext.AuthMethods.0.OnAchievements", "call Loading.SaveContext.AuthMethods.0.OnLeaderboards",
            "call Loading.SaveContext.AuthMethods.0.OnSocialSignOut", "wait 1", "get Loading.SaveContext.IsSignedIn",
            "call Loading.SaveContext.AuthMethods.0.OnAchievements",
            "call Loading.SaveContext.AuthMethods.0.OnSocialSignIn", "wait 1", "get Loading.SaveContext.IsSignedIn",
            "get Platform.PlatformManager.UserId", "get Storage.BaseStorage.MetaData.Platform.UserId");
        Assert.Equal(new[] { "Google Play", "True", "PlayGames: achievements UI", "PlayGames: leaderboard UI", "False",
            "PlayGames: achievements UI (not signed in)", "True" }, output.GetRange(0, 7));
        // Signing in again brings the account's identity back: the same account.
        Assert.Equal(output[7], output[8]);
    }

    [Fact]
    public void HardResetStartsOverForGuestAndPlayer()
    {
        foreach (var run in new[] { new GameRun(), registered() }) {
            // OnHardReset follows the confirmation checkbox being set; the final wait 10 leaves
            // time for the quit to appear after the message.
            var output = run.Loaded(BUY_WOOD, "wait 181", "call Ingame.MetaContext.OnHardResetClicked",
                "call Ingame.MetaContext.HardResetContext.OnHardResetCheckedChanged true", "call Ingame.MetaContext.HardResetContext.OnHardReset",
                "wait 1", "get Ingame.MetaContext.TransactionMessage", "wait 10");
            Assert.Equal(new[] { "Your game has been reset.", "Application.Quit" }, output);

            // A new session on the same data must start over: wood level 1 and under five seconds
            // of play.
            output = run.Loaded(WOOD_LEVEL, PLAYTIME);
            Assert.Equal("1", output[0]);
            Assert.True(GameRun.Number(output[1]) < 5);
        }
    }
}
