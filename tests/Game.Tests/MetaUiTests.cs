/*
 * Drives the game's back button, options, consent, rating and spend popups by writing command
 * scripts that GameRun.Loaded feeds to a fresh game process, then comparing the printed lines in
 * order. Each get, OpenURL or quit line takes the next output slot, so expected arrays line up one
 * by one with the script's printing commands. A test that calls Loaded twice on one GameRun reuses
 * its DataPath, so the second session starts from what the first saved. withAssets lets a test run
 * against an edited copy of the asset folder by pointing GAME_ASSETS_PATH at that copy for the
 * length of the run.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Back button, options, ad consent, rating popup and spend confirmation.</summary>
public class MetaUiTests
{
    /// <summary>
    /// Object paths used after call, get or set in the scripts; Gems and Level are already complete
    /// get commands, so they can be dropped into a script as they are.
    /// </summary>
    const string Meta = "Ingame.MetaContext";
    const string Opt = "Ingame.MetaContext.OptionsContext";
    const string Rate = "Ingame.MetaContext.RatingContext";
    const string Spend = "Ingame.MetaContext.SpendConfirmationContext";
    const string Move = "Ingame.CoreGameViewContext.MoveAlongContext";
    const string Consent = "Consent.PersonalizedAdsConsent";
    const string Gems = "get Ingame.MetaContext.IAPPopupContext.PremiumCurrency";
    const string Level = "get Ingame.CoreModel.Score.Level";
    // Money enough for the reset points that reach the next level.
    const string Rich = "call Ingame.CoreModel.ChangeMoney 1e9";

    /// <summary>Commands that answer the tutorial's consent popup and register the player (past the tutorial's first part).</summary>
    static readonly string[] registered = new[] { "call " + Consent + ".OnNoAds" }.Concat(GameRun.Registered).ToArray();

    /// <summary>
    /// Keeps first's commands ahead of more's. Passing a string[] as the second argument binds it
    /// as the whole params array, which is how one call nests a cmds result after a prefix.
    /// </summary>
    static string[] cmds(string[] first, params string[] more) => first.Concat(more).ToArray();

    /// <summary>Runs with a copy of the game's Assets folder, changed by the caller.</summary>
    static T withAssets<T>(Action<string> change, Func<T> run)
    {
        // Copies every file under the asset folder, recreating each subfolder from its relative
        // path so the copy keeps the same layout; the Guid in the folder name keeps two copies
        // apart.
        string source = UnityEngine.Application.dataPath;
        string copy = Path.Combine(Path.GetTempPath(), "game-assets-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(copy, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // The caller's edit is made before the variable is switched, so the game process that run
        // starts already reads the changed files; that process sees the variable because its start
        // info takes this process's environment.
        change(copy);
        // The variable is process-wide; the assembly-level CollectionBehavior in GameRun turns off
        // parallel tests, so no other test starts a game while it points at the copy.
        string old = Environment.GetEnvironmentVariable("GAME_ASSETS_PATH");
        Environment.SetEnvironmentVariable("GAME_ASSETS_PATH", copy);
        try {
            return run();
        } finally {
            // old is null when the variable was unset, and setting null removes it again. The
            // finally block also runs when an assertion inside run throws, so a failed test still
            // restores the variable and deletes the copy.
            Environment.SetEnvironmentVariable("GAME_ASSETS_PATH", old);
            Directory.Delete(copy, true);
        }
    }

    [Fact]
    public void BackClosesPopupsLayerByLayerThenHintsThenQuits()
    {
        // One GameRun serves both sessions, so the second Loaded reads the options the first one
        // saved in the same data folder.
        var game = new GameRun();
        // Three popups are stacked: options, privacy over it, then a transaction message. Each
        // Escape closes only the top layer, as the gets after it show. Closing a popup never arms
        // the quit hint: only an Escape with nothing open sets ShowQuitWithBack, and the Escape
        // after that quits.
        var output = game.Loaded("call " + Consent + ".OnNoAds",
            "call " + Meta + ".OnOptionsClicked", "wait 0.2", "set " + Opt + ".Sound True", "call " + Meta + ".OnPrivacy", "call " + Meta + ".ShowTransactionMessage NoInternetError",
            "key Escape", "get " + Meta + ".TransactionPopup", "get " + Meta + ".PrivacyPopup",
            "key Escape", "get " + Meta + ".PrivacyPopup", "get " + Meta + ".OptionsPopup",
            "key Escape", "get " + Meta + ".OptionsPopup", "get " + Meta + ".BlockGameInput", "get " + Meta + ".ShowQuitWithBack",
            "call " + Meta + ".OnOpenAchievements", "key Escape", "get Ingame.CoreGameViewContext.PopupContext.AchievementsPopup", "get " + Meta + ".ShowQuitWithBack",
            "key Escape", "get " + Meta + ".ShowQuitWithBack", "key Escape", "get " + Meta + ".ShowQuitWithBack");
        // Ten get results, then the quit line; the script's final get prints nothing, since
        // Assert.Equal also checks the length and the list ends at Application.Quit.
        Assert.Equal(new[] { "False", "True", "False", "True", "False", "False", "False", "False", "False", "True", "Application.Quit" }, output);
        // Closing the options with Back saved them.
        Assert.Equal(new[] { "True" }, game.Loaded("get Ingame.Options.Sound"));
    }

    [Fact]
    public void QuitHintLapsesAfterTwoSeconds()
    {
        // The first Escape arms the hint, which has lapsed after 2.5 seconds, so the second Escape
        // only arms it again (True); 1.5 seconds later it is still armed, the third Escape quits
        // and the final get is never printed.
        var output = new GameRun().Loaded("call " + Consent + ".OnNoAds",
            "key Escape", "wait 2.5", "get " + Meta + ".ShowQuitWithBack",
            "key Escape", "get " + Meta + ".ShowQuitWithBack", "wait 1.5", "key Escape", "get " + Meta + ".ShowQuitWithBack");
        Assert.Equal(new[] { "False", "True", "Application.Quit" }, output);
    }

    [Fact]
    public void OptionsTogglesAreSavedOnCloseAndThePopupOffersPrivacyRestoreAndSupport()
    {
        var game = new GameRun();
        // Output slots: the privacy text, one OpenURL line each for the privacy page, support and
        // FAQ, then the options popup flag after closing. Closing the privacy popup and restoring
        // purchases print nothing in between.
        var output = game.Loaded("call " + Consent + ".OnTailoredAds", "call " + Meta + ".OnOptionsClicked", "wait 0.2",
            "set " + Opt + ".Sound True",
            "call " + Meta + ".OnPrivacy", "get " + Meta + ".PrivacyText", "call " + Meta + ".OnPrivacyWeb", "call " + Meta + ".OnClosePrivacy",
            "call " + Meta + ".OnRestorePurchasesClicked", "call " + Opt + ".OnSupportClicked", "call " + Opt + ".OnFAQClicked",
            "call " + Meta + ".OnOptionsClosed", "get " + Meta + ".OptionsPopup");
        Assert.StartsWith("This policy tells which data the game uses, why, and what you can do about it.<br>", output[0]);
        Assert.Equal("OpenURL: http://www.game-studio.example/privacy.html", output[1]);
        // The support mail is compared whole, while the FAQ link is only checked up to its version
        // field.
        Assert.Equal("OpenURL: mailto:support@gamestudio.example?subject=Support&body=%0A%0AVersion%3A%201.0.0.1%0AUser%3A%200%0APlatform%3A%20Android", output[2]);
        Assert.StartsWith("OpenURL: http://www.game-studio.example/faq.html?data=Version%3A%201.0.0.1", output[3]);
        Assert.Equal("False", output[4]);
        // The next session has them; the toggles also follow what the game changes (the tutorial's end turns music off).
        // Once registered, the player turns Sound off and SaveEnergy on.
        output = game.Loaded(cmds(new[] { "get Ingame.Options.Sound", "get Ingame.Options.SaveEnergy", "wait 0.2", "get " + Opt + ".Sound", "get " + Opt + ".Music" },
            cmds(GameRun.Registered, "call Ingame.CoreModel.ChangeMoney 20000", "wait 1", "get " + Opt + ".Music",
                "call " + Meta + ".OnOptionsClicked", "wait 0.2", "set " + Opt + ".Sound False", "set " + Opt + ".SaveEnergy True", "call " + Meta + ".OnOptionsClosed", "wait 1")));
        // Sound True and SaveEnergy False come back from the first session, both in Options and in
        // the popup once it has loaded; the fifth slot is Music read after the tutorial part.
        // Sound off and SaveEnergy on are saved by closing the popup before this session ends.
        Assert.Equal(new[] { "True", "False", "True", "True", "False" }, output);
        // The next start takes the server's options: they hold the toggles and the Tailored consent chosen as a guest.
        output = game.Loaded("get Storage.BaseStorage.IsGuest", "get Ingame.Options.Sound", "get Ingame.Options.SaveEnergy", "get Ingame.Options.ConsentTime");
        // Third session: IsGuest False, then the toggles set just before the last session ended;
        // ConsentTime is only checked to be set, not for its value.
        Assert.Equal(new[] { "False", "False", "True" }, output.Take(3));
        Assert.NotEqual("null", output[3]);
    }

    [Fact]
    public void ChoosingALanguageSwitchesThePhrasesAndRebuildsThePrivacyText()
    {
        // Each language's phrase file has the same keys, so no screen finds a phrase in one language only.
        Func<string, string[]> keys = language => JObject.Parse(File.ReadAllText(Path.Combine(UnityEngine.Application.dataPath, "Localization", language + ".json")))
            .Properties().Select(p => p.Name).ToArray();
        // Assert.Equal on two arrays compares element by element, so both files must list the same
        // keys in the same order, not just the same set.
        Assert.Equal(keys("English"), keys("German"));
        // Slots: the language count and second entry, the current language and its privacy text;
        // after selecting entry 1, the language and both Selected flags, then a transaction
        // message, a shop item title and the privacy text again. ShowTransactionMessage and the
        // other calls print nothing.
        var output = new GameRun().Loaded("call " + Consent + ".OnNoAds", "get " + Opt + ".Languages.Count", "get " + Opt + ".Languages.1.Language",
            "get " + Opt + ".Language", "get " + Meta + ".PrivacyText",
            "call " + Meta + ".OnOptionsClicked", "call " + Opt + ".Languages.1.OnSelect", "wait 0.2",
            "get " + Opt + ".Language", "get " + Opt + ".Languages.0.Selected", "get " + Opt + ".Languages.1.Selected",
            "call " + Meta + ".ShowTransactionMessage NoInternetError", "get " + Meta + ".TransactionMessage",
            "get " + Meta + ".ItemShopContext.TimeWarpTab.PremiumItems.0.ItemTitle", "get " + Meta + ".PrivacyText");
        Assert.Equal(new[] { "2", "German", "English" }, output.Take(3));
        // Every part of the privacy text has its phrase: no key shows.
        Assert.DoesNotContain("Privacy", output[3]);
        Assert.Equal(new[] { "German", "False", "True", "Keine Internetverbindung.", "1 Stunde" }, output.Skip(4).Take(5));
        // Slot 3 is read before the switch and slot 9 after it, so the privacy text is rebuilt in
        // the new language rather than kept.
        Assert.StartsWith("Diese Erklärung sagt", output[9]);
    }

    [Fact]
    public void ConsentPopupAtTheTutorialStartKeepsAGenericChoice()
    {
        var game = new GameRun();
        var output = game.Loaded("get ConsentPopup.activeSelf", "call " + Consent + ".OnGenericAds", "get ConsentPopup.activeSelf",
            "get Ingame.Running", "get Ingame.Options.ConsentTime");
        // Before any answer the popup is up; Generic closes it and the game runs, yet ConsentTime
        // stays null, so a generic choice records no time.
        Assert.Equal(new[] { "True", "False", "True", "null" }, output);
        // Generic counts as an answer in later sessions: the tutorial and an ad do not ask again.
        output = game.Loaded("get ConsentPopup.activeSelf",
            "press ShowAdButton Ingame.CoreGameViewContext.OfflinePopupContext.StartBoost", "get ConsentPopup.activeSelf");
        // Both reads are False: neither the start nor pressing an ad button reopens the consent
        // popup in the second session.
        Assert.Equal(new[] { "False", "False" }, output);
    }

    [Fact]
    public void NoAdsAsksBeforeEveryAdTailoredIsSavedOnTheServerAndOptionsAskAgain()
    {
        var game = new GameRun();
        // The script starts from registered, where the player chose no ads. Slots: popup open,
        // Level 1, popup open again on the next press (no-ads asks on every ad), Level 2 after the
        // tailored choice, popup closed, TailoredAds True.
        var output = game.Loaded(cmds(registered, Rich, "call " + Move + ".ExecuteRollReward", "wait 1",
            // Refused: the ad does not play, so the reset with the video bonus does not happen.
            "press ShowAdButton " + Move + ".StartBoost", "get ConsentPopup.activeSelf", "call " + Consent + ".OnNoAds", "wait 2", Level,
            "press ShowAdButton " + Move + ".StartBoost", "get ConsentPopup.activeSelf", "call " + Consent + ".OnTailoredAds", "wait 2", Level,
            "get ConsentPopup.activeSelf", "get AdNetwork.AdNetwork.TailoredAds"));
        // The ad network was told that the ad after the choice may be tailored.
        Assert.Equal(new[] { "True", "1", "True", "2", "False", "True" }, output);
        // The server has the consent time: without the local options it comes back from there.
        File.Delete(Path.Combine(game.DataPath, "options.dat"));
        // An ad before and after choosing generic ads again: the ad network is told each time.
        const string ad = "press ShowAdButton Ingame.GameViewContext.BonusSelectionContext.SpeedEntry";
        // Third session without options.dat: ConsentTime is set again and an ad is tailored;
        // reopening consent from the options and picking generic clears ConsentTime to null, and
        // the next ad reports TailoredAds False.
        output = game.Loaded("get Ingame.Options.ConsentTime", ad, "wait 1", "get AdNetwork.AdNetwork.TailoredAds",
            "call " + Meta + ".OnOptionsClicked", "call " + Opt + ".OnConsentClicked",
            "get ConsentPopup.activeSelf", "call " + Consent + ".OnGenericAds", "get Ingame.Options.ConsentTime", ad, "wait 1", "get AdNetwork.AdNetwork.TailoredAds");
        Assert.NotEqual("null", output[0]);
        Assert.Equal(new[] { "True", "True", "null", "False" }, output.Skip(1));
    }

    [Fact]
    public void RatingPopupComesBeforeTheFirstResetAndFiveStarsOpenTheStore()
    {
        // The first ExecuteLevelupWithoutBonus shows the rating popup instead of resetting, so
        // Level is still 1. Picking option 2 brings a set whose first label is GoodConcept,
        // picking option 0 reaches step 3, the fifth star (index 4) reaches step 6, and rating
        // opens the store and stores Star5AndRated. The next level-up then reaches Level 2 with no
        // popup.
        var output = new GameRun().Loaded(cmds(registered, Rich, "call " + Move + ".ExecuteRollReward", "wait 1",
            "call " + Move + ".ExecuteLevelupWithoutBonus", "wait 1", "get " + Meta + ".RatingPopup", "get " + Rate + ".ShowNotAgain", Level,
            "call " + Rate + ".OnStartQuestions", "get " + Rate + ".CurrentOptions.0.Label", "call " + Rate + ".CurrentOptions.2.OnSelect",
            "get " + Rate + ".CurrentOptions.0.Label", "call " + Rate + ".CurrentOptions.0.OnSelect", "get " + Rate + ".Step",
            "call " + Rate + ".Stars.4.OnSelect", "get " + Rate + ".Step", "call " + Rate + ".OnRateGame",
            "get " + Meta + ".RatingPopup", "get Ingame.Options.BetaRating",
            "call " + Move + ".ExecuteLevelupWithoutBonus", "wait 1", "get " + Meta + ".RatingPopup", Level));
        Assert.Equal(new[] { "True", "False", "1", "BadStability", "GoodConcept", "3", "6", "OpenURL: market://details?id=com.example.factorygame",
            "False", "Star5AndRated", "False", "2" }, output);
    }

    [Fact]
    public void RatingNotNowLetsTheNextResetGoAndNeverEndsTheAsking()
    {
        // Slots: NotNow stores Postponed and the next level-up reaches 2 with no popup. At the
        // next level the popup returns with ShowNotAgain True and holds the level at 2; Never
        // closes it and stores Rejected, and the level after that reaches 3 with no popup.
        var output = new GameRun().Loaded(cmds(registered, Rich, "call " + Move + ".ExecuteRollReward", "wait 1",
            "call " + Move + ".ExecuteLevelupWithoutBonus", "call " + Rate + ".OnNotNow", "get Ingame.Options.BetaRating",
            "call " + Move + ".ExecuteLevelupWithoutBonus", "wait 1", Level, "get " + Meta + ".RatingPopup",
            // At the next level it asks again, now offering "never".
            Rich, "call " + Move + ".ExecuteRollReward", "wait 1", "call " + Move + ".ExecuteLevelupWithoutBonus", "wait 1",
            "get " + Meta + ".RatingPopup", "get " + Rate + ".ShowNotAgain", Level, "call " + Rate + ".OnNever", "get " + Meta + ".RatingPopup",
            Rich, "call " + Move + ".ExecuteRollReward", "wait 1", "call " + Move + ".ExecuteLevelupWithoutBonus", "wait 1",
            "get " + Meta + ".RatingPopup", Level, "get Ingame.Options.BetaRating"));
        Assert.Equal(new[] { "Postponed", "2", "False", "True", "True", "2", "False", "False", "3", "Rejected" }, output);
    }

    [Fact]
    public void RatingBelowFiveStarsOffersFeedbackAndIsKeptForLaterSessions()
    {
        var game = new GameRun();
        // Two picks of option 0, then the third star (index 2), reach step 5, where sending
        // feedback opens a mail link, closes the popup and stores Star3.
        var output = game.Loaded(cmds(registered, Rich, "call " + Move + ".ExecuteRollReward", "wait 1",
            "call " + Move + ".ExecuteLevelupWithoutBonus", "call " + Rate + ".OnStartQuestions",
            "call " + Rate + ".CurrentOptions.0.OnSelect", "call " + Rate + ".CurrentOptions.0.OnSelect", "call " + Rate + ".Stars.2.OnSelect",
            "get " + Rate + ".Step", "call " + Rate + ".OnSendFeedback", "get " + Meta + ".RatingPopup", "get Ingame.Options.BetaRating", "wait 181"));
        Assert.Equal("5", output[0]);
        Assert.StartsWith("OpenURL: mailto:feedback@gamestudio.example?subject=Feedback&body=", output[1]);
        Assert.Equal(new[] { "False", "Star3" }, output.Skip(2));
        // A new session keeps Star3, and its roll and level-up reach Level 2 without the rating
        // popup.
        output = game.Loaded("get Ingame.Options.BetaRating", "call " + Move + ".ExecuteRollReward", "wait 1",
            "call " + Move + ".ExecuteLevelupWithoutBonus", "wait 1", "get " + Meta + ".RatingPopup", Level);
        Assert.Equal(new[] { "Star3", "False", "2" }, output);
    }

    [Fact]
    public void SpendConfirmationAsksBeforeARerollAndSpendsOnlyOnConfirm()
    {
        // Slots: 500 gems after the roll, then the confirmation's name, text and price of 10 for a
        // reroll; aborting closes it and leaves 500. Confirming closes it and spends 10 for 490,
        // and a second OnConfirm with nothing pending leaves 490.
        var output = new GameRun().Loaded(cmds(registered, "call " + Move + ".ExecuteRollReward", "wait 1", Gems,
            "call " + Move + ".RerollReset.OnPurchaseClicked", "get " + Spend + ".Enabled", "get " + Spend + ".ProductName",
            "get " + Spend + ".Description", "get " + Spend + ".Price", "call " + Spend + ".OnAbort", "get " + Spend + ".Enabled", "wait 1", Gems,
            "call " + Move + ".RerollReset.OnPurchaseClicked", "call " + Spend + ".OnConfirm", "get " + Spend + ".Enabled", "wait 1", Gems,
            "call " + Spend + ".OnConfirm", "wait 1", Gems));
        Assert.Equal(new[] { "500", "True", "Reroll", "RerollText", "10", "False", "500", "False", "490", "490" }, output);
    }

    [Fact]
    public void WithoutTheRemoteConfirmationFlagASpendRunsAtOnce()
    {
        // Turns RemoteConfig.ConfirmationNeeded off in the copy's Settings/Constants.json. The
        // RemoteConfig object must exist, since indexing a missing JObject property gives null and
        // the next index on it throws.
        var output = withAssets(assets => {
                string file = Path.Combine(assets, "Settings", "Constants.json");
                var settings = JObject.Parse(File.ReadAllText(file));
                settings["RemoteConfig"]["ConfirmationNeeded"] = false;
                File.WriteAllText(file, settings.ToString());
            },
            () => new GameRun().Loaded(cmds(registered, "call " + Move + ".ExecuteRollReward", "wait 1",
                "call " + Move + ".RerollReset.OnPurchaseClicked", "get " + Spend + ".Enabled", "wait 1", Gems)));
        // The reroll click opens no confirmation (Enabled False), and the 10 gems are spent
        // without a confirm.
        Assert.Equal(new[] { "False", "490" }, output);
    }
}
